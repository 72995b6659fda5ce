using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Bribetro.Rs232.Omron;
using Xunit;

// The tests share the registry's trial key and the stand-in's port: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// stubs/plc.py on COM9 in the working directory, with its stderr (every frame) kept in Log.
/// </summary>
sealed class Plc : IDisposable
{
	public const int Port = 9;
	private readonly Process process;
	private readonly StringBuilder log = new StringBuilder();

	public Plc(string options = "")
	{
		string dir = AppDomain.CurrentDomain.BaseDirectory;
		while (!File.Exists(Path.Combine(dir, "stubs/plc.py")))
			dir = Path.GetDirectoryName(dir);
		ProcessStartInfo start = new ProcessStartInfo("python3", Path.Combine(dir, "stubs/plc.py") + " " + Port + " " + options);
		start.UseShellExecute = false;
		start.RedirectStandardError = true;
		process = Process.Start(start);
		process.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
		process.BeginErrorReadLine();
		Wait.Until(() => Log.Contains("ready"));
	}

	public string Log
	{
		get { lock (log) return log.ToString(); }
	}

	public void Dispose()
	{
		if (!process.HasExited)
			Process.Start("kill", process.Id.ToString()).WaitForExit();
		process.WaitForExit();
	}
}

static class Wait
{
	public static void Until(Func<bool> done)
	{
		Stopwatch watch = Stopwatch.StartNew();
		while (!done())
		{
			Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
			Thread.Sleep(5);
		}
	}

	/// <summary>OpenS on the stand-in's port, then Ready.</summary>
	public static Omron Open(Omron omron)
	{
		omron.Port = Plc.Port;
		Assert.True(omron.OpenS());
		Ready(omron);
		return omron;
	}

	/// <summary>Waits for Ready, as a caller does before each command.</summary>
	public static void Ready(Omron omron)
	{
		Until(() => omron.Ready);
	}
}
