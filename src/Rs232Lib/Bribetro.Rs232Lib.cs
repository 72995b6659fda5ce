using System.IO.Ports;
using System.Windows.Forms;

namespace Bribetro.Rs232Lib
{
	public enum WriteModeValueInLib{
		nowait=0,wait=1
	}
	
	
	/// <summary>
	/// Values are powers of two, unlike the other enums here.
	/// </summary>
	public enum HandshakeValueInLib{
		none=0,DtrDsr=1,RtsCts=2, XonXoff=4
	}
	
	public enum ParityValueInLib{
		none=0,odd=1,even=2,mark=3,space=4
	}
	
	/// <summary>
	/// Omron StopBitValue uses two=2 to match this.
	/// </summary>
	public enum StopBitValueInLib{
		one=0,onePointFive=1,two=2
	}
	
}
