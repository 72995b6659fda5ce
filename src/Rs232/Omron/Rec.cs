/*
 * Runs the serial command cycle for the Omron component in a loop on its own worker thread. The
 * loop waits for a queued command, sends it, arms a timer, and then waits for either a reply
 * (delivered by RsLibForOmron through OnCom) or the timeout. SyncMode and ExMode decide whether
 * the result goes to the parent's events or into BaseModeData or ExModeData followed by a signal
 * on eventSync. A base-mode reply that does not end in "*" is buffered, and a "\r" continuation is
 * queued until the last part arrives. statusCnt records the worker's stage (1 to 5); the caller's
 * checks and the timer both read it. The exception and event-argument types raised along this path
 * are also defined here.
 */
using System;
using System.Collections;
using System.Text;
using System.Threading;

namespace Bribetro.Rs232.Omron
{
	//------------------------------------------------------------------------
	// Known Exception Class
	//------------------------------------------------------------------------

	/// <summary>
	/// OmronCom 指定外スレッドからの操作時の例外
	/// </summary>
	public class NotOpenException:System.Exception
	{
		/// <summary>
		/// Thrown by the Omron send methods when no Open or OpenS has succeeded since the last
		/// Close.
		/// </summary>
		public NotOpenException(string message):base(message)
		{
		}
	} 

	/// <summary>
	/// OmronCom 状態不適切時に発生
	/// </summary>
	public class StatusException:System.Exception
	{
		/// <summary>
		/// Thrown when the worker is not idle, that is when Status is not 1 or a "@" command is
		/// still awaiting its reply.
		/// </summary>
		public StatusException(string message):base(message)
		{
		}
	}

	/// <summary>
	/// OmronCom 受信データ不適切時に発生
	/// </summary>
	public class RecDataException:System.Exception
	{
		/// <summary>
		/// Thrown when a synchronous reply is empty, too short or marked as failed, and by
		/// getCmdData when a reply does not match.
		/// </summary>
		public RecDataException(string message):base(message)
		{
		}
	}

	/// <summary>
	/// OmronCom 設定値が範囲外の時に発生
	/// </summary>
	public class ParamException:System.Exception
	{
		/// <summary>
		/// Thrown for an out-of-range channel, count, write value or send type.
		/// </summary>
		public ParamException(string message):base(message)
		{
		}
	}

	//------------------------------------------------------------------------
	// EventArgs Class
	//------------------------------------------------------------------------

	/// <summary>
	/// com port receive event data set class
	/// 受信データクラス
	/// </summary>
	public class RecEventArgs:System.EventArgs 
	{
		private string sCmd;
		private long[] lRec;

		/// <summary>
		/// SendCmd holds the two-letter command code taken from the sent frame, and RecValue holds
		/// the decoded values.
		/// </summary>
		public RecEventArgs(string mySendCmd, long[] recData)
		{
			sCmd = mySendCmd;
			lRec = recData;
		}

		public string SendCmd
		{
			get{ return sCmd; }
		}

		public long[] RecValue
		{
			get{ return lRec; }
		}
	}

	/// <summary>
	/// com port receive event data set class
	/// 受信データクラス Ex
	/// </summary>
	public class RecExEventArgs:System.EventArgs 
	{
		private string strRec;
		public RecExEventArgs(string recData)
		{
			strRec = recData;
		}

		public string RecValue
		{
			get{ return strRec; }
		}
	}

	/// <summary>
	/// com port error event data set class
	/// エラーデータクラス 1:受信タイムアウト 2:受信データ異常
	/// </summary>
	public class ComErrEventArgs:System.EventArgs 
	{
		private int iCode;
		private string sMsg;

		/// <summary>
		/// Code 1 is raised by the worker on a receive timeout and code 2 on a reply it could not
		/// decode.
		/// </summary>
		public ComErrEventArgs(int code, string message)
		{
			iCode = code;
			sMsg = message;
		}

		public int Code
		{
			get{ return iCode; }
		}

		public string Message
		{
			get{ return sMsg; }
		}
	}

	//--------------------------------------------------------
	// Rec Class
	//--------------------------------------------------------
	public class Rec
	{
		//--------------------------------------------------------
		// Private class component 内部クラス
		//--------------------------------------------------------
		private	Omron ParentClass;
		private	RsLibForOmron Rs;

		//--------------------------------------------------------
		// Private mutual variable 内部変数
		//--------------------------------------------------------
		private int timeOut;
		/// <summary>
		/// Runs StartTimerHandle, which starts and cancels the per-command timeout timer.
		/// </summary>
		private Thread timeOutThread;

		/// <summary>
		/// The timeout timer currently running, or null. Both timer-related threads write it.
		/// </summary>
		private Thread timerThread;
		/// <summary>
		/// Reply text set by OnCom; it is null after a wait only when the timer ended the wait.
		/// </summary>
		private string recData;
		/// <summary>
		/// The last "@" frame sent; getCmdData checks the reply's command code against it.
		/// </summary>
		private string sendCmdData;
		/// <summary>
		/// Worker stage: 1 waiting for a command, 2 fetched, 3 sent and awaiting a reply, 4 and 5
		/// reply handling. Send methods need 1, and the timer acts only at 3.
		/// </summary>
		private int statusCnt;
		/// <summary>
		/// True from sending an "@" frame until its reply, failure or timeout has been handled.
		/// </summary>
		private bool statusRun;

		/// <summary>
		/// Set by the SendCmd methods and by the worker itself to queue a continuation.
		/// </summary>
		private AutoResetEvent eventSend;
		/// <summary>
		/// Set by OnCom when data arrives or by StartTimer on timeout, whichever comes first.
		/// </summary>
		private AutoResetEvent eventRec;
		/// <summary>
		/// Wakes StartTimerHandle, which cancels any running timer and starts a new one only at
		/// stage 3.
		/// </summary>
		private AutoResetEvent eventTimeOut;
		/// <summary>
		/// Waited on by the blocking Omron methods; set once per finished synchronous command,
		/// including timeouts.
		/// </summary>
		public AutoResetEvent eventSync;

		private bool syncMode;
		private bool exMode;
		private bool abortMode;

		/// <summary>
		/// Collects the parts of a multi-frame reply until the last one ends in "*"; SendCmd
		/// replaces it for each new command.
		/// </summary>
		private StringBuilder bufferData = new StringBuilder();
		private	OmronCmd cmdList = new OmronCmd();

		/// <summary>
		/// Starts as the {-1} failure marker and is replaced by each synchronous base-mode result.
		/// </summary>
		private long[] retSyncData = new long[] {-1};
		private	string retSyncStringData = "";

		//--------------------------------------------------------
		// new  constracta
		// Rec クラスのコンストラクタ
		//--------------------------------------------------------
		public Rec(Omron parent)
		{
			ParentClass = parent;
			Rs = new RsLibForOmron(this);
			eventSend = new AutoResetEvent(false);
			eventRec = new AutoResetEvent(false);
			eventTimeOut=new AutoResetEvent(false);
			eventSync = new AutoResetEvent(false);
			// Reply timeout in milliseconds used by StartTimer.
			timeOut = 3000;
			statusCnt = 0;
		}

		//--------------------------------------------------------
		// COM port receive action. Main thread.
		// メインスレッド・ＣＯＭ制御
		//--------------------------------------------------------
		public void Run()
		{
			try
			{
				// The timer handler runs for as long as this worker runs and is stopped in the
				// finally block below.
				timeOutThread = new Thread(new ThreadStart(StartTimerHandle));
				timeOutThread.Start();
				while(true)
				{
					// Stage 1 is set before the wait so that Ready and the send methods see the
					// worker as idle.
					statusCnt = 1;
					eventSend.WaitOne();
					// Drops any second signal that arrived since the wait returned, so each wakeup
					// handles one pass over the queue.
					eventSend.Reset();

					statusCnt = 2;
					// An empty string means nothing is queued, and the loop goes back to waiting.
					string sendData = cmdList.GetCmd();

					if( sendData != "" )
					{
						// Only "@" frames update sendCmdData and statusRun; "\r" continuation
						// frames leave the original command in place for getCmdData.
						if( sendData.StartsWith("@"))
						{
							statusRun = true;
							sendCmdData = sendData;
						}
						// Cleared before sending, so a null value after the wait shows that the
						// timer, not a reply, ended it.
						recData = null;
						//--------------------------------------------------------
						// command sending
						//  送信
						//--------------------------------------------------------
						Rs.Send(sendData);

						statusCnt = 3;
						// At stage 3 the timer handler starts a fresh timeout timer.
						eventTimeOut.Set();
						eventRec.WaitOne();

						statusCnt = 4;
						// At stage 4 the timer handler cancels the timer and starts no new one.
						eventTimeOut.Set();
						statusCnt = 5;

						//--------------------------------------------------------
						// main receive action.
						// comport receive trap
						//  受信
						//--------------------------------------------------------
						if(recData != null )
						{
							#region Base mode

							//-----------------------------------
							//--- baseMode
							//-----------------------------------
							if(!syncMode)
							{
								if(exMode)
								{
									// An extended async reply goes out as raw text, without
									// decoding.
									RecExEventArgs e = new RecExEventArgs(recData);
									ParentClass.OnComEx(e);
									statusRun = false;
									continue;
								}

								try
								{
									// A part ending in "*" is the last one; the whole buffered
									// text is decoded at once.
									if(recData.EndsWith("*"))
									{
										bufferData.Append(recData);
										RecEventArgs e = getCmdData(bufferData.ToString());
										ParentClass.OnCom(e);
										statusRun = false;
									}
									else
									{
										// A middle part has its last two characters dropped before
										// buffering, so a 10-character part adds its first 8. A
										// "\r" continuation is then queued to ask for the next
										// part.
										if(recData.Length > 2)
										{
											bufferData.Append(recData.Substring(0, recData.Length - 2));
											cmdList.SetCmdEx("\r",2);
											eventSend.Set();
										}
										else
										{
											// A part of two characters or fewer adds nothing and
											// only wakes the loop to send whatever is already
											// queued.
											eventSend.Set();
										}
										continue;
									}
								}
								catch(Exception)
								{
									// A failed decode clears both port buffers and reports Error
									// code 2 instead of Com.
									Rs.ClsReadBuffer();
									Rs.ClsWrite();
									ComErrEventArgs err = new ComErrEventArgs(2,"受信データに異常がありました");
									ParentClass.OnError(err);
									statusRun = false;
								}
							}
							#endregion

							#region Sync mode

							//-----------------------------------
							//--- syncMode
							//-----------------------------------
							else
							{
								if(exMode)
								{
									// The raw reply is stored for SendExsyn or the Read and Write
									// mode methods before they are released.
									retSyncStringData = recData;
									eventSync.Set();
									statusRun = false;
									continue;
								}
								try
								{
									if(recData.EndsWith("*"))
									{
										bufferData.Append(recData);
										RecEventArgs e = getCmdData(bufferData.ToString());
										// The decoded array becomes BaseModeData for the blocked
										// caller.
										retSyncData = e.RecValue;
										eventSync.Set();
										statusRun = false;
									}
									else
									{
										if(recData.Length > 2)
										{
											bufferData.Append(recData.Substring(0, recData.Length - 2));
											cmdList.SetCmdEx("\r",2);
											eventSend.Set();
										}
										else
										{
											eventSend.Set();
										}
										continue;
									}
								}
								catch(Exception)
								{
									Rs.ClsReadBuffer();
									Rs.ClsWrite();
									// The {-1} marker tells ReadRelaySync and the synchronous
									// writes that the reply could not be decoded.
									retSyncData = new long[] {-1};
									eventSync.Set();
									statusRun = false;
								}
							}
							#endregion
						}

						//--------------------------------------------------------
						// timeout entry
						//  タイムアウト
						//--------------------------------------------------------
						else
						{
							// Timeout: both port buffers are cleared so late bytes do not mix with
							// the next command's reply.
							Rs.ClsReadBuffer();
							Rs.ClsWrite();

							if(syncMode)
							{
								// Both results are set to their failure forms so that every kind
								// of blocked caller, string or array, sees the failure.
								retSyncStringData = "";
								retSyncData = new long[] {-1};
								eventSync.Set();
							}
							else
							{
								ComErrEventArgs e = new ComErrEventArgs(1,"受信タイムアウト");
								ParentClass.OnError(e);
							}
							statusRun = false;
						}
					}
				}
			}
			catch(ThreadAbortException){}
			finally
			{
				// Reached when Close aborts this thread; the timer handler is aborted and waited
				// for here.
				timeOutThread.Abort(this);
				timeOutThread.Join();
			}
		}

		/// <summary>
		/// Runs in a loop for the worker's lifetime. Each signal first cancels any live timer, then
		/// starts a new one only at stage 3, so one timer at most runs per command.
		/// </summary>
		private void StartTimerHandle()
		{
			try
			{
				while(true)
				{
					eventTimeOut.WaitOne();
					// StartTimer nulls timerThread as it ends, so the field is read once.
					Thread timer = timerThread;
					if(timer!=null)
					{
						if(timer.IsAlive)
						{
							timer.Abort(this);
						}
						timerThread = null;
					}
					// The stage is read again here; a signal sent after the reply (stage 4) only
					// cancels.
					if(statusCnt == 3)
					{
						timerThread = new Thread(new ThreadStart(StartTimer));
						timerThread.Start();
					}
				}
			}
			catch(ThreadAbortException){}
			finally
			{
				// Stops a timer that is still sleeping when the handler itself is aborted.
				Thread timer = timerThread;
				if(timer!=null)
				{
					timer.Abort(this);
					timer.Join();
				}
			}
		}

		private void StartTimer()
		{
			try
			{
				// If the reply has not arrived within timeOut and the stage is still 3, signalling
				// eventRec with recData still null sends the worker down its timeout path.
				Thread.Sleep(timeOut);
				if(statusCnt == 3)
				{
					eventRec.Set();
				}
				timerThread = null;
			}
			catch(ThreadAbortException){}
			// timeout
		}

		//--------------------------------------------------------
		// receive data check / convert
		// 受信データの書式チェック、変換
		//--------------------------------------------------------
		private RecEventArgs getCmdData(string str)
		{
			// The command code is read from characters 3 and 4 of the sent frame. The reply must
			// have the same code at the same positions and "00" at positions 5 and 6; anything
			// else throws.
			string sc = sendCmdData.Substring(3,2);
			if(str.Length >= (3 + 2 + 2))
			{
				string sr = str.Substring(3,2);
				if(sc.Equals(sr))
				{
					string err = str.Substring(5,2);
					if(err.Equals("00"))
					{
						long[] retData;
						// The data starts after the end code.
						string strData = str.Substring(7);
						switch(sc)
						{
							case "RR":
							case "RD":
							case "RL":
							case "RH":
							case "RJ":
							case "RE":
							{
								// Integer division ignores a trailing remainder, so "00010002AB*"
								// decodes to {1, 2}.
								int dataCnt = strData.Length / 4;
								retData = new long[dataCnt];
								for(int i=0; i<dataCnt; i++)
								{
									retData[i] = Int64.Parse(strData.Substring(i * 4, 4), System.Globalization.NumberStyles.HexNumber);
								}
								break;
							}

							case "RC":
							{
								int dataCnt = strData.Length / 4;
								retData = new long[dataCnt];
								for(int i=0; i<dataCnt; i++)
								{
									// Same four-character grouping, but decimal, so "0012" is 12.
									retData[i] = Int64.Parse(strData.Substring(i * 4, 4), System.Globalization.NumberStyles.Integer);
								}
								break;
							}

							case "RG":
							{
								// One value per character, leaving out the last three characters,
								// so "012AB*" gives {0, 1, 2}.
								int dataCnt = strData.Length - 3;
								retData = new long[dataCnt];
								for(int i=0; i<dataCnt; i++)
								{
									retData[i] = Int64.Parse(strData.Substring(i, 1));
								}
								break;
							}

							default:
							{
								// Codes without a data format, such as the write codes, return a
								// single zero element, which the synchronous writes read as
								// success.
								retData = new long[1];
								break;
							}
						}
						return new RecEventArgs(sc,retData);
					}
				}
			}
			throw new RecDataException("受信データに異常があります");
		}

		//--------------------------------------------------------
		// OnCom inheritance
		//--------------------------------------------------------
		protected internal virtual void OnCom(string s)
		{
			// Called from the port's receive path; the text is stored before eventRec is set so
			// that the worker reads it after waking.
			recData = s;
			eventRec.Set();
		}

		//--------------------------------------------------------
		// External Command
		//  外部コマンド　送信
		//--------------------------------------------------------
		public void SendCmd(int machineNo, ArrayList data)
		{
			// Clears the queue and reply buffer, then queues the chunks. One chunk is queued with
			// mode 0. With three chunks, data[0] goes in through SetCmd with mode 1, data[1]
			// through SetCmdEx with mode 1, and data[2] through SetCmdEx with mode 0; with two,
			// the loop is skipped and data[1] gets mode 0.
			cmdList.Cls();
			bufferData = new StringBuilder();
			if(data.Count == 1)
			{
				cmdList.SetCmd(machineNo,(string)data[0],0);
			}
			else
			{
				int i=0;
				cmdList.SetCmd(machineNo,(string)data[0],1);
				for(i=1; i<(data.Count - 1); i++)
				{
					cmdList.SetCmdEx((string)data[i],1);
				}
				cmdList.SetCmdEx((string)data[i],0);
			}
			eventSend.Set();
		}

		/// <summary>
		/// Resets the queue and reply buffer and queues one command for the worker.
		/// </summary>
		public void SendCmd(int machineNo, string data, int mode)
		{
			cmdList.Cls();
			bufferData = new StringBuilder();
			cmdList.SetCmd(machineNo,data,mode);
			eventSend.Set();
		}

		/// <summary>
		/// Clears the queue but not bufferData, since extended replies are passed on without
		/// buffering.
		/// </summary>
		public void SendCmdEx(string data, int mode)
		{
			cmdList.Cls();
			cmdList.SetCmdEx(data,mode);
			eventSend.Set();
		}

		/// <summary>
		/// Builds "@", the two-digit unit, "XZ", the check characters from OmronLib.calFCS, and
		/// "*\r", then writes the frame straight to the port rather than through the worker.
		/// </summary>
		public void Abort(int machineNo)
		{
			StringBuilder abortData = new StringBuilder("@");
			abortData.Append(machineNo.ToString("00")); 
			abortData.Append("XZ");
			abortData.Append(OmronLib.calFCS(abortData.ToString()));
			abortData.Append("*\r");
			Rs.Send(abortData.ToString());
			cmdList.Cls();
			bufferData = new StringBuilder();
		}

		//--------------------------------------------------------
		// 初期化
		// Property initialize
		//--------------------------------------------------------
		public RsLibForOmron ComPort{get{return Rs;}}
		/// <summary>
		/// SyncMode and ExMode are read by the worker only after the reply, so the caller sets them
		/// before queuing.
		/// </summary>
		public bool SyncMode{get{return syncMode;}set{syncMode=value;}}
		public bool ExMode{get{return exMode;}set{exMode=value;}}
		public int Status{get{return statusCnt;}}
		public bool StatusRun{get{return statusRun;}}
		public long[] BaseModeData{get{return retSyncData;}}
		public string ExModeData{get{return retSyncStringData;}}
	}
}
