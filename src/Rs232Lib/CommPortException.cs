/*
 * Exception for port errors, taking either a message or an inner exception wrapped under the
 * message "Receive Thread Exception".
 */
using System;

namespace Bribetro.Rs232Lib
{
	// 基本例外クラス「CommPortException」
	public class CommPortException:ApplicationException
	{
		public CommPortException(string desc): base(desc) 
		{
		}

		public CommPortException(Exception e): base("Receive Thread Exception", e) 
		{	
		}
	}
}
