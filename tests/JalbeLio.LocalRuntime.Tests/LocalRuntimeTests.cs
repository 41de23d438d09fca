using System;
using System.Linq;
using System.Threading;
using JalbeLio.LocalRuntime;
using Xunit;

public class LocalRuntimeTests
{
    /// <summary>
    /// Bytes 3 to 6 are zero here; GameWith writes the displacement into them.
    /// </summary>
    static readonly byte[] GamePattern = { 0x48, 0x8B, 0x05, 0, 0, 0, 0, 0x48, 0x8B, 0x58, 0x08, 0x48, 0x85, 0xDB, 0x74, 0x10, 0x48, 0x8B, 0x03 };

    static LocalGameSession Session(LaidOutMemory memory) => new LocalGameSession(
        new SelectedProcess(4321, @"C:\Game\PathOfExile.exe", DateTimeOffset.UtcNow, LaidOutMemory.ModuleBase, (int)LaidOutMemory.ModuleSize), memory);

    /// <summary>
    /// The pattern at code, whose displacement points at the global 0x1000 bytes on; the global
    /// leads to the state root and the in-game state.
    /// </summary>
    static LaidOutMemory GameWith(long code)
    {
        var memory = new LaidOutMemory();
        memory.Set(code, GamePattern);
        // The global sits 7 bytes past the pattern start plus the displacement; for code at
        // ModuleBase + 0xFFF8 that is 0x140010FFF.
        long global = code + 7 + 0x1000;
        memory.Int32(code + 3, 0x1000);
        // One pointer per hop the scan follows: global + 0x8 to the state root, + 0x20 to the
        // in-game state, + 0xA0 to the UI root.
        memory.Pointer(global + 0x8, 0x20000000);
        memory.Pointer(0x20000000 + 0x20, 0x30000000);
        memory.Pointer(0x30000000 + 0xA0, 0x31000000);
        return memory;
    }

    /// <summary>
    /// An in-game state whose chain RecoveredWorldReader follows to the area and player cell.
    /// </summary>
    static void World(LaidOutMemory memory, int state, string area)
    {
        memory.Pointer(0x30000000 + 0x218, 0x40000000);
        memory.Pointer(0x40000000 + 0x978, 0x41000000);
        memory.Int32(0x41000000 + 0xC7F8, state);
        memory.Pointer(0x40000000 + 0xC0, 0x42000000);
        memory.Pointer(0x42000000, 0x43000000);
        memory.Text(0x43000000, area);
        memory.Pointer(0x42000000 + 0x8, 0x44000000);
        memory.Text(0x44000000, "藏身處");
        // A single zero byte; outside the module an unwritten byte would make the read fail.
        memory.Set(0x42000000 + 0x14, new byte[] { 0 });
        memory.Pointer(0x40000000 + 0x980, 0x45000000);
        memory.Pointer(0x45000000 + 0x10, 0x46000000);
        memory.Pointer(0x46000000, 0x47000000);
        memory.Int32(0x47000000 + 0x294, 120);
        memory.Int32(0x47000000 + 0x298, -45);
    }

    [Fact]
    public void LayoutScanFollowsAUniqueSignature()
    {
        // The 19-byte pattern spans offsets 0xFFF8 to 0x1000A, across 0x10000.
        var memory = GameWith(LaidOutMemory.ModuleBase + 0xFFF8);
        var snapshot = Session(memory).ScanRecoveredPoe1TaiwanLayout();
        Assert.Equal(1, snapshot.GameSignature.Matches);
        Assert.Equal(LaidOutMemory.ModuleBase + 0xFFF8 + 7 + 0x1000, snapshot.GameGlobalAddress);
        Assert.Equal(0x20000000, snapshot.StateRoot);
        Assert.Equal(0x30000000, snapshot.InGameState);
        Assert.Equal(0x31000000, snapshot.GameUiRoot);
        Assert.Null(snapshot.AccountName);
    }

    [Fact]
    public void ScanGivesNoAddressWhenThePatternIsAbsentOrRepeated()
    {
        var absent = Session(new LaidOutMemory()).ScanRecoveredPoe1TaiwanLayout();
        Assert.Equal(0, absent.GameSignature.Matches);
        Assert.Null(absent.GameGlobalAddress);
        Assert.Null(absent.InGameState);

        var twice = GameWith(LaidOutMemory.ModuleBase + 0x100);
        // The second copy keeps a zero displacement; two matches give no unique address, so
        // nothing after it is resolved.
        twice.Set(LaidOutMemory.ModuleBase + 0x20000, GamePattern);
        var repeated = Session(twice).ScanRecoveredPoe1TaiwanLayout();
        Assert.Equal(2, repeated.GameSignature.Matches);
        Assert.Null(repeated.GameSignature.UniqueAddress);
        Assert.Null(repeated.GameGlobalAddress);
        // An already cancelled token throws instead of returning a partial snapshot.
        Assert.Throws<OperationCanceledException>(() => Session(twice).ScanRecoveredPoe1TaiwanLayout(false, new CancellationToken(true)));
    }

    [Fact]
    public void WorldReadInAndOutOfGame()
    {
        var memory = GameWith(LaidOutMemory.ModuleBase + 0x100);
        World(memory, 3, "HideoutGrand");
        var world = Session(memory).ReadWorld(CancellationToken.None);
        Assert.True(world.IsInGame);
        Assert.Equal("HideoutGrand", world.AreaId);
        Assert.Equal("藏身處", world.AreaName);
        Assert.True(world.IsHideout);
        Assert.False(world.IsTown);
        Assert.Equal(120, world.PlayerGridX);
        Assert.Equal(-45, world.PlayerGridY);

        // The exact id counts as a hideout; the same text behind a prefix does not.
        World(memory, 3, "MapHideoutGrand");
        Assert.False(RecoveredWorldReader.Read(memory, 0x30000000, CancellationToken.None).IsHideout);
        // An id holding a space and "!" gives a null AreaId rather than passing through.
        World(memory, 3, "bad id!");
        Assert.Null(RecoveredWorldReader.Read(memory, 0x30000000, CancellationToken.None).AreaId);
        // With state 1 the client is not in game and the area is not read.
        World(memory, 1, "HideoutGrand");
        var loading = RecoveredWorldReader.Read(memory, 0x30000000, CancellationToken.None);
        Assert.False(loading.IsInGame);
        Assert.Equal(1, loading.ServerState);
        Assert.Null(loading.AreaId);
        // Nothing is laid out at 0x50000000, so the first read fails and ServerState stays null.
        Assert.Null(RecoveredWorldReader.Read(memory, 0x50000000, CancellationToken.None).ServerState);
    }

    [Fact]
    public void IdentityMustMatchToTheTick()
    {
        var candidate = new ProcessCandidate(4321, "PathOfExile", new DateTimeOffset(638000000000000000, TimeSpan.Zero));
        // File time and DateTime ticks both count 100 ns, so + 1 is a one-tick mismatch that must
        // be refused.
        LocalGameSession.ValidateIdentity(candidate, candidate.CreatedAtUtc.UtcDateTime.ToFileTimeUtc());
        Assert.Throws<InvalidOperationException>(() => LocalGameSession.ValidateIdentity(candidate, candidate.CreatedAtUtc.UtcDateTime.ToFileTimeUtc() + 1));
        // No game client runs on this machine.
        Assert.Empty(LocalGameSession.ListCandidates());
    }

    [Fact]
    public void RewardLookupsGiveEmptyForUnknownInput()
    {
        Assert.Equal("獵首", RewardCatalog.LookupUniqueArt("Art/2DItems/Belts/Headhunter.dds"));
        Assert.Equal("", RewardCatalog.LookupUniqueArt("Art/2DItems/Maps/UniqueMap1.dds"));
        Assert.Equal("", RewardCatalog.LookupUniqueArt(null));
        Assert.Equal("", RewardCatalog.LookupUniqueArt("Art/2DItems/Unknown/Nothing.dds"));
        // A key with a folder wins over the bare stem that the same path ends with.
        Assert.Equal("第一暴虐碎片", RewardCatalog.LookupUniqueArt("Art/2DItems/Currency/HarbingerShards/Shard1.dds"));
        Assert.Equal("第二象限碎片", RewardCatalog.LookupUniqueArt("Art/2DItems/Currency/Shards/Shard2.dds"));
        Assert.Equal("第三風暴碎片", RewardCatalog.LookupUniqueArt("Art/2DItems/Currency/Shard3.dds"));
        Assert.Equal("卡蘭德的魔鏡", RewardCatalog.LookupMetadata("Metadata/Items/Currency/CurrencyDuplicate@2"));
        // Lookup is case-sensitive: the lowercased path misses, while the @2 suffix above still
        // resolves.
        Assert.Equal("", RewardCatalog.LookupMetadata("metadata/items/currency/currencyduplicate"));
        Assert.Equal("", RewardCatalog.LookupMetadata(""));
    }
}
