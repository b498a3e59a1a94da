using WeldeNor.Core;
using Xunit;

namespace WeldeNor.Tests.Extraction;

/// <summary>A second start hands its PDF to the running, idle window through the named pipe.</summary>
public class IdleHandoffTests
{
    private static readonly TimeSpan Connect = TimeSpan.FromSeconds(5);

    [Fact]
    public async Task Second_start_hands_the_pdf_to_the_idle_window()
    {
        string pipe = "WeldeNor.Test." + Guid.NewGuid().ToString("N");
        var received = new List<string?>();
        IdleHandoffListener? listener = null;
        // Like the window: it wakes up, stops listening from inside the callback, and accepts.
        listener = IdleHandoffListener.TryStart(path =>
        {
            received.Add(path);
            listener!.Dispose();
            return Task.FromResult(true);
        }, pipe);
        Assert.NotNull(listener);
        Assert.Null(IdleHandoffListener.TryStart(_ => Task.FromResult(true), pipe));

        Assert.True(await IdleHandoff.TryHandOffAsync("/tmp/kuitti 1.pdf", pipe, Connect));
        Assert.Equal(["/tmp/kuitti 1.pdf"], received);
        // The window is no longer idle: the next start opens its own.
        Assert.False(await IdleHandoff.TryHandOffAsync("/tmp/kuitti 2.pdf", pipe, TimeSpan.FromMilliseconds(300)));
    }

    [Fact]
    public async Task Busy_window_declines_and_keeps_listening()
    {
        string pipe = "WeldeNor.Test." + Guid.NewGuid().ToString("N");
        int requests = 0;
        using var listener = IdleHandoffListener.TryStart(path =>
        {
            requests++;
            return Task.FromResult(path == null);
        }, pipe);

        Assert.False(await IdleHandoff.TryHandOffAsync("/tmp/kuitti.pdf", pipe, Connect));
        Assert.True(await IdleHandoff.TryHandOffAsync(null, pipe, Connect));
        Assert.False(await IdleHandoff.TryHandOffAsync("rivi\nkatkeaa.pdf", pipe, Connect));
        Assert.Equal(2, requests);
    }
}
