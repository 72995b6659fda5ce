/*
 * Tests RsLibForOmron, the port type that Rec exposes as ComPort, in two ways. Some tests use the
 * real COM9 line against the PLC process; others run offline through Feed, which calls OnRxStr as
 * the receive thread would, while Sink records each frame passed to OnCom. Between them they cover
 * polling reads, cutting frames at header and terminator, binary hex mode, the ECF codes and a
 * line that drops while the port is open.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Bribetro.Rs232.Omron;
using Bribetro.Rs232Lib;
using Xunit;

public class RsLibForOmronTests
{
	/// <summary>A Rec that keeps what RsLibForOmron hands it.</summary>
	class Sink : Rec
	{
		public readonly List<string> Got = new List<string>();

		public Sink() : base(new Omron())
		{
		}

		protected override void OnCom(string s)
		{
			Got.Add(s);
		}
	}

	/// <summary>Hands bytes to RsLibForOmron as the receive thread does.</summary>
	class Feed : RsLibForOmron
	{
		public Feed(Rec parent) : base(parent)
		{
		}

		public void Rx(string s)
		{
			// Code page 28591 maps each char from 0 to 255 to one byte, so control characters in
			// test strings arrive unchanged.
			byte[] bytes = Encoding.GetEncoding(28591).GetBytes(s);
			OnRxStr(bytes, bytes.Length);
		}
	}

	static RsLibForOmron Line(ComParmClass parm)
	{
		parm.Port = Plc.Port;
		RsLibForOmron rs = new Rec(new Omron()).ComPort;
		rs.SetParamData(parm);
		Assert.True(rs.Open());
		return rs;
	}

	static string ReadUntil(RsLibForOmron rs, string end)
	{
		string got = "";
		// A reply can arrive over several reads, so each Read result is appended until the text
		// ends with end.
		Wait.Until(() => (got += rs.Read()).EndsWith(end));
		return got;
	}

	[Fact]
	public void RawLineSendsStringsAndBytesAndPollingModeKeepsTheReply()
	{
		ComParmClass parm = new ComParmClass();
		parm.ReadMode = ReadModeValue.pollingmode;
		using (Plc plc = new Plc())
		{
			RsLibForOmron rs = Line(parm);
			Assert.True(rs.Send("@00MM40*\r"));
			// In polling mode the reply stays buffered until Read takes it, and Read leaves the
			// buffer empty.
			Wait.Until(() => rs.InBufferLen() == 12);
			Assert.Equal("@00MM003043*", rs.Read());
			Assert.Equal(0, rs.InBufferLen());
			Assert.True(rs.SendByte(Encoding.ASCII.GetBytes("@00MM40*")));
			Assert.True(rs.SendB(0x0D));
			Wait.Until(() => rs.InBufferLen() == 12);
			// ClsReadBuffer discards the unread reply, so Read returns an empty string.
			rs.ClsReadBuffer();
			Assert.Equal("", rs.Read());
			rs.Close();
		}
		// Read on the caller's thread while the receive thread appends: nothing is lost or doubled.
		Feed feed = new Feed(new Sink());
		feed.SetParamData(parm);
		// Feeds 100000 single bytes on another thread while this thread keeps calling Read. The
		// reads during the run plus one final Read after the thread ends must add up to exactly
		// 100000.
		Thread rx = new Thread(() => { for (int i = 0; i < 100000; i++) feed.Rx("x"); });
		rx.Start();
		int got = 0;
		while (rx.IsAlive)
			got += feed.Read().Length;
		Assert.Equal(100000, got + feed.Read().Length);
	}

	[Fact]
	public void FramesAreCutAtTheHeaderAndTheTerminators()
	{
		Sink sink = new Sink();
		Feed feed = new Feed(sink);
		ComParmClass parm = new ComParmClass();
		feed.SetParamData(parm);
		parm.Header = HeaderValue.stx;
		parm.Term = TerminatorValue.etx;
		// In event mode, bytes before the header are dropped, a frame may span several feeds, and
		// OnCom gets each frame without its header or terminator.
		feed.Rx("xx\u0002AB\u0003\u0002C");
		feed.Rx("D\u0003");
		parm.Header = HeaderValue.none;
		parm.Term = TerminatorValue.crlf;
		// A CR at the end of one feed and an LF at the start of the next aren't taken as a crlf
		// terminator, so GH and IJ arrive as one frame.
		feed.Rx("EF\r\nGH\r");
		feed.Rx("\nIJ\r\n");
		parm.Term = TerminatorValue.none;
		// With no terminator, each feed is passed on as one frame.
		feed.Rx("K\rL");
		Assert.Equal(new[] { "AB", "CD", "EF", "GH\r\nIJ", "K\rL" }, sink.Got);
		// In event mode frames go to OnCom, so Read finds nothing left.
		Assert.Equal("", feed.Read());
		// Polling mode keeps every whole frame; a header drops only the unfinished one.
		parm.ReadMode = ReadModeValue.pollingmode;
		parm.Header = HeaderValue.stx;
		parm.Term = TerminatorValue.etx;
		// The unfinished frame E is dropped when the next header arrives, so Read gives ABCDFG.
		feed.Rx("\u0002AB\u0003\u0002CD\u0003\u0002E");
		feed.Rx("\u0002FG\u0003");
		Assert.Equal("ABCDFG", feed.Read());
	}

	[Fact]
	public void BinaryModeSendsHexAsBytesAndGivesBytesAsHex()
	{
		ComParmClass parm = new ComParmClass();
		parm.ReadMode = ReadModeValue.pollingmode;
		parm.BinaryMode = BinaryModeValue.binarymode;
		using (Plc plc = new Plc())
		{
			RsLibForOmron rs = Line(parm);
			// In binary mode, Send takes hex text and Read returns the received bytes as uppercase
			// hex.
			rs.Send("4030304D4D34302A0D");
			Assert.Equal("4030304D4D3030333034332A", ReadUntil(rs, "2A"));
			rs.Close();
		}
	}

	[Fact]
	public void EcfSendsXoffAndXonOnTheLine()
	{
		ComParmClass parm = new ComParmClass();
		parm.ReadMode = ReadModeValue.pollingmode;
		using (Plc plc = new Plc())
		{
			RsLibForOmron rs = Line(parm);
			// The PLC log shows bytes 0x13 and 0x11 on the line just before the next frame, and
			// the reply still arrives.
			foreach (int mode in new[] { 1, 2, 3, 4, 5, 6, 8, 9 })
				rs.ECF(mode);
			rs.Send("@00MM40*\r");
			Assert.Equal("@00MM003043*", ReadUntil(rs, "*"));
			Assert.Contains("'\\x13\\x11@00MM40*'", plc.Log);
			rs.Close();
		}
	}

	[Fact]
	public void AHungUpLineIsThrownToTheNextSend()
	{
		RsLibForOmron rs;
		using (Plc plc = new Plc())
			rs = Line(new ComParmClass());
		try
		{
			Thread.Sleep(500);
			CommPortException e = Assert.Throws<CommPortException>(() => rs.Send("@00MM40*\r"));
			Assert.IsType<IOException>(e.InnerException);
		}
		finally
		{
			rs.Close();
		}
	}
}
