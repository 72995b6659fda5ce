/*
 * ComLib wraps a System.IO.Ports.SerialPort. Open builds and opens the port from the settings a
 * derived class returns through CommSettings, then starts a background thread that reads in a loop
 * and hands each chunk to OnRxStr. A receive failure is stored and thrown by the next Send.
 * BeforeClose runs when Close begins or when the receive thread fails. Send writes on the caller's
 * thread and, in wait mode, blocks until the output buffer drains.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace Bribetro.Rs232Lib
{
	public enum WriteModeValueInLib{
		nowait=0,wait=1
	}
	
	
	public enum HandshakeValueInLib{
		/// <summary>
		/// These are bit flags, so RtsCts|XonXoff (6) selects RequestToSendXOnXOff in Open.
		/// </summary>
		none=0,DtrDsr=1,RtsCts=2, XonXoff=4
	}
	
	public enum ParityValueInLib{
		none=0,odd=1,even=2,mark=3,space=4
	}
	
	public enum StopBitValueInLib{
		one=0,onePointFive=1,two=2
	}

	/// <summary>
	/// Control bytes of the serial line.
	/// </summary>
	public enum ControlKeyCode{
		STX=0x02,ETX=0x03,LF=0x0A,CR=0x0D,XON=0x11,XOFF=0x13
	}

	/// <summary>
	/// Serial line on System.IO.Ports.SerialPort. A derived class gives the settings
	/// (CommSettings) and takes what arrives (OnRxStr), which a receive thread reads.
	/// </summary>
	public class ComLib
	{
		public class CommBaseSettings
		{
			public string portName = "COM1";
			public int baudRate = 9600;
			public int dataBits = 8;
			public ParityValueInLib parity = ParityValueInLib.none;
			public StopBitValueInLib stopBits = StopBitValueInLib.one;
			public HandshakeValueInLib handshake = HandshakeValueInLib.none;
			public WriteModeValueInLib WriteMode = WriteModeValueInLib.wait;
		}

		private SerialPort port;
		private Thread rxThread;
		private volatile bool rxRunning;
		private Exception rxError;
		private WriteModeValueInLib writeMode;

		protected virtual CommBaseSettings CommSettings()
		{
			return new CommBaseSettings();
		}

		protected virtual void BeforeClose(bool error)
		{
		}

		protected virtual void OnRxStr(byte[] c, long byteLen)
		{
		}

		public bool Open()
		{
			CommBaseSettings s = CommSettings();
			// ParityValueInLib has System.IO.Ports.Parity's numbers; the stop bits differ.
			StopBits stop = s.stopBits == StopBitValueInLib.two ? StopBits.Two
				: s.stopBits == StopBitValueInLib.onePointFive ? StopBits.OnePointFive : StopBits.One;
			port = new SerialPort(s.portName, s.baudRate, (Parity)s.parity, s.dataBits, stop);
			// SerialPort has no DTR/DSR handshake.
			bool rtsCts = (s.handshake & HandshakeValueInLib.RtsCts) != 0;
			bool xonXoff = (s.handshake & HandshakeValueInLib.XonXoff) != 0;
			port.Handshake = rtsCts ? (xonXoff ? Handshake.RequestToSendXOnXOff : Handshake.RequestToSend)
				: (xonXoff ? Handshake.XOnXOff : Handshake.None);
			// The 100 ms timeout makes a blocked Read return, so the receive loop checks rxRunning
			// about that often and Close can join it.
			port.ReadTimeout = 100;
			writeMode = s.WriteMode;
			port.Open();
			rxError = null;
			rxRunning = true;
			rxThread = new Thread(new ThreadStart(ReceiveLoop));
			rxThread.IsBackground = true;
			rxThread.Start();
			return port.IsOpen;
		}

		public void Close()
		{
			if (port == null)
				return;
			BeforeClose(false);
			rxRunning = false;
			// Join waits for the loop to see rxRunning as false, normally within one read timeout,
			// so the port is not closed while it is still being read.
			rxThread.Join();
			port.Close();
			port = null;
		}

		private void ReceiveLoop()
		{
			byte[] buffer = new byte[4096];
			try
			{
				while (rxRunning)
				{
					int n;
					try
					{
						n = port.Read(buffer, 0, buffer.Length);
					}
					catch (TimeoutException)
					{
						continue;
					}
					// A read that finds the line ready but gives nothing means the line hung up.
					if (n == 0)
						throw new System.IO.IOException("The line was hung up");
					// The same buffer is passed on every read and overwritten by the next one, so
					// only the first byteLen bytes are valid. OnRxStr runs on the receive thread.
					OnRxStr(buffer, n);
				}
			}
			catch (Exception e)
			{
				// rxRunning is false only after Close has cleared it, so a failure then is dropped
				// and BeforeClose is not called a second time. Otherwise the thread ends and reads
				// nothing more.
				if (rxRunning)
				{
					rxError = e;
					BeforeClose(true);
				}
			}
		}

		public bool Send(byte[] data)
		{
			Exception e = rxError;
			if (e != null)
			{
				rxError = null;
				// The stored receive error is thrown once, wrapped, and then cleared, so the next
				// Send goes ahead.
				throw new CommPortException(e);
			}
			if (port == null)
				return false;
			port.Write(data, 0, data.Length);
			if (writeMode == WriteModeValueInLib.wait)
			{
				// Polls every millisecond until the output buffer is empty, with no time limit.
				while (port.BytesToWrite > 0)
					Thread.Sleep(1);
			}
			return true;
		}

		public bool Send(byte data)
		{
			return Send(new byte[] { data });
		}

		/// <summary>
		/// Drops what waits to be sent.
		/// </summary>
		public void ClsWrite()
		{
			if (port != null && port.IsOpen)
				port.DiscardOutBuffer();
		}

		protected void Sleep(int milliseconds)
		{
			Thread.Sleep(milliseconds);
		}

		/// <summary>
		/// true sends XON, false XOFF.
		/// </summary>
		public bool XOnOff
		{
			set { Send((byte)(value ? ControlKeyCode.XON : ControlKeyCode.XOFF)); }
		}

		public bool RTS
		{
			set { port.RtsEnable = value; }
		}

		public bool DTR
		{
			set { port.DtrEnable = value; }
		}

		public bool Break
		{
			set { port.BreakState = value; }
		}
	}
	
}
