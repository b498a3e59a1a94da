/*
 * Round-trips UpdateStatus through a temporary JSON file with Write and TryRead. The tests also
 * check which states count as finished and test IsNowRunStartedAfter, which ties a status to a
 * "now" run started after a trigger time. Each test uses its own GUID-named temp file and deletes
 * it in finally. TryRead gives null for a missing or truncated file.
 */
using WeldeNor.Core.Updates;

namespace WeldeNor.Tests.Updates;

public class UpdateStatusTests
{
    [Fact]
    public void StatusWrittenIsReadBackAndTellsItsRun()
    {
        // A fresh GUID per test keeps parallel runs from sharing a file.
        var path = Path.Combine(Path.GetTempPath(), $"weldenor-status-{Guid.NewGuid():N}.json");
        var triggered = DateTimeOffset.UtcNow;
        // Started is two seconds after the trigger time. So it counts as after the trigger, but
        // not after the trigger plus one minute.
        var written = new UpdateStatus
        {
            State = UpdateState.Replacing,
            Trigger = "now",
            Started = triggered.AddSeconds(2),
            Updated = triggered.AddSeconds(5),
            Version = "1.4.0",
            Percent = 80,
            Message = "Korvataan tiedostoja…",
        };
        try
        {
            written.Write(path);
            var read = UpdateStatus.TryRead(path);

            Assert.NotNull(read);
            Assert.Equal(UpdateState.Replacing, read.State);
            Assert.Equal("1.4.0", read.Version);
            Assert.Equal(80, read.Percent);
            // Comparing UTC ticks checks the instant survived, whatever offset the file stores.
            Assert.Equal(written.Started.UtcTicks, read.Started.UtcTicks);
            Assert.False(read.IsFinished);
            Assert.True(read.IsNowRunStartedAfter(triggered));
            Assert.False(read.IsNowRunStartedAfter(triggered.AddMinutes(1)));
            // A copy that changes only Trigger to "background" does not match, even with the same
            // start time.
            Assert.False((read with { Trigger = "background" }).IsNowRunStartedAfter(triggered));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void EndStateIsFinishedAndSurvivesTheFile()
    {
        var path = Path.Combine(Path.GetTempPath(), $"weldenor-status-{Guid.NewGuid():N}.json");
        try
        {
            // Reinstalled is an end state, so IsFinished holds even with no Version or Percent
            // set.
            new UpdateStatus { State = UpdateState.Reinstalled, Trigger = "now", Started = DateTimeOffset.UtcNow, Message = "m" }.Write(path);
            var read = UpdateStatus.TryRead(path)!;
            Assert.Equal(UpdateState.Reinstalled, read.State);
            Assert.True(read.IsFinished);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void MissingOrBrokenStatusFileReadsAsNull()
    {
        var path = Path.Combine(Path.GetTempPath(), $"weldenor-status-{Guid.NewGuid():N}.json");
        // Before the file exists, TryRead gives null.
        Assert.Null(UpdateStatus.TryRead(path));
        // This JSON stops before its closing brace, and it must also read as null.
        File.WriteAllText(path, "{\"state\":\"checking\"");
        try
        {
            Assert.Null(UpdateStatus.TryRead(path));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
