/*
 * Checks that OmronCmd queues frames, that GetCmd returns them in the order they were queued, and
 * that it returns an empty string when the queue is empty or after Cls.
 */
using Bribetro.Rs232.Omron;
using Xunit;

public class OmronCmdTests
{
	[Fact]
	public void BuildsHostLinkFramesWithFcsInQueueOrder()
	{
		OmronCmd cmd = new OmronCmd();
		// A last argument of 0 ends the frame with FCS, * and CR, 1 ends it with FCS and CR, and 2
		// leaves the text as given.
		cmd.SetCmd(0, "RD01000003", 0);
		cmd.SetCmd(5, "WD0000", 1);
		cmd.SetCmdEx("0001", 0);
		cmd.SetCmdEx("\r", 2);
		Assert.Equal("@00RD0100000354*\r", cmd.GetCmd());
		Assert.Equal("@05WD000056\r", cmd.GetCmd());
		Assert.Equal("000101*\r", cmd.GetCmd());
		Assert.Equal("\r", cmd.GetCmd());
		Assert.Equal("", cmd.GetCmd());
		cmd.SetCmd(0, "MS", 0);
		cmd.Cls();
		Assert.Equal("", cmd.GetCmd());
	}
}
