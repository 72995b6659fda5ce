/*
 * Drives the Omron component against the PLC process that Plc starts on COM9. The tests cover the
 * registry trial check in OpenS, line settings, synchronous reads and writes for each memory area,
 * and asynchronous commands with their Com, ComEx and Error events. They also cover replies and
 * writes spread over several frames, raw SendEx, the PLC status commands and argument checks.
 * Between commands each test waits for Ready, because a command issued while the component is busy
 * throws StatusException.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Bribetro.Rs232.Omron;
using Microsoft.Win32;
using Xunit;

public class OmronTests
{
	[Fact]
	public void OpenSWithinTheTrialMakesReadyAndCloseEndsIt()
	{
		using (Plc plc = new Plc())
		using (Omron omron = new Omron())
		{
			Wait.Open(omron);
			omron.WriteDs(0, new long[] { 0x1234 });
			// After Close, Ready is false; opening the same object again starts a new session, and
			// the PLC process still holds the word written in the first session.
			omron.Close();
			Assert.False(omron.Ready);
			// A second session on the same line.
			Wait.Open(omron);
			Assert.Equal(new long[] { 0x1234 }, omron.ReadDs(0, 1));
		}
	}

	[Fact]
	public void OpenSIsRefusedPastTheTrialEndAlsoWithAWrongPassword()
	{
		// Writes a tick count one day in the past as TimeLimit. The finally block restores the
		// earlier value, or deletes the value if there was none, so later tests can still open.
		RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Bribetro\Omron\subkey");
		object before = key.GetValue("TimeLimit");
		try
		{
			key.SetValue("TimeLimit", DateTime.Now.AddDays(-1).Ticks.ToString());
			using (Plc plc = new Plc())
			using (Omron omron = new Omron())
			{
				omron.Port = Plc.Port;
				Assert.False(omron.OpenS());
				// Setting a wrong Password doesn't lift the refusal, and Ready stays false.
				omron.Password = "not the key";
				Assert.False(omron.OpenS());
				Assert.False(omron.Ready);
			}
		}
		finally
		{
			if (before == null)
				key.DeleteValue("TimeLimit");
			else
				key.SetValue("TimeLimit", before);
			key.Close();
		}
	}

	[Fact]
	public void LineSettingsReachThePortAndOutOfRangeValuesAreIgnored()
	{
		using (Plc plc = new Plc("--unit 7 --bps 19200 --stop 1"))
		using (Omron omron = new Omron())
		{
			omron.Port = Plc.Port;
			// Port 0 is out of range and is ignored, so the port stays COM9.
			omron.Port = 0;
			omron.Bps = BpsValue.bps19200;
			omron.Bit = BitValue.bit7;
			omron.Parity = ParityValue.even;
			omron.StopBit = StopBitValue.one;
			omron.MachineNo = 7;
			// MachineNo 100 is out of range and is ignored, so frames keep unit 7, which is the
			// unit the PLC process was started with.
			omron.MachineNo = 100;
			Assert.True(omron.OpenS());
			Wait.Ready(omron);
			Assert.Equal(new long[] { 0 }, omron.ReadDs(0, 1));
			// The PLC process logs the line settings it sees, which shows that the bps and
			// stop-bit settings reached the port.
			Assert.Contains("line: 19200 bps, 1 stop bits", plc.Log);
		}
	}

	[Fact]
	public void SyncReadsGiveHexWordsDecimalCountersAndDigits()
	{
		using (Plc plc = new Plc())
		using (Omron omron = Wait.Open(new Omron()))
		{
			// DM and EM values are handled as hex words, counters as decimal values and the Gs
			// area as single digits; the range checks at the end of this class show the upper
			// limits.
			omron.WriteDs(10, new long[] { 0xBEEF, 1 });
			Wait.Ready(omron);
			Assert.Equal(new long[] { 0xBEEF, 1 }, omron.ReadDs(10, 2));
			Wait.Ready(omron);
			omron.WriteEs(2, 0, new long[] { 0xA });
			Wait.Ready(omron);
			Assert.Equal(new long[] { 0xA }, omron.ReadEs(2, 0, 1));
			Wait.Ready(omron);
			// Reading address 0 with first argument 3 gives 0, while first argument 2 gave 0xA, so
			// the first argument selects separate storage.
			Assert.Equal(new long[] { 0 }, omron.ReadEs(3, 0, 1));
			Wait.Ready(omron);
			omron.WriteCs(5, new long[] { 1234, 9999 });
			Wait.Ready(omron);
			Assert.Equal(new long[] { 1234, 9999 }, omron.ReadCs(5, 2));
			Wait.Ready(omron);
			omron.WriteGs(0, new long[] { 3, 7, 9 });
			Wait.Ready(omron);
			Assert.Equal(new long[] { 3, 7, 9 }, omron.ReadGs(0, 3));
		}
	}

	[Fact]
	public void SyncWritesTakeACountAndANonNormalEndCodeThrows()
	{
		using (Plc plc = new Plc())
		using (Omron omron = Wait.Open(new Omron()))
		{
			// The last argument limits the write to the first two values, so DM2 still reads 0.
			omron.WriteDs(0, new long[] { 1, 2, 3 }, 2);
			Wait.Ready(omron);
			Assert.Equal(new long[] { 1, 2, 0 }, omron.ReadDs(0, 3));
			Wait.Ready(omron);
			// At address 999 the PLC replies with a non-normal end code, and each synchronous call
			// turns that into RecDataException, with or without a count.
			Assert.Throws<RecDataException>(() => omron.WriteDs(999, new long[] { 1, 2 }));
			Wait.Ready(omron);
			Assert.Throws<RecDataException>(() => omron.WriteDs(999, new long[] { 1, 2 }, 2));
			Wait.Ready(omron);
			Assert.Throws<RecDataException>(() => omron.ReadDs(999, 2));
		}
	}

	[Fact]
	public void AsyncReadRaisesComWithTheCommandAndTheWords()
	{
		using (Plc plc = new Plc())
		using (Container components = new Container())
		{
			Omron omron = Wait.Open(new Omron(components));
			// This synchronous write finishes before Com is attached, so only the reply to ReadD
			// can set got.
			omron.WriteDs(3, new long[] { 0x55 });
			RecEventArgs got = null;
			omron.Com += (s, e) => got = e;
			Wait.Ready(omron);
			omron.ReadD(3, 1);
			Wait.Until(() => got != null);
			// SendCmd holds the two-letter command code of the request that the reply answers.
			Assert.Equal("RD", got.SendCmd);
			Assert.Equal(new long[] { 0x55 }, got.RecValue);
		}
	}

	[Fact]
	public void AsyncLongWriteGoesInSeveralFramesAndRaisesCom()
	{
		// Forty words are more than one frame carries, so WriteD sends them in several frames. The
		// PLC log of a frame that is only a CR shows that exchange, and Com reports { 0 } for a
		// write.
		long[] words = Enumerable.Range(1, 40).Select(i => (long)i).ToArray();
		using (Plc plc = new Plc())
		using (Omron omron = Wait.Open(new Omron()))
		{
			RecEventArgs got = null;
			omron.Com += (s, e) => got = e;
			omron.WriteD(0, words);
			Wait.Until(() => got != null);
			Assert.Equal("WD", got.SendCmd);
			Assert.Equal(new long[] { 0 }, got.RecValue);
			Assert.Contains("-> '\\r'", plc.Log);
			Wait.Ready(omron);
			Assert.Equal(new long[] { 39, 40 }, omron.ReadDs(38, 2));
		}
	}

	[Fact]
	public void RepliesInSeveralFramesAreGatheredSyncAndAsync()
	{
		// Sixty words come back over more than one reply frame; ReadDs and the ReadD-plus-Com path
		// must both join them into one array in order.
		long[] words = Enumerable.Range(100, 60).Select(i => (long)i).ToArray();
		using (Plc plc = new Plc())
		using (Omron omron = Wait.Open(new Omron()))
		{
			omron.WriteDs(0, words);
			Wait.Ready(omron);
			Assert.Equal(words, omron.ReadDs(0, 60));
			RecEventArgs got = null;
			omron.Com += (s, e) => got = e;
			Wait.Ready(omron);
			omron.ReadD(0, 60);
			Wait.Until(() => got != null);
			Assert.Equal(words, got.RecValue);
		}
	}

	[Fact]
	public void ErrorIsCode2OnABadReplyAndCode1WhenNoReplyComesWhileBusyRefuses()
	{
		using (Plc plc = new Plc())
		using (Omron omron = Wait.Open(new Omron()))
		{
			ComErrEventArgs error = null;
			omron.Error += (s, e) => error = e;
			// The reply at address 999 is rejected, so Error is raised with code 2.
			omron.ReadD(999, 2);
			Wait.Until(() => error != null);
			Assert.Equal(2, error.Code);
			Wait.Ready(omron);
			error = null;
			// The PLC doesn't answer unit 1, so no reply comes back. While the component waits,
			// Ready is false and a second ReadD throws StatusException; after the timeout, Error
			// reports code 1 with the message asserted below.
			omron.MachineNo = 1;
			omron.ReadD(0, 1);
			Wait.Until(() => !omron.Ready);
			Assert.Throws<StatusException>(() => omron.ReadD(0, 1));
			Wait.Until(() => error != null);
			Assert.Equal(1, error.Code);
			Assert.Equal("受信タイムアウト", error.Message);
		}
	}

	[Fact]
	public void SyncCallsThrowWhenNoReplyComesOnAMismatchedLine()
	{
		using (Plc plc = new Plc("--bps 9600"))
		using (Omron omron = new Omron())
		{
			// The PLC runs at 9600 bps and the component at 4800, so no valid reply arrives.
			// Synchronous calls then throw RecDataException instead of waiting forever, and the
			// PLC logs "does not match".
			omron.Bps = BpsValue.bps4800;
			Wait.Open(omron);
			Assert.Throws<RecDataException>(() => omron.ReadDs(0, 1));
			Wait.Ready(omron);
			string mode, message;
			Assert.Throws<RecDataException>(() => omron.ReadMS(out mode, out message));
			Assert.Contains("does not match", plc.Log);
		}
	}

	[Fact]
	public void SendExRaisesComExWithTheRawReplyAndSendExsynReturnsIt()
	{
		using (Plc plc = new Plc())
		using (Omron omron = Wait.Open(new Omron()))
		{
			RecExEventArgs got = null;
			omron.ComEx += (s, e) => got = e;
			// SendEx is given the frame without its FCS; the raw reply in ComEx keeps its FCS and
			// * and has no CR.
			omron.SendEx("@00TSHI", 0);
			Wait.Until(() => got != null);
			Assert.Equal("@00TSHI46*", got.RecValue);
			Wait.Ready(omron);
			Assert.Equal("@00MM003043*", omron.SendExsyn("@00MM", 0));
			// Second arguments of 3 and -1 are refused with ParamException, for both SendEx and
			// SendExsyn.
			Assert.Throws<ParamException>(() => omron.SendEx("@00MM", 3));
			Assert.Throws<ParamException>(() => omron.SendExsyn("@00MM", -1));
		}
	}

	[Fact]
	public void PlcCommandsSetAndReadTheModeAndReadTheModelMonitorAndEcho()
	{
		using (Plc plc = new Plc())
		using (Omron omron = Wait.Open(new Omron()))
		{
			// Each PLC command returns the two-character end code and passes its data through out
			// parameters.
			Assert.Equal("00", omron.WriteSC("01"));
			Wait.Ready(omron);
			string mode, message, first, second, model;
			Assert.Equal("00", omron.ReadMS(out mode, out message));
			Assert.Equal("0001", mode);
			Assert.Equal("STAND-IN PLC    ", message);
			Wait.Ready(omron);
			Assert.Equal("00", omron.ReadMF(0, out first, out second));
			Assert.Equal("0000 0000", first + " " + second);
			Wait.Ready(omron);
			Assert.Equal("00", omron.ReadMM(out model));
			Assert.Equal("30", model);
			Wait.Ready(omron);
			Assert.Equal("ECHO", omron.PlcTS("ECHO"));
			Wait.Ready(omron);
			// Abort puts an XZ frame for unit 0 on the line and leaves the component ready.
			omron.Abort();
			Wait.Until(() => plc.Log.Contains("'@00XZ42*'"));
			Assert.True(omron.Ready);
		}
	}

	[Fact]
	public void CommandsAreRefusedBeforeOpenAndForBadChannelsOrValues()
	{
		using (Plc plc = new Plc())
		using (Omron omron = new Omron())
		{
			// Before OpenS, commands throw NotOpenException. A negative channel passed to ReadD
			// throws ParamException even then, so the argument check runs before the open check.
			Assert.Throws<NotOpenException>(() => omron.ReadDs(0, 1));
			Assert.Throws<NotOpenException>(() => omron.PlcTS("X"));
			Assert.Throws<ParamException>(() => omron.ReadD(-1, 1));
			Wait.Open(omron);
			// Limits once open: DM words up to 0xFFFF, counters up to 9999, Gs values up to 9, and
			// no negative count. Refused calls leave Ready true.
			Assert.Throws<ParamException>(() => omron.WriteDs(-1, new long[] { 1 }));
			Assert.Throws<ParamException>(() => omron.WriteD(0, new long[] { 65536 }));
			Assert.Throws<ParamException>(() => omron.WriteC(0, new long[] { 10000 }));
			Assert.Throws<ParamException>(() => omron.WriteGs(0, new long[] { 10 }));
			Assert.Throws<ParamException>(() => omron.WriteDs(0, new long[] { 1 }, -1));
			Assert.True(omron.Ready);
		}
	}

	[Fact]
	public void VerIsVerAndTheAssemblyVersion()
	{
		using (Omron omron = new Omron())
		{
			Assert.Equal("Ver" + typeof(Omron).Assembly.GetName().Version, omron.Ver);
		}
	}
}
