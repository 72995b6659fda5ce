/*
 * Adapts the ComLib serial base class to the Rec worker. It supplies port settings from the shared
 * ComParmClass and, on receive, splits bytes into frames by the configured header and terminator.
 * Frames become text (hex pairs in binary mode, otherwise the system default encoding). In
 * eventmode each complete frame goes to Rec.OnCom; in other read modes text piles up in
 * ReceiveData for Read. PendingLen marks the trailing part of ReceiveData that belongs to a frame
 * still awaiting its terminator. Send reverses the text conversion for outgoing strings.
 */
using System;
using System.Text;
using Bribetro.Rs232Lib;

namespace Bribetro.Rs232.Omron
{
	public class RsLibForOmron:ComLib
	{
		//--------------------------------------------------------
		// Private class component 内部クラス
		//--------------------------------------------------------
		private ComParmClass RsParam;
		private Rec ParentClass;
		/// <summary>
		/// Reused for each string send and replaced on every call.
		/// </summary>
		private byte[] bytSendData;
		private string ReceiveData = "";
		// ReceiveData is replaced on every change, so it is guarded by this fixed object.
		private object ReceiveLock = new object();
		// Length of the unfinished frame's text at the end of ReceiveData.
		private int PendingLen = 0;

		public RsLibForOmron(Rec parent)
		{
			this.ParentClass = parent;
		}

		//--------------------------------------------------------
		// BeforeClose event handler virtual
		// BeforeClose
		//--------------------------------------------------------
		protected override void BeforeClose(bool error)
		{
			// Drops all received text and the pending marker when the port closes.
			lock(ReceiveLock)
			{
				ReceiveData = "";
				PendingLen = 0;
			}
		}

		//--------------------------------------------------------
		// Rs-232c Paramater Class Setting
		// パラメーターインタフェースクラス登録
		//--------------------------------------------------------
		public void SetParamData(ComParmClass paramdata)
		{
			this.RsParam = paramdata;
		}

		//--------------------------------------------------------
		// open parameter common setting
		// Omron 電装用ドライバ パラメータ
		//--------------------------------------------------------
		protected override ComLib.CommBaseSettings CommSettings()
		{
			// Falls back to a default ComParmClass when SetParamData has not been called.
			ComParmClass parm = RsParam ?? new ComParmClass();

			parm.SetFlowControl();

			parm.SetPort();

			return parm;
		}

		//--------------------------------------------------------
		// receive action handler virtual
		// メインスレッドに対して受信データを渡す
		//--------------------------------------------------------
		protected override void OnRxStr(byte[] c, long byteLen)
		{
			// Framing applies only when a header or terminator is configured; otherwise the whole
			// chunk is one piece of text.
			if(RsParam.Header != HeaderValue.none || RsParam.Term != TerminatorValue.none)
			{
				// A frame cannot be longer than the chunk it arrived in, so a buffer of the
				// chunk's length is enough.
				byte[] tempByte = new byte[c.Length];
				uint bufPtr = 0;
				bool skipFlag = false;

				for(int i=0; i<byteLen; i++)
				{
					byte data = c[i];
					bool termFlag = false;
					bool headerFlag = false;

					// Skips the LF of a CR LF pair that was already treated as the terminator.
					if(skipFlag)
					{
						skipFlag = false;
						continue;
					}

					switch(RsParam.Header)
					{
						case HeaderValue.stx:
							if(data == (byte)ControlKeyCode.STX)
							{
								headerFlag = true;
							}
							break;
						case HeaderValue.none:
						default:
							break;
					}

					// A header byte starts a new frame: the partial bytes and any pending text
					// from an unfinished frame are dropped; whole frames kept for Read stay. Header
					// and terminator bytes are never stored.
					if(headerFlag)
					{
						bufPtr = 0;
						lock(ReceiveLock)
						{
							// Cuts off exactly the pending tail, so text from earlier complete
							// frames stays for Read.
							ReceiveData = ReceiveData.Substring(0, ReceiveData.Length - PendingLen);
							PendingLen = 0;
						}
					}

					switch(RsParam.Term)
					{
						case TerminatorValue.etx:
							if(data == (byte)ControlKeyCode.ETX)
							{
								termFlag = true;
							}
							break;
						case TerminatorValue.cr:
							if(data == (byte)ControlKeyCode.CR)
							{
								termFlag = true;
							}
							break;
						case TerminatorValue.crlf:
							// Both bytes must be in the same chunk; a CR that ends a chunk is
							// stored as data.
							if((i + 1 < byteLen) && data == (byte)ControlKeyCode.CR && c[i + 1] == (byte)ControlKeyCode.LF)
							{
								skipFlag = true;
								termFlag = true;
							}
							break;
						case TerminatorValue.none:
						default:
							break;
					}

					if(termFlag)
					{
						OnComSub(tempByte, bufPtr, false);
						bufPtr = 0;
					}

					if(!(headerFlag || termFlag))
					{
						tempByte[bufPtr] = data;
						bufPtr++;
					}
				}
				// Bytes left after the last terminator. With no terminator configured they form a
				// complete frame; otherwise they are stored as pending text. For example, with
				// terminator cr, "AB\rCD" sends "AB" and stores "CD" (PendingLen 2). Next, "EF\r"
				// in eventmode delivers "CDEF".
				if(bufPtr > 0)
				{
					if(RsParam.Term == TerminatorValue.none)
					{
						OnComSub(tempByte, bufPtr, false);
					}
					else
					{
						OnComSub(tempByte, bufPtr, true);
					}
					bufPtr = 0;
				}
			}
			else
			{
				OnComSub(c, (uint)byteLen, false);
			}
		}

		private void OnComSub(byte[] c, uint byteLen, bool forceNoEvent)
		{
			string str;

			//データを文字列に変換する
			if(RsParam.BinaryMode == BinaryModeValue.binarymode)
			{
				// Each byte becomes two upper-case hex digits, so 0x0D becomes "0D".
				str = "";
				for(int n=0; n<byteLen; n++)
				{
					str = str + c[n].ToString("X2");
				}
			}
			else
			{
				str = Encoding.Default.GetString(c, 0, (int)byteLen);
			}

			#region Receive Event Off

			//受信モードがバッファリングOFF
			if(RsParam.ReadMode == ReadModeValue.eventmode && !forceNoEvent)
			{
				// Pending text from an earlier chunk is joined to the front of this frame before
				// it is passed to Rec.
				if(ReceiveData.Length > 0)
				{
					lock(ReceiveLock)
					{
						str = ReceiveData + str;
						ReceiveData = "";
						PendingLen = 0;
					}
				}
				ParentClass.OnCom(str);
			}
			else
			{
				lock(ReceiveLock)
				{
					ReceiveData += str;
					// Pending text adds to PendingLen. A complete frame resets it to 0, because
					// the earlier pending part is now part of a finished frame.
					PendingLen = forceNoEvent ? PendingLen + str.Length : 0;
				}
			}

			#endregion
		}

		public string Read()
		{
			string str = "";

			// In eventmode data goes out through the OnCom event, so nothing is kept to
			// read.
			if(RsParam.ReadMode == ReadModeValue.eventmode)
			{
				// In eventmode, frames leave through OnCom and only an unfinished tail is kept, so
				// nothing is returned.
				return "";
			}

			lock(ReceiveLock)
			{
				// Returns everything received, including any unfinished tail, and empties the
				// buffer.
				str = ReceiveData;
				ReceiveData = "";
				PendingLen = 0;
			}

			return str;
		}

		public long InBufferLen()
		{
			return ReceiveData.Length;
		}

		public void ClsReadBuffer()
		{
			lock(ReceiveLock)
			{
				ReceiveData = "";
				PendingLen = 0;
			}
		}

		public bool Send(string senddata)
		{
			if(RsParam.BinaryMode == BinaryModeValue.binarymode)
			{
				// Each pair of hex characters becomes one byte, so "0D0A" becomes {0x0D, 0x0A}. An
				// odd last character is dropped by the division, and a non-hex pair makes
				// Convert.ToByte throw.
				bytSendData = new byte[senddata.Length / 2];
				for(int i=0; i < (senddata.Length / 2); i++)
				{
					bytSendData[i] = Convert.ToByte(senddata.Substring(i * 2, 2), 16);
				}
			}
			else
			{
				bytSendData = Encoding.Default.GetBytes(senddata);
			}

			return Send(bytSendData);
		}

		public bool SendByte(byte[] senddata)
		{
			return Send(senddata);
		}

		public bool SendB(byte senddata)
		{
			return Send(senddata);
		}

		public void Wait(int waitTime)
		{
			Sleep(waitTime);
		}

		public void ECF(int exMode)
		{
			try
			{
				// Codes 1 to 6, 8 and 9 set a line or flow state; 7 and any other value do
				// nothing, and exceptions from the setters are swallowed.
				switch(exMode)
				{
					case 1: //X-OFF送信
						XOnOff = false;
						break;
					case 2: //X-ON送信
						XOnOff = true;
						break;
					case 3: //ＲＴＳ　Ｈｉｇｈ出力
						RTS = true;
						break;
					case 4: //ＲＴＳ　Ｌｏｗ出力
						RTS = false;
						break;
					case 5: //ＤＴＲ　Ｈｉｇｈ出力
						DTR = true;
						break;
					case 6: //ＤＴＲ　Ｌｏｗ出力
						DTR = false;
						break;
					case 8: //ＢＲＫ Ｈｉｇｈ状態 (1:マーク状態)
						Break = true;
						break;
					case 9: //ＢＲＫ Ｌｏｗ状態 (1:マーク状態)
						Break = false;
						break;
					default:
						break;
				}
			}
			catch
			{
			}
		}
	}
}
