/*
 * Builds Omron Host Link frames and holds their line settings. ComParmClass replaces the base
 * settings with Host Link defaults and turns the port number into a name through SetPort. OmronCmd
 * frames each command and queues it until GetCmd takes it out, first in, first out.
 */
using System.IO.Ports;
using System.Collections;
using System.Text;
using System.Windows.Forms;
using Bribetro.Rs232Lib;

namespace Bribetro.Rs232.Omron
{
	public delegate void ErrEvnetHandler(object sender,ComErrEventArgs e);
	public delegate void RecEventHandler(object sender,RecEventArgs e);
	public delegate void RecExEventHandler(object sender,RecExEventArgs e);

	
	public enum TerminatorValue{
		none=0,etx=1,cr=2,crlf=3
	}

	public enum BinaryModeValue{
		textmode=0,binarymode=1
	}

	public enum HeaderValue{
		none=0,stx=1
	}

	public enum ReadModeValue{
		eventmode=0,pollingmode=1
	}
	
	public enum BpsValue{
		bps1200=1200,bps2400=2400,bps4800=4800,bps9600=9600,bps19200=19200,bps38400=38400,bps57600=57600,bps115200=115200
	}
	
	public enum ParityValue{
		none,odd,even
	}
	
	public enum StopBitValue{
		/// <summary>
		/// The numbers match StopBitValueInLib: one is 0 and two is 2.
		/// </summary>
		one=0,two=2
	}
	
	public enum BitValue{
		bit7=7,bit8
	}

	
	/// <summary>
	/// Line settings with the Host Link defaults: COM1, 9600 bps, 7 data bits, even parity,
	/// 2 stop bits, unit 0, no header, CR terminator, text mode, event mode.
	/// </summary>
	public class ComParmClass:ComLib.CommBaseSettings
	{
		public int Port=1;
		public int MachineNo=0;
		public HeaderValue Header=HeaderValue.none;
		public TerminatorValue Term=TerminatorValue.cr;
		public BinaryModeValue BinaryMode=BinaryModeValue.textmode;
		public ReadModeValue ReadMode=ReadModeValue.eventmode;

		public ComParmClass(){
			baudRate=9600;
			dataBits=7;
			parity=ParityValueInLib.even;
			stopBits=StopBitValueInLib.two;
		}

		public void SetPort(){
			// Port 3 gives "COM3". Until this is called, portName keeps the base default.
			portName="COM"+Port;
		}

		public void SetFlowControl(){
			handshake=HandshakeValueInLib.none;
		}
	}

	public class OmronLib
	{
		/// <summary>
		/// Host Link FCS: the XOR of every character, as two uppercase hex digits.
		/// </summary>
		public static string calFCS(string data){
			int fcs=0;
			foreach(char c in data){
				// Each whole character is XORed in, and the mask below keeps only the low byte. So
				// "AB" gives 0x41 XOR 0x42 = 0x03 and returns "03".
				fcs^=c;
			}
			return (fcs&0xFF).ToString("X2");
		}
	}

	public class OmronCmd
	{
		private Queue cmdList=new Queue();
	
	    

		public OmronCmd()
		{
			
		}
		
		public void SetCmd(int machineNo,string data,int mode){
			StringBuilder cmd=new StringBuilder("@");
			cmd.Append(machineNo.ToString("00"));
			cmd.Append(data);
			//FCS
			if(mode!=2){
				cmd.Append(OmronLib.calFCS(cmd.ToString()));
				if(mode==0){
					cmd.Append("*\r");
				}else{
					cmd.Append("\r");
				}				
			}
			cmdList.Enqueue(cmd.ToString());
			
		}
		
		/// <summary>
		/// Framing matches SetCmd, but data stands as the whole start of the frame, with no "@" or
		/// unit number added.
		/// </summary>
		public void SetCmdEx(string data,int mode){
			StringBuilder cmd=new StringBuilder(data);
			if(mode!=2){
				//FCS
				cmd.Append(OmronLib.calFCS(cmd.ToString()));
				if(mode==0){
					cmd.Append("*\r");
				}else{
					cmd.Append("\r");
				}				
			}
			cmdList.Enqueue(cmd.ToString());
			
		}
		public string GetCmd(){
			if(cmdList.Count>0){
				return (string)cmdList.Dequeue();
			}else{
				return "";
			}
		}
		
		public void Cls(){
			cmdList.Clear();				
		}
		
	}

	
}
