using WeldeNor.Core.Transfer;

namespace WeldeNor.Tests.Transfer;

public class PendingTransferStoreTests
{
    private sealed class At(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }

    [Fact]
    public void ExpiredTransfersDropOutAndCancelledOnesAreRemoved()
    {
        var path = Path.Combine(Path.GetTempPath(), $"weldenor-pending-{Guid.NewGuid():N}.json");
        var now = new DateTimeOffset(2026, 5, 24, 12, 0, 0, TimeSpan.Zero);
        try
        {
            var store = new PendingTransferStore(path, new At(now));
            store.Add(new PendingTransfer("a", "ta", now.AddDays(-8), now.AddDays(-1), TransferMode.OwnDevice, false));
            store.Add(new PendingTransfer("b", "tb", now.AddHours(-1), now.AddDays(7), TransferMode.Colleague, false));
            store.Add(new PendingTransfer("c", "tc", now.AddHours(-2), now.AddDays(7), TransferMode.OwnDevice, true));

            Assert.Equal(["c", "b"], store.Load().Select(t => t.Lookup));
            store.Remove("c");
            var left = Assert.Single(new PendingTransferStore(path, new At(now)).Load());
            Assert.Equal(TransferMode.Colleague, left.Mode);
            Assert.Empty(new PendingTransferStore(path, new At(now.AddDays(8))).Load());
        }
        finally
        {
            File.Delete(path);
        }
    }
}
