/*
 * Connects to an Omron PLC over a serial port and turns area read/write calls and mode queries
 * into command strings for a Rec worker. The worker sends them through RsLibForOmron and signals
 * when the reply arrives. Open or OpenS must succeed first; they admit the caller when the MD5 of
 * Password matches a stored hash, or while a registry-kept trial deadline has not passed.
 * Asynchronous methods return at once and their results come back through the Com, ComEx and Error
 * events. Synchronous methods block on rec.eventSync and then read rec.BaseModeData or
 * rec.ExModeData. Each send first sets rec.SyncMode and rec.ExMode, which the worker reads after
 * the reply to choose its delivery path.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Threading;
using Bribetro.Rs232Lib;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Bribetro.Rs232.Omron
{
	/// <summary>
	/// オムロン製PLCとの通信をおこなうコンポーネントです。
	/// </summary>
	[ToolboxBitmap(typeof(Omron),"Omron.bmp")]
	public class Omron : System.ComponentModel.Component
	{
        /// <summary>
        /// Prefix that Ver puts in front of the assembly version number.
        /// </summary>
        private const string VERSION_INFO = "Ver";
        /// <summary>
        /// Compared with the upper-case hex MD5 of the Password's ASCII bytes; a match skips the
        /// trial-period check in Open and OpenS.
        /// </summary>
        private const string LICENSES_CODE = "79BAAD34982126C4695579E2C9AAEDCC";
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER whose TimeLimit value holds the trial deadline.
        /// </summary>
        private const string REGISTRY_POS = @"Software\Bribetro\Omron\subkey";

        /// <summary>
        /// Set through Password and hashed on each Open or OpenS call; an empty key is hashed as
        /// zero bytes.
        /// </summary>
        private string LicensesKey = "";
        /// <summary>
        /// Holds a deadline in DateTime ticks, not a day count. It is loaded from the registry on
        /// each Open or OpenS call that fails the key check.
        /// </summary>
        private long TimeLimitDay;

		//オムロンRSライブラリ
		private RsLibForOmron Rs;
		//通信用のパラメータクラス
        private ComParmClass RsParam;
		//受け口スレッド
		private Thread recThread;
		//受け口クラス
		private Rec rec;
		//ポートがオープンされているか
		private bool portOpened;
		/// <summary>
		/// Designer container, created in InitializeComponent and disposed in Dispose.
		/// </summary>
		private System.ComponentModel.Container components = null;

        /// <summary>
        /// RS232データ受信時に発生するイベントです
        /// </summary>
		public event RecEventHandler Com
		{
			// Lock-free subscribe. It combines the handler with a snapshot, and CompareExchange
			// installs the result only if the field still equals that snapshot; otherwise it
			// retries with the newer list it returned. Concurrent add and remove calls therefore
			// never lose a handler.
			add	
			{
				RecEventHandler cur = this.onRecEventHandler;
				RecEventHandler cur2;
				RecEventHandler val;
				do 
				{
					cur2=cur;
					val = (RecEventHandler)Delegate.Combine(cur2, value);
					cur = Interlocked.CompareExchange(
						ref this.onRecEventHandler, val, cur2);
				} 
				while (cur!=cur2);
			}

			// Lock-free unsubscribe with the same compare-and-swap retry as add, using
			// Delegate.Remove.
			remove 
			{
				RecEventHandler cur = this.onRecEventHandler;
				RecEventHandler cur2;
				RecEventHandler val;
				do 
				{
					cur2=cur;
					val = (RecEventHandler)Delegate.Remove(cur2, value);
					cur	= Interlocked.CompareExchange(ref this.onRecEventHandler, val, cur2);
				} 
				while (cur!=cur2);
			} 
		}
		/// <summary>
		/// Backing list for Com, read by OnCom on the Rec worker thread.
		/// </summary>
		private RecEventHandler onRecEventHandler;

        /// <summary>
        /// RS232拡張データ受信時に発生するイベントです
        /// </summary>
		public event RecExEventHandler ComEx
		{
			// Same compare-and-swap subscription loop as the Com event.
			add	
			{
				RecExEventHandler cur = this.onRecExEventHandler;
				RecExEventHandler cur2;
				RecExEventHandler val;
				do 
				{
					cur2=cur;
					val = (RecExEventHandler)Delegate.Combine(cur2, value);
					cur = Interlocked.CompareExchange(
						ref this.onRecExEventHandler, val, cur2);
				} 
				while (cur!=cur2);
			}

			// Same compare-and-swap removal loop as the Com event.
			remove 
			{
				RecExEventHandler cur = this.onRecExEventHandler;
				RecExEventHandler cur2;
				RecExEventHandler val;
				do 
				{
					cur2=cur;
					val = (RecExEventHandler)Delegate.Remove(cur2, value);
					cur	= Interlocked.CompareExchange(ref this.onRecExEventHandler, val, cur2);
				} 
				while (cur!=cur2);
			} 
		}
		/// <summary>
		/// Backing list for ComEx, read by OnComEx.
		/// </summary>
		private RecExEventHandler onRecExEventHandler;

        /// <summary>
        /// RS232受信データにエラーが発生したときに発生するイベントです
        /// </summary>
        public event ErrEvnetHandler Error
        {
            // Same compare-and-swap subscription loop as the Com event.
            add
            {
                ErrEvnetHandler cur = this.onErrEventHandler;
                ErrEvnetHandler cur2;
                ErrEvnetHandler val;
                do
                {
                    cur2 = cur;
                    val = (ErrEvnetHandler)Delegate.Combine(cur2, value);
                    cur = Interlocked.CompareExchange(
                        ref this.onErrEventHandler, val, cur2);
                }
                while (cur != cur2);
            }

            // Same compare-and-swap removal loop as the Com event.
            remove
            {
                ErrEvnetHandler cur = this.onErrEventHandler;
                ErrEvnetHandler cur2;
                ErrEvnetHandler val;
                do
                {
                    cur2 = cur;
                    val = (ErrEvnetHandler)Delegate.Remove(cur2, value);
                    cur = Interlocked.CompareExchange(ref this.onErrEventHandler, val, cur2);
                }
                while (cur != cur2);
            }
        }
        /// <summary>
        /// Backing list for Error, read by OnError.
        /// </summary>
        private ErrEvnetHandler onErrEventHandler;

		/// <summary>
		/// RS232データ受信時に発生するイベントを非同期に呼び出します
		/// </summary>
        /// <param name="e">RecEventArgs</param>
		protected internal virtual void OnCom(RecEventArgs e) 
		{
			// Each subscriber is started on its own with BeginInvoke, so the Rec worker that calls
			// this does not wait for handlers. Handlers may also run in parallel and finish in any
			// order.
			if (onRecEventHandler!=null) 
				foreach (RecEventHandler handler in onRecEventHandler.GetInvocationList())
					handler.BeginInvoke(this, e, null, null);
		}
		/// <summary>
        /// RS232拡張データ受信時に発生するイベントを非同期に呼び出します
		/// </summary>
        /// <param name="e">RecExEventArgs</param>
		protected internal virtual void OnComEx(RecExEventArgs e) 
		{
            // Same per-handler asynchronous dispatch as OnCom, used for replies to extended (raw
            // string) sends.
            if (onRecExEventHandler != null)
                foreach (RecExEventHandler handler in onRecExEventHandler.GetInvocationList())
                    handler.BeginInvoke(this, e, null, null);
        }
		/// <summary>
        /// RS232エラー時に発生するイベントを非同期に呼び出します
		/// </summary>
        /// <param name="e">ComErrEventArgs</param>
        protected internal virtual void OnError(ComErrEventArgs e)
        {
            // Same per-handler asynchronous dispatch, used for timeouts (code 1) and bad replies
            // (code 2) raised by the worker.
            if (onErrEventHandler != null)
                foreach (ErrEvnetHandler handler in onErrEventHandler.GetInvocationList())
                    handler.BeginInvoke(this, e, null, null);
		}

		//--------------------------------------------------
		// 文字列変換
		//--------------------------------------------------
		private static string ByteArrayToString(byte[] arrInput)
		{
			int i;
			// Writes two upper-case hex digits per byte, so {0x0A, 0xFF} becomes "0AFF"; this is
			// the form LICENSES_CODE is compared in.
			StringBuilder sOutput = new StringBuilder(arrInput.Length);
			for (i=0; i < arrInput.Length; i++)
			{
				sOutput.Append(arrInput[i].ToString( "X2" ));
            }
			return sOutput.ToString();
		}

        /// <summary>
        /// Registryからデータを取得します。
        /// </summary>
        private long GetRegistry()
        {
            // Returns the stored deadline in ticks. It returns 0 when the subkey does not exist or
            // the TimeLimit value is missing, which Open treats as a first run.
            string strKey;

            RegistryKey objReg  =
                Registry.CurrentUser.OpenSubKey(Omron.REGISTRY_POS, false);

            // A missing subkey means no deadline has been stored yet.
            if (objReg == null)
                return 0;

            strKey = (string)objReg.GetValue("TimeLimit", "0");

            objReg.Close();

            // A stored text that is not a number makes Convert.ToInt64 throw here.
            return Convert.ToInt64(strKey);
        }

        /// <summary>
        /// Registryにデータを保存します。
        /// </summary>
        private void SetRegistry(long writeData)
        {
            // CreateSubKey opens the subkey if it already exists and creates it otherwise, so this
            // also works on first run.
            RegistryKey objReg  =
                Registry.CurrentUser.CreateSubKey(Omron.REGISTRY_POS);

            objReg.SetValue("TimeLimit", writeData);
            objReg.Close();
        }

		//--------------------------------------------------
		// メソッド
		//--------------------------------------------------

        /// <summary>
        /// コンポーネントを初期化します（送信は待ちなしモード）
        /// </summary>
        public Omron(System.ComponentModel.IContainer container)
		{
			// Same setup as the parameterless constructor, but the component is added to the
			// designer container and writes use the nowait mode.
			container.Add(this);
			InitializeComponent();
				// Rec creates the RsLibForOmron instance; taking it from ComPort means the
				// component and the worker drive the same port object.
				rec = new Rec(this);
				Rs = rec.ComPort;
            RsParam = new ComParmClass();
            RsParam.WriteMode = WriteModeValueInLib.nowait;
			// The same ComParmClass object is passed on, so later Port, Bps and other property
			// sets change what RsLibForOmron.CommSettings and OnRxStr read.
			Rs.SetParamData(RsParam);
		}
		/// <summary>
		/// コンポーネントを初期化します
		/// </summary>
		public Omron()
		{
			// No write mode is set here, so the ComParmClass default applies.
			InitializeComponent();
			rec = new Rec(this);
			Rs = rec.ComPort;
            RsParam = new ComParmClass();
			Rs.SetParamData(RsParam);
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
                // Close stops the port and the receive thread before the designer components are
                // released.
                Close();
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		/// <summary>
		/// デザイナに必要なメソッドです。コード エディタで
		/// このメソッドの内容を変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion


        /// <summary>
        /// コンポーネントのバージョン番号を取得します。
        /// </summary>
        public String Ver
        {
            get
            {
                return VERSION_INFO + Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        /// <summary>
        /// パスワード
        /// </summary>
        public String Password
        {
            set 
            {
                // Only keys shorter than 12 characters are stored; longer ones are ignored and the
                // previous key stays. A null value throws on Length.
                if (value.Length < 12)
                    LicensesKey = value;
            }
            get
            {
                return LicensesKey;
            }
        }

        /// <summary>
        /// 通信に使用するポート番号を取得・設定します。
        /// </summary>
        public int Port
        {
            set
            {
                // Accepts 1 to 254; any other value is ignored and the previous port stays.
                if (value > 0 && value < 255)
                    RsParam.Port = value;
            }

            get
            {
                return RsParam.Port;
            }
        }

        /// <summary>
        /// 通信速度 1200、2400、4800、9600、19200、38400、57600、115200 bps
        /// </summary>
        public BpsValue Bps
        {
            set
            {
                // Maps the enum to the numeric rate that the port settings use; any other enum
                // value is stored as 9600.
                switch (value)
                {
                    case BpsValue.bps1200:
                        RsParam.baudRate = 1200;
                        break;
                    case BpsValue.bps2400:
                        RsParam.baudRate = 2400;
                        break;
                    case BpsValue.bps4800:
                        RsParam.baudRate = 4800;
                        break;
                    case BpsValue.bps9600:
                        RsParam.baudRate = 9600;
                        break;
                    case BpsValue.bps19200:
                        RsParam.baudRate = 19200;
                        break;
                    case BpsValue.bps38400:
                        RsParam.baudRate = 38400;
                        break;
                    case BpsValue.bps57600:
                        RsParam.baudRate = 57600;
                        break;
                    case BpsValue.bps115200:
                        RsParam.baudRate = 115200;
                        break;
                    default:
                        RsParam.baudRate = 9600;
                        break;
                }
            }
            get
            {
                // Any rate outside the eight listed values reads back as bps9600.
                switch (RsParam.baudRate)
                {
                    case 1200:
                        return BpsValue.bps1200;
                    case 2400:
                        return BpsValue.bps2400;
                    case 4800:
                        return BpsValue.bps4800;
                    case 9600:
                        return BpsValue.bps9600;
                    case 19200:
                        return BpsValue.bps19200;
                    case 38400:
                        return BpsValue.bps38400;
                    case 57600:
                        return BpsValue.bps57600;
                    case 115200:
                        return BpsValue.bps115200;
                    default:
                        return BpsValue.bps9600;
                }
            }
        }

        /// <summary>
        /// データ長 7または8 ビット 
        /// </summary>
        public BitValue Bit
        {
            set
            {
                // Any enum value other than bit8 is stored as 7 data bits.
                switch (value)
                {
                    case BitValue.bit7:
                        RsParam.dataBits = 7;
                        break;
                    case BitValue.bit8:
                        RsParam.dataBits = 8;
                        break;
                    default:
                        RsParam.dataBits = 7;
                        break;
                }
            }
            get
            {
                // Any stored width other than 8 reads back as bit7.
                switch (RsParam.dataBits)
                {
                    case 7:
                        return BitValue.bit7;
                    case 8:
                        return BitValue.bit8;
                    default:
                        return BitValue.bit7;
                }
            }
        }

        /// <summary>
        /// パリティ 偶数、奇数、無し 
        /// </summary>
        public ParityValue Parity
        {
            set
            {
                // A direct cast between the two enums, so each ParityValue member must have the
                // same number as its ParityValueInLib counterpart.
                RsParam.parity = (ParityValueInLib)value;
            }
            get
            {
                return (ParityValue)RsParam.parity;
            }
        }

        /// <summary>
        /// ストップビット 1または2 ビット 
        /// </summary>
        public StopBitValue StopBit
        {
            set
            {
                // A direct cast like Parity, so StopBitValue and StopBitValueInLib must share
                // numbering.
                RsParam.stopBits = (StopBitValueInLib)value;
            }
            get
            {
                return (StopBitValue)RsParam.stopBits;
            }
        }

        /// <summary>
        /// サーバのID (0-99)
        /// </summary>
        public int MachineNo
        {
            set
            {
                // Accepts 0 to 99, which fits the two-digit ToString("00") used when building
                // extended commands; other values are ignored.
                if (value >= 0 && value < 100)
                    RsParam.MachineNo = value;
            }
            get
            {
                return RsParam.MachineNo;
            }
        }

        /// <summary>
        /// 通信可能かを取得します。
        /// Openメソッドでポートを開く前に
        /// このプロパティで通信可能かのチェックを行ってください。
        /// </summary>
        public bool Ready
        {
            get
            {
                // True only when the port is open, the worker is at stage 1 (waiting for a
                // command), and no "@" command is still awaiting its reply. Every send method
                // checks the same conditions and throws otherwise.
                if (portOpened == false)
                    return false;

                if (rec.Status != 1)
                    return false;

                if (rec.StatusRun == true)
                    return false;

                return true;
            }
        }


        /// <summary>
        /// ポートをオープンします。
        /// </summary>
        /// <returns>成功:true</returns>
        public bool Open()
		{
		    // Opens the port after the licence gate and starts the receive worker once. For
		    // example, the first Open on day D stores D plus 30 days and opens with a shareware
		    // notice. Open on day D+10 shows the same notice and opens. On day D+31 it shows the
		    // expiry message and returns false without touching the port.
		    bool dll_ok;

            /* パスワードの判定 */
            bool pass_flag = true;			// 使用者認証結果
            DateTime today;					// 日時情報
            long today_ticks;				// 現在の期限計算用
            // Hashes the Password so it can be compared, in the same hex form, with LICENSES_CODE.
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

            Byte[] result = md5.ComputeHash(Encoding.ASCII.GetBytes(LicensesKey));

            //認証コードが合っている場合、認証したものと判定する
            if (Omron.LICENSES_CODE == ByteArrayToString(result))
            {
                pass_flag = true;
            }
            else
            {
                /* レジストリの読み込み */
                TimeLimitDay = GetRegistry();

                // today_ticks keeps the current time before today may be moved 30 days ahead
                // below.
                today = DateTime.Now;
                today_ticks = today.Ticks;

                //初回起動時はレジストリは空なので現在の日時＋３０日をレジストリに保存する
                if (this.TimeLimitDay == 0)		/* NULLかチェック*/
                {
                    // First run: the deadline becomes now plus 30 days and is saved, so later
                    // opens compare against the same value.
                    today = today.AddDays(30);
                    this.TimeLimitDay  = today.Ticks;
                    SetRegistry(TimeLimitDay);
                }
                // On a first run this is true, because the deadline was just set 30 days ahead.
                if (today_ticks < this.TimeLimitDay)
                {
                    MessageBox.Show("本製品はシェアウェアです。継続して使用される場合には登録が必要です。");
                    pass_flag = true;
                }
                else
                {
                    MessageBox.Show("試用期限が過ぎました。継続して使用される場合には登録が必要です。");
                    pass_flag = false;
                }
            }
			if (pass_flag == true)
			{
                try
                {
                    // Any exception from the port open is reported as false rather than passed to
                    // the caller.
                    dll_ok = Rs.Open();
                }
                catch
                {
                    dll_ok = false;
                }
			}
			else
			{
				dll_ok = false;
            }

            // portOpened is only set to true here; Close is the only method that sets it back to
            // false.
            if (dll_ok == true)
                portOpened = true;

            //受け口スレッド開始
            if (dll_ok == true && recThread == null)
            {
                recThread = new Thread(new ThreadStart(rec.Run));
                recThread.Start();
            }

            return dll_ok;
		}
        /// <summary>
        /// Runs the same key check, trial deadline, port open and worker start as Open, but shows
        /// no message box in either trial case.
        /// </summary>
        public bool OpenS()
        {
            bool dll_ok;

            bool pass_flag = true;			// 使用者認証結果
            DateTime today;					// 日時情報
            long today_ticks;				// 現在の期限計算用
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

            Byte[] result = md5.ComputeHash(Encoding.ASCII.GetBytes(LicensesKey));

            //認証コードが合っている場合、認証したものと判定する
            if (Omron.LICENSES_CODE == ByteArrayToString(result))
            {
                pass_flag = true;
            }
            else
            {
                /* レジストリの読み込み */
                TimeLimitDay = GetRegistry();

                today = DateTime.Now;
                today_ticks = today.Ticks;

                //初回起動時はレジストリは空なので現在の日時＋３０日をレジストリに保存する
                if (this.TimeLimitDay == 0)		/* NULLかチェック*/
                {
                    today = today.AddDays(30);
                    this.TimeLimitDay = today.Ticks;
                    SetRegistry(TimeLimitDay);
                }
                if (today_ticks < this.TimeLimitDay)
                {
                    //Not display message
                    pass_flag = true;
                }
                else
                {
                    pass_flag = false;
                }
            }
            if (pass_flag == true)
            {
                try
                {
                    dll_ok = Rs.Open();
                }
                catch
                {
                    dll_ok = false;
                }
            }
            else
            {
                dll_ok = false;
            }
            if (dll_ok == true)
                portOpened = true;

            //受け口スレッド開始
            if (dll_ok == true && recThread == null)
            {
                recThread = new Thread(new ThreadStart(rec.Run));
                recThread.Start();
            }

            return dll_ok;
        }


        /// <summary>
        /// ポートをクローズします。
        /// コンポーネントの開放時にもクローズされます。
        /// </summary>
        public void Close()
		{
			// The port is closed first, then the worker is aborted. Join waits until the finally
			// block of Rec.Run has also stopped its timer thread.
			if (Rs != null)
				Rs.Close();
			portOpened = false;
            //受け口スレッド停止
            if (recThread != null)
			{
                recThread.Abort();
				recThread.Join();
				recThread = null;

			}
		}

		//連続読みだし
		public void ReadR(long ch,long dataNum)
			{
			   // Each memory area has the same set of wrappers that differ only in the two-letter
			   // code. Read sends and returns at once, with values arriving in the Com event. The
			   // "s" form blocks and returns the values, and the Write forms take an optional
			   // dataNum cap.
			   ReadRelay("RR",ch,dataNum);
			}

		//連続読みだし（戻り値付き）
		public long[] ReadRs(long ch,long dataNum)
		{
			   // Returns the values decoded by Rec.getCmdData: four hex digits per value for this
			   // code.
			   return ReadRelaySync("RR",ch,dataNum);
		}

		//連続書き込み
		public void WriteR(long ch,long[] val)
		{
			   // Values must be 0 to 65535 and are sent as four hex digits each, split into
			   // several frames when they do not fit one.
			   WriteRelay("WR",ch,val);
		}

		//連続書き込み
		//ｖａｌの長さをサイズを越えるならｖａｌから配列のサイズと同じ量のデータだけコピー
		public void WriteR(long ch,long[] val,int dataNum)
		{
			// Sends at most dataNum values, or fewer if val is shorter, all in a single frame.
			WriteRelay("WR",ch,val,dataNum);
		}

		//連続書き込み（戻り値付き）
		public void WriteRs(long ch,long[] val)
		{
			// Blocks until the PLC answers and throws RecDataException unless the reply decoded to
			// a success marker of 0.
			WriteRelaySync("WR",ch,val);
		}
		
		//連続書き込み（戻り値付き）
		//ｖａｌの長さをサイズを越えるならｖａｌから配列のサイズと同じ量のデータだけコピー
		public void WriteRs(long ch,long[] val,int dataNum)
		{
			WriteRelaySync("WR",ch,val,dataNum);
		}

		//連続読みだし
        public void ReadD(long ch,long dataNum)
			{
			   ReadRelay("RD",ch,dataNum);
			}

		//連続読みだし（戻り値付き）
		public long[] ReadDs(long ch,long dataNum)
		{
			   // Same four-hex-digit decoding as ReadRs.
			   return ReadRelaySync("RD",ch,dataNum);
		}

		//連続書き込み
		public void WriteD(long ch,long[] val)
		{
			   WriteRelay("WD",ch,val);
		}

		//連続書き込み
		//ｖａｌの長さをサイズを越えるならｖａｌから配列のサイズと同じ量のデータだけコピー
		public void WriteD(long ch,long[] val,int dataNum)
		{
			WriteRelay("WD",ch,val,dataNum);
		}

		//連続書き込み（戻り値付き）
		public void WriteDs(long ch,long[] val)
		{
			WriteRelaySync("WD",ch,val);
		}

		//連続書き込み（戻り値付き）
		//ｖａｌの長さをサイズを越えるならｖａｌから配列のサイズと同じ量のデータだけコピー
		public void WriteDs(long ch,long[] val,int dataNum)
		{
			WriteRelaySync("WD",ch,val,dataNum);
		}

		//連続読みだし
		public void ReadL(long ch,long dataNum)
			{
			   ReadRelay("RL",ch,dataNum);
			}

		//連続読みだし（戻り値付き）
		public long[] ReadLs(long ch,long dataNum)
		{
			   // Same four-hex-digit decoding as ReadRs.
			   return ReadRelaySync("RL",ch,dataNum);
		}

		//連続書き込み
		public void WriteL(long ch,long[] val)
		{
			   WriteRelay("WL",ch,val);
		}

		//連続書き込み
		//ｖａｌの長さをサイズを越えるならｖａｌから配列のサイズと同じ量のデータだけコピー
		public void WriteL(long ch,long[] val,int dataNum)
		{
			WriteRelay("WL",ch,val,dataNum);
		}

		//連続書き込み（戻り値付き）
		public void WriteLs(long ch,long[] val)
		{
			WriteRelaySync("WL",ch,val);
		}
		
		//連続書き込み（戻り値付き）
		//ｖａｌの長さをサイズを越えるならｖａｌから配列のサイズと同じ量のデータだけコピー
		public void WriteLs(long ch,long[] val,int dataNum)
		{
			WriteRelaySync("WL",ch,val,dataNum);
		}

		//連続読みだし
		public void ReadH(long ch,long dataNum)
			{
			   ReadRelay("RH",ch,dataNum);
			}

		//連続読みだし（戻り値付き）
		public long[] ReadHs(long ch,long dataNum)
		{
			   // Same four-hex-digit decoding as ReadRs.
			   return ReadRelaySync("RH",ch,dataNum);
		}

		//連続書き込み
		public void WriteH(long ch,long[] val)
		{
			   WriteRelay("WH",ch,val);
		}

		//連続書き込み
		//ｖａｌの長さをサイズを越えるならｖａｌから配列のサイズと同じ量のデータだけコピー
		public void WriteH(long ch,long[] val,int dataNum)
		{
			WriteRelay("WH",ch,val,dataNum);
		}

		//連続書き込み（戻り値付き）
		public void WriteHs(long ch,long[] val)
		{
			WriteRelaySync("WH",ch,val);
		}
		
		//連続書き込み（戻り値付き）
		//ｖａｌの長さをサイズを越えるならｖａｌから配列のサイズと同じ量のデータだけコピー
		public void WriteHs(long ch,long[] val,int dataNum)
		{
			WriteRelaySync("WH",ch,val,dataNum);
		}

		//連続読みだし
		public void ReadJ(long ch,long dataNum)
			{
			   ReadRelay("RJ",ch,dataNum);
			}

		//連続読みだし（戻り値付き）
		public long[] ReadJs(long ch,long dataNum)
		{
			   // Same four-hex-digit decoding as ReadRs.
			   return ReadRelaySync("RJ",ch,dataNum);
		}

		//連続書き込み
		public void WriteJ(long ch,long[] val)
		{
			   WriteRelay("WJ",ch,val);
		}

		//連続書き込み
		//ｖａｌの長さをサイズを越えるならｖａｌから配列のサイズと同じ量のデータだけコピー
		public void WriteJ(long ch,long[] val,int dataNum)
		{
			WriteRelay("WJ",ch,val,dataNum);
		}

		//連続書き込み（戻り値付き）
		public void WriteJs(long ch,long[] val)
		{
			WriteRelaySync("WJ",ch,val);
		}
		
		//連続書き込み（戻り値付き）
		//ｖａｌの長さをサイズを越えるならｖａｌから配列のサイズと同じ量のデータだけコピー
		public void WriteJs(long ch,long[] val,int dataNum)
		{
			WriteRelaySync("WJ",ch,val,dataNum);
		}

		//連続読みだし
		public void ReadE(int bk,long ch,long dataNum)
		{
			// A negative bank gives two spaces; otherwise the bank goes in as upper-case hex. For
			// example, bk = 3 gives "RE03", bk = -1 gives "RE  ", and values above 255 give more
			// than two digits.
			string s;
			if (bk < 0)
				s = "  ";
			else
				s = bk.ToString("X2");
			ReadRelay("RE" + s,ch,dataNum);
		}

		//連続読みだし（戻り値付き）
		public long[] ReadEs(int bk,long ch,long dataNum)
		{
			string s;
			if (bk < 0)
				s = "  ";
			else
				s = bk.ToString("X2");
			// The reply check in Rec.getCmdData compares only the two-letter code, so the bank
			// digits do not affect decoding, which is hex as for RD.
			return ReadRelaySync("RE" + s,ch,dataNum);
		}

		//連続書き込み
		public void WriteE(int bk,long ch,long[] val)
		{
			string s;
			if (bk < 0)
				s = "  ";
			else
				s = bk.ToString("X2");
			// Same bank prefix rule as ReadE, then the usual four-hex-digit value encoding.
			WriteRelay("WE" + s,ch,val);
		}

		//連続書き込み
		//ｖａｌの長さをサイズを越えるならｖａｌから配列のサイズと同じ量のデータだけコピー
		public void WriteE(int bk,long ch,long[] val,int dataNum)
		{
			string s;
			if (bk < 0)
				s = "  ";
			else
				s = bk.ToString("X2");
			// Same bank prefix rule as ReadE, with at most dataNum values in a single frame.
			WriteRelay("WE" + s,ch,val,dataNum);
		}

		//連続書き込み（戻り値付き）
		public void WriteEs(int bk,long ch,long[] val)
		{
			string s;
			if (bk < 0)
				s = "  ";
			else
				s = bk.ToString("X2");
			// Same bank prefix rule as ReadE; blocks until the write is acknowledged.
			WriteRelaySync("WE" + s,ch,val);
		}
		
		//連続書き込み（戻り値付き）
		//ｖａｌの長さをサイズを越えるならｖａｌから配列のサイズと同じ量のデータだけコピー
		public void WriteEs(int bk,long ch,long[] val,int dataNum)
		{
			string s;
			if (bk < 0)
				s = "  ";
			else
				s = bk.ToString("X2");
			// Same bank prefix rule as ReadE; capped by dataNum, single frame, and blocks for the
			// acknowledgement.
			WriteRelaySync("WE" + s,ch,val,dataNum);
		}

		//連続読みだし
		public void ReadC(long ch,long dataNum)
			{
			   ReadRelay("RC",ch,dataNum);
			}

		//連続読みだし（戻り値付き）
		public long[] ReadCs(long ch,long dataNum)
		{
			   // This code decodes differently: each four-character group is parsed as a decimal
			   // number, not hex.
			   return ReadRelaySync("RC",ch,dataNum);
		}

		//連続書き込み
		public void WriteC(long ch,long[] val)
		{
			   // Values must be 0 to 9999 and are sent as four decimal digits.
			   WriteRelay("WC",ch,val);
		}

		//連続書き込み
		//ｖａｌの長さをサイズを越えるならｖａｌから配列のサイズと同じ量のデータだけコピー
		public void WriteC(long ch,long[] val,int dataNum)
		{
			// Values must be 0 to 9999; at most dataNum of them go into one frame.
			WriteRelay("WC",ch,val,dataNum);
		}

		//連続書き込み（戻り値付き）
		public void WriteCs(long ch,long[] val)
		{
			// Decimal encoding as in WriteC; everything goes into one frame, and the call blocks
			// for the reply.
			WriteRelaySync("WC",ch,val);
		}
		
		//連続書き込み（戻り値付き）
		//ｖａｌの長さをサイズを越えるならｖａｌから配列のサイズと同じ量のデータだけコピー
		public void WriteCs(long ch,long[] val,int dataNum)
		{
			WriteRelaySync("WC",ch,val,dataNum);
		}

		//連続読みだし
		public void ReadG(long ch,long dataNum)
			{
			   ReadRelay("RG",ch,dataNum);
			}

		//連続読みだし（戻り値付き）
		public long[] ReadGs(long ch,long dataNum)
		{
			   // Here each reply character is one value from 0 to 9, and the last three data
			   // characters are not parsed.
			   return ReadRelaySync("RG",ch,dataNum);
		}

		//連続書き込み
		public void WriteG(long ch,long[] val)
		{
			   // Values must be 0 to 9 and are sent as one digit each.
			   WriteRelay("WG",ch,val);
		}

		//連続書き込み
		//ｖａｌの長さをサイズを越えるならｖａｌから配列のサイズと同じ量のデータだけコピー
		public void WriteG(long ch,long[] val,int dataNum)
		{
			// Values must be 0 to 9; at most dataNum of them go into one frame.
			WriteRelay("WG",ch,val,dataNum);
		}

		//連続書き込み（戻り値付き）
		public void WriteGs(long ch,long[] val)
		{
			// Single-digit encoding as in WriteG; everything goes into one frame, and the call
			// blocks for the reply.
			WriteRelaySync("WG",ch,val);
		}
		
		//連続書き込み（戻り値付き）
		//ｖａｌの長さをサイズを越えるならｖａｌから配列のサイズと同じ量のデータだけコピー
		public void WriteGs(long ch,long[] val,int dataNum)
		{
			WriteRelaySync("WG",ch,val,dataNum);
		}

		/// <summary>
		/// RS232拡張データを送信します。<br/>
		///･非同期モードの送信(戻り値なし)です。<br/>
		///･送信完了は、Comイベントで通知します。<br/>
		/// </summary>
		/// <param name="val">送信文字列</param>
        /// <param name="type">0:ASCIIで送信 1:S-JISで送信 2:UNIコードで送信</param>
		public void SendEx(string val, int type)
        {
            // The string is sent as given. The worker skips decoding and raises ComEx with the raw
            // reply text, or Error with code 1 on timeout.
            if ((type < 0) || (2 < type))
            {
                throw new ParamException("送信のタイプが範囲を超えています");
            }

            if (portOpened == false)
            {
                throw new NotOpenException("ポートが開かれていません");
            }

            // Stage 1 with no "@" command outstanding means the worker is idle and waiting on
            // eventSend.
            if ((rec.Status == 1) && (rec.StatusRun == false))
            {
                // The flags must be set before the command is queued, because the worker reads
                // them after the reply to pick the ComEx path.
                rec.SyncMode = false;   //非同期モード
                rec.ExMode = true;      //拡張モード
                rec.SendCmdEx(val, type);
            }
            else
            {
                throw new StatusException("データを送信できる状態ではありません");
            }
		}

		/// <summary>
		/// RS232拡張データを送信します。<br/>
        ///･同期モードの送信(戻り値あり)です。<br/>
        ///･送信完了まで、コントロールが戻りません。<br/>
        /// </summary>
        /// <param name="val">送信文字列</param>
        /// <param name="type">0:ASCIIで送信 1:S-JISで送信 2:UNIコードで送信</param>
		/// <returns>受信データ文字列</returns>
		public string SendExsyn(string val, int type)
		{
            // Same checks as SendEx, but the caller is blocked until a reply or timeout.
            if ((type < 0) || (2 < type))
            {
                throw new ParamException("送信のタイプが範囲を超えています");
            }

            if (portOpened == false)
            {
                throw new NotOpenException("ポートが開かれていません");
            }

            if ((rec.Status == 1) && (rec.StatusRun == false))
            {
                rec.SyncMode = true;    //同期モード
                rec.ExMode = true;      //拡張モード
                rec.SendCmdEx(val, type);
                // The worker sets eventSync after a reply or its 3000 ms timeout. On timeout
                // ExModeData is "", so an empty return means no answer.
                rec.eventSync.WaitOne();	// 受信待ち
                return rec.ExModeData;
            }
            else
            {
                throw new StatusException("データを送信できる状態ではありません");
            }
		}

		//-----------------------------------------
		//パブリック　ＰＬＣ
		//基本モード
		//-----------------------------------------

		//連続読みだし
		public void ReadRelay(string relayType,long ch,long dataNum)
		{
            // Only ch is range-checked here; dataNum is formatted as given.
            if (ch < 0)
			{
                throw new ParamException("チャネルデータが範囲を超えています");
			}

            // Port が Open していない場合、
            // レジストリによるシェアウェア動作でない場合
            if (portOpened == false)
            {
                throw new NotOpenException("ポートが開かれていません");
            }

            if ((rec.Status == 1) && (rec.StatusRun == false))
            {
                // Async base mode: the decoded values are delivered through the Com event, or a
                // failure through Error.
                rec.SyncMode = false;   //非同期モード
                rec.ExMode = false;     //拡張モード

			    // Builds the code, a four-digit start channel and a four-digit count. For example,
			    // ("RD", 100, 5) gives "RD01000005"; channels above 9999 produce more digits.
			    StringBuilder sb=new StringBuilder(relayType);
			    sb.Append(ch.ToString("0000"));  //読み込み先頭
			    sb.Append(dataNum.ToString("0000"));	   //読み込み個数
                //ＰＬＣに送る
                rec.SendCmd(RsParam.MachineNo, sb.ToString(), 0);
            }
            else
            {
                throw new StatusException("データを送信できる状態ではありません");
            }
        }

		//連続読みだし同期
		public long[] ReadRelaySync(string relayType,long ch,long dataNum)
		{
            if (ch < 0)
			{
                 throw new ParamException("チャネルデータが範囲を超えています");
			}

            // Port が Open していない場合、
            // レジストリによるシェアウェア動作でない場合
            if (portOpened == false)
            {
                throw new NotOpenException("ポートが開かれていません");
            }

            if ((rec.Status == 1) && (rec.StatusRun == false))
            {
                // Sync base mode: the worker stores the decoded array in BaseModeData and sets
                // eventSync instead of raising Com.
                rec.SyncMode = true;   //同期モード
                rec.ExMode = false;     //拡張モード

                StringBuilder sb = new StringBuilder(relayType);
                sb.Append(ch.ToString("0000"));  //読み込み先頭
                sb.Append(dataNum.ToString("0000"));	   //読み込み個数
                //ＰＬＣに送る
                rec.SendCmd(RsParam.MachineNo, sb.ToString(), 0);

                // Blocks until the worker signals after a reply, a failed decode or a timeout.
                rec.eventSync.WaitOne();	// 受信待ち

                // The worker stores {-1} on a timeout or failed decode. A value parsed from four
                // hex digits can be no lower than 0, so -1 can only be that failure marker.
                if (rec.BaseModeData[0] == -1)
                {
                    throw new RecDataException("受信データに異常があります");
                }

                return rec.BaseModeData;
            }
            else
            {
                throw new StatusException("データを送信できる状態ではありません");
            }
		}

		//連続書き込み
		public void WriteRelay(string relayType,long ch,long[] val)
		{
			// Writes every value in val, splitting the text into chunks. The worker sends the
			// first chunk as a command and the rest as continuation frames.
			if (ch < 0)
			{
                throw new ParamException("チャネルデータが範囲を超えています");
			}

            // Port が Open していない場合、
            // レジストリによるシェアウェア動作でない場合
            if (portOpened == false)
            {
                throw new NotOpenException("ポートが開かれていません");
            }

            if ((rec.Status == 1) && (rec.StatusRun == false))
            {
                rec.SyncMode = false;   //非同期モード
                rec.ExMode = false;     //拡張モード

			    StringBuilder sb=new StringBuilder(relayType);
			    // Holds the chunks already filled; the chunk being built is added after the loop.
			    ArrayList sends=new ArrayList();
			    sb.Append(ch.ToString("0000"));

				switch (relayType)
				{
					case "WC":
                    //チャンネルデータエリアのTC番地の１および
                    //アクノリッジを許可（書き込み可能な値：０～9999メッセージ）
                    foreach (long d in val) 
					if (!(d >=10000 || 0 > d))
					{
                        // A value is appended only while the length plus 4 plus 3 stays within
                        // 128. "WC" with a four-digit channel starts at 6 characters, so 29 values
                        // fill it to 122 and the 30th starts a new chunk.
                        if ((sb.Length + 4 + 3) <= 128) 
							sb.Append (d.ToString ("0000"));
						else 
						{
                            // The full chunk is stored and the new chunk starts with the value,
                            // without the command prefix.
                            sends.Add(sb.ToString());
							sb=new StringBuilder (d.ToString ("0000"));
						}
                    }
                    else
                    {
                        throw new ParamException("指定データが範囲を超えています");
                    }
					break;
					case "WG":
                    //現在値データエリアの現在値44のメッセージ表示
                    //キャラクタアライン（0,1,2を使用）
                    foreach (long d in val) 
					if (!(d >=10 || 0 > d))
					{
						// One digit per value, so the limit check adds 1 instead of 4 and leaves
						// the same 3-character margin under 128.
						if ((sb.Length + 1 + 3) <= 128)
							sb.Append (d.ToString ("0"));
						else 
						{
							sends.Add(sb.ToString());
							sb=new StringBuilder(d.ToString ("0"));
						}
                    }
                    else
                    {
                        throw new ParamException("指定データが範囲を超えています");
                    }
					break;
					default:
                    //ＤＭ（設定値）を書き込む（ST,DIで使用）
                    foreach (long d in val) 
					if (!(d > 65535 ||0 > d))
					{
                        // Values 0 to 65535 go in as four upper-case hex digits, so 4660 becomes
                        // "1234", under the same 128-character limit as "WC".
                        if ((sb.Length + 4 + 3) <= 128) 
							sb.Append(d.ToString ("X4"));
						else
						{
                            sends.Add(sb.ToString());
							sb=new StringBuilder(d.ToString ("X4"));
						}
                    }
                    else
                    {
                        throw new ParamException("指定データが範囲を超えています");
                    }
					break;
				}
                //ＰＬＣに送る
                sends.Add(sb.ToString());
                // With one chunk the worker queues a single command; with several it marks all but
                // the last for continuation (see Rec.SendCmd).
                rec.SendCmd(RsParam.MachineNo, sends);
            }
            else
            {
                throw new StatusException("データを送信できる状態ではありません");
            }
        }

		//連続書き込み
		public void WriteRelay(string relayType,long ch,long[] val,int dataNum)
		{
			// Takes the smaller of dataNum and val.Length, so val with 10 items and dataNum 4
			// writes 4, while dataNum 20 writes all 10.
			int dataMaxNum=dataNum;

			if (val.Length<dataMaxNum)
			{
				dataMaxNum=val.Length;
			}

			if (ch < 0)
			{
                throw new ParamException("チャネルデータが範囲を超えています");
			}

			// A negative dataNum is rejected here even though dataMaxNum was already computed from
			// it above.
			if ( dataNum<0 )
			{
                throw new ParamException("指定データが範囲を超えています");
			}

            // Port が Open していない場合、
            // レジストリによるシェアウェア動作でない場合
            if (portOpened == false)
            {
                throw new NotOpenException("ポートが開かれていません");
            }

            if ((rec.Status == 1) && (rec.StatusRun == false))
            {
                rec.SyncMode = false;   //非同期モード
                rec.ExMode = false;     //拡張モード

			    // Unlike the overload without a count, this one builds a single frame and does not
			    // split at 128 characters.
			    StringBuilder sb=new StringBuilder(relayType);
			    sb.Append(ch.ToString("0000"));

				switch (relayType)
				{
					case "WC":
                        //チャンネルデータエリアのTC番地の１および
                        //アクノリッジを許可（書き込み可能な値：０～9999メッセージ）
						for (int i=0;i<dataMaxNum ;i++)
						{
							if (!(val[i] >=10000 || 0 > val[i]))
							{
								sb.Append (val[i].ToString ("0000"));
							}
                            else
                            {
                                throw new ParamException("指定データが範囲を超えています");
                            }
                        }
						break;
					case "WG":
                        //現在値データエリアの現在値44のメッセージ表示
                        //キャラクタアライン（0,1,2を使用）
						for (int i=0;i<dataMaxNum ;i++)
						{
							if (!(val[i] >=10 || 0 > val[i]))
							{
                                sb.Append(val[i].ToString("0"));
                            }
                            else
                            {
                                throw new ParamException("指定データが範囲を超えています");
                            }
                        }
						break;
					default:
                        //ＤＭ（設定値）を書き込む（ST,DIで使用）
						for (int i=0;i<dataMaxNum ;i++)
						{
							if (!(val[i] > 65535 ||0 > val[i]))
							{
                                sb.Append(val[i].ToString("X4"));
							}
                            else
                            {
                                throw new ParamException("指定データが範囲を超えています");
                            }
                        }
						break;
				}
                //ＰＬＣに送る
                rec.SendCmd(RsParam.MachineNo, sb.ToString(), 0);

			}
			else
			{
                throw new StatusException("データを送信できる状態ではありません");
            }


        }

		//連続書き込み同期
		public void WriteRelaySync(string relayType,long ch,long[] val)
		{
			// Same encoding as WriteRelay. Only the default hex branch splits into chunks; the
			// "WC" and "WG" branches put everything in one chunk.
			if (ch < 0)
			{
                throw new ParamException("チャネルデータが範囲を超えています");
			}

            // Port が Open していない場合、
            // レジストリによるシェアウェア動作でない場合
            if (portOpened == false)
            {
                throw new NotOpenException("ポートが開かれていません");
            }

            if ((rec.Status == 1) && (rec.StatusRun == false))
            {
                rec.SyncMode = true;    //同期モード
                rec.ExMode = false;     //拡張モード

			    StringBuilder sb=new StringBuilder(relayType);
			    ArrayList sends=new ArrayList();
			    sb.Append(ch.ToString("0000"));

				switch (relayType)
				{
					case "WC":
                        //チャンネルデータエリアのTC番地の１および
                        //アクノリッジを許可（書き込み可能な値：０～9999メッセージ）
                        foreach (long d in val)
                        {
                            if (!(d >= 10000 || 0 > d))
                            {
                                sb.Append(d.ToString("0000"));
                            }
                            else
                            {
                                throw new ParamException("指定データが範囲を超えています");
                            }
                        }
						break;
					case "WG":
                        //現在値データエリアの現在値44のメッセージ表示
                        //キャラクタアライン（0,1,2を使用）
                        foreach (long d in val)
                        {
                            if (!(d >= 10 || 0 > d))
                            {
                                sb.Append(d.ToString("0"));
                            }
                            else
                            {
                                throw new ParamException("指定データが範囲を超えています");
                            }
                        }
						break;
					default:
                         //ＤＭ（設定値）を書き込む（ST,DIで使用）
                        foreach (long d in val)
                        {
                            if (!(d > 65535 || 0 > d))
                            {
                                // Same 128-character chunk rule as the hex branch of WriteRelay.
                                if ((sb.Length + 4 + 3) <= 128)
                                    sb.Append(d.ToString("X4"));
                                else
                                {
                                    sends.Add(sb.ToString());
                                    sb = new StringBuilder(d.ToString("X4"));
                                }
                            }
                            else
                            {
                                throw new ParamException("指定データが範囲を超えています");
                            }
                        }
						break;
				}
                //ＰＬＣに送る
                sends.Add(sb.ToString());
                // Queues the chunks; the wait below ends when the worker signals.
                rec.SendCmd(RsParam.MachineNo, sends);

                rec.eventSync.WaitOne();	/* 受信待ち */

			    // For a write code getCmdData returns a single zero element when the end code is
			    // "00". A timeout or bad reply leaves {-1}, so any nonzero first value is a
			    // failure.
			    if (rec.BaseModeData[0] != 0)
			    {
                    throw new RecDataException("受信データに異常があります");
				}
			}
			else
			{
                throw new StatusException("データを送信できる状態ではありません");
			}
		}

		//連続書き込み同期
		public void WriteRelaySync(string relayType,long ch,long[] val,int dataNum)
		{
			// Same count capping as the asynchronous overload: min(dataNum, val.Length) values in
			// a single frame.
			int dataMaxNum=dataNum;

			if (val.Length<dataMaxNum)
			{
				dataMaxNum=val.Length;
			}

			if (ch < 0)
			{
                throw new ParamException("チャネルデータが範囲を超えています");
			}

			if ( dataNum<0 )
			{
                throw new ParamException("指定データが範囲を超えています");
			}

            // Port が Open していない場合、
            // レジストリによるシェアウェア動作でない場合
            if (portOpened == false)
            {
                throw new NotOpenException("ポートが開かれていません");
            }

            if ((rec.Status == 1) && (rec.StatusRun == false))
            {
                rec.SyncMode = true;   //同期モード
                rec.ExMode = false;     //拡張モード

			    StringBuilder sb=new StringBuilder(relayType);
			    sb.Append(ch.ToString("0000"));

				switch (relayType)
				{
					case "WC":
                        //チャンネルデータエリアのTC番地の１および
                        //アクノリッジを許可（書き込み可能な値：０～9999メッセージ）
                        for (int i = 0; i < dataMaxNum; i++)
                        {
                            if (!(val[i] >= 10000 || 0 > val[i]))
                            {
                                sb.Append(val[i].ToString("0000"));
                            }
                            else
                            {
                                throw new ParamException("指定データが範囲を超えています");
                            }
                        }
						break;
					case "WG":
                        //現在値データエリアの現在値44のメッセージ表示
                        //キャラクタアライン（0,1,2を使用）
                        for (int i = 0; i < dataMaxNum; i++)
                        {
                            if (!(val[i] >= 10 || 0 > val[i]))
                            {
                                sb.Append(val[i].ToString("0"));
                            }
                            else
                            {
                                throw new ParamException("指定データが範囲を超えています");
                            }
                        }
						break;
					default:
                        //ＤＭ（設定値）を書き込む（ST,DIで使用）
                        for (int i = 0; i < dataMaxNum; i++)
                        {
                            if (!(val[i] > 65535 || 0 > val[i]))
                            {
                                sb.Append(val[i].ToString("X4"));
                            }
                            else
                            {
                                throw new ParamException("指定データが範囲を超えています");
                            }
                        }
						break;
				}
                //ＰＬＣに送る
                rec.SendCmd(RsParam.MachineNo, sb.ToString(), 0);

                // Blocks until the worker signals after the reply or timeout.
                rec.eventSync.WaitOne();	/* 受信待ち */

				// As in the other synchronous write, 0 means the PLC accepted the write and -1
				// means a timeout or bad reply.
				if (rec.BaseModeData[0] != 0)
				{
                    throw new RecDataException("受信データに異常があります");
				}
			}
			else
			{
                throw new StatusException("データを送信できる状態ではありません");
			}
		}

		//-----------------------------------------
		//パブリック　ＰＬＣ
		//拡張モード
		//-----------------------------------------

		/// <summary>
        /// PLC(シーケンサ)中断要求<br/>
        /// </summary>
		public void Abort()
		{
            // Port が Open していない場合、
            // レジストリによるシェアウェア動作でない場合
            if (portOpened == false)
			{
				// Needs only an open port: it does not check Ready, so it can interrupt a command
				// that is still waiting for its reply.
				throw new NotOpenException("ポートが開かれていません");
			}

			// Rec.Abort writes the frame straight to the port, not through the worker's queue, and
			// then clears the queue and reply buffer.
			rec.Abort(RsParam.MachineNo);
		}

		/// <summary>
		/// PLCの動作モードを取得します。<br/>
		///･戻り値、モード<br/>
		///　００ＨディバグMONモード<br/>
		///　０１ＨRUNモード<br/>
		///　０２ＨMONモード<br/>
		///　０３ＨPROGモード<br/>
		///　０９ＨCPU動作停止モード<br/>
		///　１０ＨSELF-MONモード<br/>
		///　１１ＨMAN-RUNモード<br/>
		///　１２ＨMON-2モード<br/>
		///　１３ＨPROG-2モード<br/>
		///　出力＝stData<br/>
		///　モード＝stMsg<br/>
		/// </summary>
        /// <param name="stData">出力データ</param>
        /// <param name="stMsg">モードメッセージ</param>
		/// <returns>戻り値(エラーコード)</returns>
		public string ReadMS(out string stData,out string stMsg)
		{
            // Port が Open していない場合、
            // レジストリによるシェアウェア動作でない場合
            if (portOpened == false)
			{
				throw new NotOpenException("ポートが開かれていません");
			}

            if ((rec.Status == 1) && (rec.StatusRun == false))
			{
				rec.SyncMode = true;   //同期モード
				rec.ExMode = true;     //拡張モード

                // For unit 1 the frame text is "@01MS"; the worker adds the framing when it sends.
                StringBuilder sb = new StringBuilder("@");
                sb.Append(RsParam.MachineNo.ToString("00"));
				sb.Append("MS");

				rec.SendCmdEx(sb.ToString(), 0);	/* 拡張モードはASCIIで送る */
				rec.eventSync.WaitOne();	/* 受信待ち */

				// The worker leaves "" after a timeout, so an empty reply means no answer.
				if (rec.ExModeData.Equals(""))
				{
                    throw new RecDataException("受信データに異常があります");
				}

				if (rec.ExModeData.Length > 7)
				{
					// The end code is read from characters 5 and 6 of the reply; "00" is success.
					string edata = rec.ExModeData.Substring(5, 2);
					if (edata.Equals("00"))
					{
						stData = rec.ExModeData.Substring(7, 4);
						int size = rec.ExModeData.Length;
						// The message runs from position 11 and leaves out the last three
						// characters. For example, a 30-character reply gives Substring(11, 16).
						stMsg = rec.ExModeData.Substring(11,size-14);
					}
					else
					{
                        // Out parameters must be set on every path that returns, so they are
                        // emptied when the end code is not "00".
                        stData = "";
                        stMsg = "";
					}

					return (edata);
				}
                throw new RecDataException("受信データに異常があります");
			}
			throw new StatusException("データを送信できる状態ではありません");
		}

		/// <summary>
		/// 動作モードを設定します。<br/>
		///･送信データ、モード<br/>
		///　０１ＨRUNモード <br/>
		///　０２ＨMONモード <br/>
		///　０３ＨPROGモード　(使用不可)<br/>
		///　０９ＨCPU動作停止モード　(使用不可)<br/>
		///　１０ＨSELF-MONモード<br/>
		///　１１ＨMAN-RUNモード(使用不可)<br/>
		///　１２ＨMON-2モード<br/>
		///　１３ＨPROG-2モード(使用不可)<br/>
		///　入力＝stData<br/>
		/// </summary>
        /// <param name="stData">送信データ</param>
		/// <returns>戻り値(エラーコード)</returns>
		public string WriteSC(string stData)
		{
            // Port が Open していない場合、
            // レジストリによるシェアウェア動作でない場合
            if (portOpened == false)
            {
                throw new NotOpenException("ポートが開かれていません");
            }

            if ((rec.Status == 1) && (rec.StatusRun == false))
			{
				rec.SyncMode = true;   //同期モード
				rec.ExMode = true;     //拡張モード
				StringBuilder sb = new StringBuilder("@");
				sb.Append(RsParam.MachineNo.ToString("00"));
				sb.Append("SC");
				// stData is appended as given, so the caller supplies the mode digits in the form
				// the PLC expects.
				sb.Append(stData);

				rec.SendCmdEx(sb.ToString(), 0);	//拡張モードはASCIIで送る
				rec.eventSync.WaitOne();	//受信待ち

				// Only the end code is returned; an empty reply after a timeout has length 0 and
				// falls to the exception.
				if (rec.ExModeData.Length > 7)
				{
					return rec.ExModeData.Substring(5, 2);
				}
                else
                {
                    throw new RecDataException("受信データに異常があります");
                }
            }
            else
            {
                throw new StatusException("データを送信できる状態ではありません");
			}
		}

		/// <summary>
		/// コントローラのメモリのモニタレジスタを読みます（詳細はPLCマニュアル参照）<br/>
		///･_onOff<br/>
		///　モニタレジスタのデータ(0-3)<br/>
		///･_stData1<br/>
		///　モニタレジスタ 1<モニタレジスタ0の場合><br/>
		///　コード00の場合有効<br/>
		///･_stData2<br/>
		///　モニタレジスタ 2<モニタレジスタ0の場合><br/>
		///　コード00の場合有効<br/>
		///･エラーコード<br/>
		///　COH:反転RUN中です<br/>
		///　C1H:RST/TC読みこみ中です<br/>
		///　C2H:周辺CPU使用中です<br/>
		///　出力１＝stData１<br/>
		///　出力２＝stData２<br/>
		///　戻り値＝エラーコード<br/>
		/// </summary>
        /// <param name="onOff">モニタレジスタのデータ(0-3)</param>
        /// <param name="stData1">モニタレジスタ 1<モニタレジスタ0の場合></param>
        /// <param name="stData2">モニタレジスタ 2<モニタレジスタ0の場合></param>
        /// <returns>戻り値(エラーコード)</returns>
		public string ReadMF(int onOff,out string stData1,out string stData2)
		{
            // Port が Open していない場合、
            // レジストリによるシェアウェア動作でない場合
            if (portOpened == false)
			{
				throw new NotOpenException("ポートが開かれていません");
			}

            if ((rec.Status == 1) && (rec.StatusRun == false))
			{
				rec.SyncMode = true;   //同期モード
				rec.ExMode = true;     //拡張モード

				StringBuilder sb = new StringBuilder("@");
				sb.Append(RsParam.MachineNo.ToString("00"));
				sb.Append("MF");
				// onOff goes in as two decimal digits, so 2 becomes "02".
				sb.Append(onOff.ToString("00"));

				rec.SendCmdEx(sb.ToString(), 0);	//拡張モードはASCIIで送る
				rec.eventSync.WaitOne();	//受信待ち

				if (rec.ExModeData.Equals(""))
				{
                    throw new RecDataException("受信データに異常があります");
				}

				if (rec.ExModeData.Length > 7)
				{
					string edata = rec.ExModeData.Substring(5, 2);
					if (edata.Equals("00"))
					{
						// On success, two four-character fields follow the end code, at positions
						// 7 to 10 and 11 to 14.
						stData1 = rec.ExModeData.Substring(7, 4);
						stData2 = rec.ExModeData.Substring(11, 4);
					}
					else
					{
                        stData1 = "";
						stData2 = "";
					}

					return (edata);
				}
                throw new RecDataException("受信データに異常があります");
			}
			throw new StatusException("データを送信できる状態ではありません");
		}

		/// <summary>
		/// コントローラの型を見ます（詳細はPLCマニュアル参照）<br/>
		///･戻り値（omPlcCode)<br/>
		///　コード＝戻り値ｘ２のCPU機種コード<br/>
		///　２８コード＝Ｃ２８Ｐ C２８Ｐ－ＣＬＫ<br/>
		///　５０コード＝Ｃ５０Ｈ C５０Ｈ－ＣＬＫ<br/>
		///　６０コード＝Ｃ６０Ｐ Ｃ６０－ＣＬＫ　</br>
		///　６０ＨＣコード＝Ｃ６０Ｐ（ﾊｲ ｺﾏﾝﾄﾞｺｰﾄﾞ）　</br>
		///　エラーコードのときはコントロールにエラーメッセージ</br>
		///　出力＝OmPlcCode</br>
        /// </summary>
        /// <param name="plcCode">CPU機種コード</param>
		/// <returns>戻り値(エラーコード)</returns>
		public string ReadMM(out string plcCode)
		{
            // Port が Open していない場合、
            // レジストリによるシェアウェア動作でない場合
            if (portOpened == false)
			{
				throw new NotOpenException("ポートが開かれていません");
			}

            if ((rec.Status == 1) && (rec.StatusRun == false))
			{
				rec.SyncMode = true;   //同期モード
				rec.ExMode = true;     //拡張モード

				StringBuilder sb = new StringBuilder("@");
				sb.Append(RsParam.MachineNo.ToString("00"));
				sb.Append("MM");

				rec.SendCmdEx(sb.ToString(), 0);	//拡張モードはASCIIで送る
				rec.eventSync.WaitOne();	//受信待ち

				if (rec.ExModeData.Equals(""))
				{
                    throw new RecDataException("受信データに異常があります");
				}

				if (rec.ExModeData.Length > 7)
				{
					string edata = rec.ExModeData.Substring(5, 2);
					if (edata.Equals("00"))
					{
						// On success, the two characters after the end code are the model code.
						plcCode = rec.ExModeData.Substring(7, 2);
					}
					else
					{
                        plcCode = "";
					}

					return (edata);
				}
				throw new RecDataException("受信データに異常があります");
			}
			throw new StatusException("データを送信できる状態ではありません");
		}

		/// <summary>
		/// デフォルトのコマンドコードではきれいに送られない物に対して、<br/>
		/// 自由にコマンド＆データを送ることができます。フレームは自動的に付け加えられ、<br/>
		/// フレームの計算がされ、計算さえ合えばきれいに通信ができるはずです。<br/>
		/// プログラムの書き込みの時に有効（詳細はPLCマニュアル参照）<br/>
		///･戻り値（omPlcCode)<br/>
		///　書き込むのは、コマンドコード２バイト<br/>
		///　書込データ＋ブロックチェックキャラクタで２５６バイトまで<br/>
		///　データは２文字一組で繋いで送る<br/>
		///　返送は、ブロックチェックキャラクタから<br/>
		///　コマンドコードの直前まで返ってくる。<br/>
		///　入力＝SendData<br/>
		///　出力＝OmPlcCode<br/>
        /// </summary>
        /// <param name="sendData">送信データ</param>
		/// <returns>戻り値(エラーコード)</returns>
		public string PlcTS(string sendData)
		{

            // Port が Open していない場合、
            // レジストリによるシェアウェア動作でない場合
            if (portOpened == false)
			{
				throw new NotOpenException("ポートが開かれていません");
			}

            if ((rec.Status == 1) && (rec.StatusRun == false))
			{
				rec.SyncMode = true;   //同期モード
				rec.ExMode = true;     //拡張モード

				StringBuilder sb = new StringBuilder("@");
				sb.Append(RsParam.MachineNo.ToString("00"));
				sb.Append("TS");
				// sendData is appended as given, with no checks.
				sb.Append(sendData);
				
				rec.SendCmdEx(sb.ToString(), 0);	//拡張モードはASCIIで送る
				rec.eventSync.WaitOne();	//受信待ち

				if (rec.ExModeData.Equals(""))
				{
                    throw new RecDataException("受信データに異常があります");
				}

				if (rec.ExModeData.Length > 7)
				{
					int size = rec.ExModeData.Length;
					// Returns the text from position 5 (the end code) up to the last three
					// characters. For example, a 20-character reply gives its 12 characters from 5
					// to 16.
					string edata = rec.ExModeData.Substring(5, (size-8));

					return (edata);
				}
				throw new RecDataException("受信データに異常があります");
			}
			throw new StatusException("データを送信できる状態ではありません");
		}
	}
}
