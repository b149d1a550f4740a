using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

/// <summary>Each job of the helper, through the built exe and the stand-in in stubs/.</summary>
public class HelperTests
{
    // Under Mono every end of the helper exits with 2 (see the README), so a clean end is judged
    // by what it printed and that it ended.

    /// <summary>A started helper that has acknowledged its first SET, of revision 1.</summary>
    static Helper Configured(string line)
    {
        Helper helper = new Helper();
        Assert.Equal("READY", helper.Next());
        helper.Send(line);
        Assert.Equal("ACK 1", helper.Next());
        return helper;
    }

    [Fact]
    public void StartsWithReadyAndRefusesBadArguments()
    {
        using (Helper helper = new Helper())
        {
            Assert.Equal("READY", helper.Next());
        }
        Process gone = Process.Start("true");
        gone.WaitForExit();
        foreach (string arguments in new[] { "--parent abc", "--parent " + gone.Id })
        {
            using (Helper helper = new Helper(arguments))
            {
                Assert.Empty(helper.Ended());
                Assert.Equal(2, helper.ExitCode);
            }
        }
    }

    [Fact]
    public void AcknowledgesEachSet()
    {
        using (Helper helper = Configured("SET 1 0 50 5 31 5"))
        {
            // Paused, with the largest scan code and mask.
            helper.Send("SET 7 1 0 0 57727 15");
            Assert.Equal("ACK 7", helper.Next());
        }
    }

    [Fact]
    public void ReportsExactShortcutsOnceAndNothingWhilePaused()
    {
        using (Helper helper = Configured("SET 1 0 50 5 31 5"))
        {
            // Right Ctrl+Shift+M held so that it repeats, M again with Alt too, then Ctrl+Shift+S.
            helper.Press("down e01d", "down 2a", "down 32", "down 32");
            Assert.Equal("ACTION 1 mute", helper.Next());
            helper.Press("up 32", "down 38", "down 32", "up 32", "up 38", "down 1f", "up 1f");
            Assert.Equal("ACTION 1 screenShare", helper.Next());
            helper.Send("SET 2 1 50 5 31 5");
            Assert.Equal("ACK 2", helper.Next());
            helper.Press("down 1f", "up 1f");
            // Time for the paused press to arrive before the next SET resumes.
            Thread.Sleep(500);
            helper.Send("SET 3 0 50 5 31 5");
            Assert.Equal("ACK 3", helper.Next());
            helper.Press("down 1f");
            Assert.Equal("ACTION 3 screenShare", helper.Next());
        }
    }

    [Fact]
    public void CountsKeysHeldAcrossKeyboardChangeAndLock()
    {
        using (Helper helper = Configured("SET 1 0 50 5 31 4"))
        {
            // Ctrl is held through the lock. Shift+S pressed while locked fires nothing, but Shift
            // counts with Ctrl after unlock, and after a keyboard change.
            helper.Press("down 1d", "lock", "down 2a", "down 1f", "up 1f", "unlock", "down 32");
            Assert.Equal("ACTION 1 mute", helper.Next());
            helper.Press("up 32", "device", "down 32");
            Assert.Equal("ACTION 1 mute", helper.Next());
        }
    }

    [Fact]
    public void StopsOnStopAndOnEndOfInput()
    {
        using (Helper helper = new Helper())
        {
            Assert.Equal("READY", helper.Next());
            helper.Send("STOP\nSET 1 0 50 5 31 5");
            Assert.Empty(helper.Ended());
        }
        using (Helper helper = new Helper())
        {
            Assert.Equal("READY", helper.Next());
            helper.CloseInput();
            Assert.Empty(helper.Ended());
        }
    }

    [Fact]
    public void QuitsOnceItsParentExits()
    {
        using (Process parent = Process.Start("sleep", "3"))
        using (Helper helper = new Helper("--parent " + parent.Id))
        {
            Assert.Equal("READY", helper.Next());
            Assert.Empty(helper.Ended());
        }
    }

    [Fact]
    public void EndsWithoutAckOnARejectedLine()
    {
        // A revision that doesn't rise, a mask out of range, a missing value, a tab, 129 characters.
        string[] lines =
        {
            "SET 1 0 50 5 31 5",
            "SET 2 0 50 16 31 5",
            "SET 2 0 50 5 31",
            "SET 2 0 50 5 31 5\t",
            "SET 2 0 50 5 31 " + new string('0', 112) + "5"
        };
        Helper[] helpers = lines.Select(line => Configured("SET 1 0 50 5 31 5")).ToArray();
        try
        {
            for (int index = 0; index < lines.Length; index++)
            {
                helpers[index].Send(lines[index]);
                Assert.Empty(helpers[index].Ended());
            }
        }
        finally
        {
            foreach (Helper helper in helpers)
            {
                helper.Dispose();
            }
        }
    }
}
