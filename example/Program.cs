/*
 * Configures an Omron link on COM1 at 9600 bps, 7 data bits, even parity, two stop bits and unit
 * 0, then writes three DM words from DM100, reads them back and reads the PLC's mode status. It
 * waits for Ready before each command, because a command must not start while the previous one is
 * still in progress.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Bribetro.Rs232.Omron;

// Writes three DM words to the PLC on COM1, reads them back and reads the PLC's mode.
class Program
{
	static int Main()
	{
		using (Container components = new Container())
		{
			Omron omron = new Omron(components);
			omron.Port = 1;
			omron.Bps = BpsValue.bps9600;
			omron.Bit = BitValue.bit7;
			omron.Parity = ParityValue.even;
			omron.StopBit = StopBitValue.two;
			omron.MachineNo = 0;
			// OpenS returns false when the port can't be opened; the program then exits with code
			// 1 and sends nothing.
			if (!omron.OpenS())
			{
				Console.WriteLine("COM1 did not open");
				return 1;
			}
			WaitReady(omron);
			omron.WriteDs(100, new long[] { 0x1234, 0xABCD, 42 });
			WaitReady(omron);
			long[] words = omron.ReadDs(100, 3);
			Console.WriteLine("DM100-102: {0:X4} {1:X4} {2:X4}", words[0], words[1], words[2]);
			WaitReady(omron);
			string mode, message;
			string endCode = omron.ReadMS(out mode, out message);
			Console.WriteLine("MS end code {0}, mode {1}, message \"{2}\"", endCode, mode, message);
			omron.Close();
		}
		return 0;
	}

	/// <summary>
	/// Polls every 10 ms with no time limit, so a link that never becomes ready blocks Main here.
	/// </summary>
	static void WaitReady(Omron omron)
	{
		while (!omron.Ready)
			Thread.Sleep(10);
	}
}
