using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace JalbeLio.LocalRuntime;

/// <summary>
/// The parts of the game's own layout that no other file fixes: signature bytes and structure
/// offsets. They are kept here, in one place, and are unverified against a running game.
/// </summary>
internal static class RecoveredLayout
{
    /// <summary>
    /// A RIP-relative load of the game-state global: the 32-bit displacement follows the 3 opcode
    /// bytes, and the target is counted from the end of the 7-byte instruction.
    /// </summary>
    internal static readonly Signature GameGlobal = new("GameGlobal",
        "48 8B 05 ?? ?? ?? ?? 48 8B 58 08 48 85 DB 74 ?? 48 8B 03", 3, 7);
    internal static readonly Signature AccountName = new("AccountName",
        "48 8D 0D ?? ?? ?? ?? E8 ?? ?? ?? ?? 48 8B 5C 24 ?? 48 83 C4 20 5F C3", 3, 7);
    internal const int StateRootOffset = 0x8;
    internal const int LoadingStateOffset = 0x10;
    internal const int InGameStateOffset = 0x20;
    internal const int GameUiRootOffset = 0xA0;
    internal const int AccountNameOffset = 0x8;
    /// <summary>
    /// From the player entity (InGameState, 0x218, 0x980, 0x10 as RecoveredWorldReader reads it)
    /// to its life component, then each resource's current, maximum and reserved values.
    /// </summary>
    internal const int LifeComponentOffset = 0x28;
    internal const int LifeOffsets = 0x1A8;
    internal const int ManaOffsets = 0x1F8;
    internal const int CurrentOffset = 0x30, MaximumOffset = 0x2C, ReservedOffset = 0x34;

    /// <summary>
    /// The UI tree under GameUiRoot that the snapshot reader follows: panels, their item lists
    /// (begin and end pointers of widget arrays), each widget's item, cell and logical position.
    /// </summary>
    internal static class Ui
    {
        internal const int CameraWidth = 0x2A8, CameraHeight = 0x2AC, UiScale = 0x1D8;
        internal const int InventoryPanel = 0x558, StashPanel = 0x560, GuildStashPanel = 0x568, VendorPanel = 0x5A0, TradePanel = 0x5B8;
        internal const int ChatPanel = 0x470, HoveredWidget = 0x1E8, CursorState = 0x23C;
        internal const int Visible = 0x161, VisibleBit = 0x08;
        internal const int InventoryGrid = 0x3A8, OfferGrid = 0x3B0, RewardGrid = 0x3B8, ConfirmButton = 0x3C0;
        internal const int ItemsBegin = 0x20, ItemsEnd = 0x28;
        internal const int WidgetItem = 0x440, WidgetGridX = 0x448, WidgetGridY = 0x44C, WidgetState = 0x450;
        internal const int PositionX = 0x98, PositionY = 0x9C, SizeX = 0x118, SizeY = 0x11C, Text = 0x2E8;
        internal const int ItemEntityId = 0x60, ItemMetadata = 0x08, ItemWidth = 0x70, ItemHeight = 0x74, ItemQuantity = 0x78;
        internal const int MaximumItems = 60;
        /// <summary>
        /// The ultimatum encounter panel: its choice widgets and, in each, the modifier row with
        /// its id, row id, name and description, the greyed flag, and the panel's accept button.
        /// </summary>
        internal const int UltimatumPanel = 0x6A8, ChoiceList = 0x2B0, ChoiceRow = 0x260, ChoiceGray = 0x26C, UltimatumAccept = 0x2C8;
        internal const int RowId = 0x00, RowModifierId = 0x08, RowName = 0x10, RowDescription = 0x18;
    }

    /// <summary>
    /// An item's mods component: rarity, the explicit mod list (records of ModRecordSize bytes),
    /// and in each record the mod row with its id, name, tier and generation kind (1 prefix, 2 suffix).
    /// </summary>
    internal static class Craft
    {
        internal const int ModsComponent = 0x30, Rarity = 0x94, ExplicitBegin = 0xC0, ExplicitEnd = 0xC8, ModRecordSize = 0x38;
        internal const int ModRow = 0x28, ModId = 0x00, ModName = 0x64, ModTier = 0x5C, ModKind = 0x60;
        internal const int StashGrid = 0x3A8, MaximumMods = 32;
    }
}

/// <summary>
/// A byte pattern ("??" matches any byte) and where its RIP-relative displacement sits.
/// </summary>
internal sealed class Signature
{
    internal string Name { get; }
    internal byte?[] Pattern { get; }
    internal int DisplacementOffset { get; }
    internal int InstructionLength { get; }
    internal Signature(string name, string pattern, int displacementOffset, int instructionLength)
    {
        Name = name; DisplacementOffset = displacementOffset; InstructionLength = instructionLength;
        Pattern = pattern.Split(' ').Select(p => p == "??" ? (byte?)null : byte.Parse(p, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray();
    }
}

internal static class PatternScanner
{
    private const int Chunk = 0x10000;
    private const uint Committed = 0x1000, NoAccess = 0x01, Guard = 0x100;

    /// <summary>
    /// Scans [start, start + size) in bounded chunks that overlap by the pattern length, so a match
    /// across a chunk edge is still found once. Only a single match gives UniqueAddress; none or
    /// several leave it null. Regions the accessor reports as uncommitted or guarded are skipped
    /// and counted; an unreadable chunk marks ReadFailure.
    /// </summary>
    internal static SignatureResult Scan(IMemoryAccessor memory, long start, long size, Signature signature, CancellationToken token)
    {
        var matches = new List<long>();
        long skipped = 0; bool failure = false;
        int length = signature.Pattern.Length;
        long end = start + size;
        for (long address = start; address < end;)
        {
            token.ThrowIfCancellationRequested();
            long regionEnd = end;
            if (memory.TryQuery(address, out var region))
            {
                regionEnd = Math.Min(end, region.Base + (long)region.Size);
                if (regionEnd <= address) regionEnd = Math.Min(end, address + Chunk);
                if (region.State != Committed || (region.Protect & (NoAccess | Guard)) != 0)
                {
                    skipped += regionEnd - address; address = regionEnd; continue;
                }
            }
            long chunkEnd = Math.Min(regionEnd, address + Chunk);
            int count = (int)Math.Min(chunkEnd - address + length - 1, end - address);
            var buffer = new byte[count];
            if (!memory.TryRead(address, buffer, count)) { failure = true; skipped += chunkEnd - address; address = chunkEnd; continue; }
            for (int i = 0; i + length <= count && address + i < chunkEnd; i++)
            {
                int j = 0;
                while (j < length && (signature.Pattern[j] is not byte b || buffer[i + j] == b)) j++;
                if (j == length && !matches.Contains(address + i)) matches.Add(address + i);
            }
            address = chunkEnd;
        }
        long? unique = matches.Count == 1 ? matches[0] : null;
        string detail = matches.Count == 1 ? "唯一相符" : matches.Count == 0 ? "找不到特徵" : "特徵不唯一（" + matches.Count + " 處）";
        return new SignatureResult(signature.Name, unique, matches.Count, failure, skipped, detail);
    }

    /// <summary>
    /// The address a unique match's RIP-relative operand points at, or null when unreadable.
    /// </summary>
    internal static long? Target(IMemoryAccessor memory, SignatureResult result, Signature signature)
    {
        if (result.UniqueAddress is not long match) return null;
        var raw = new byte[4];
        if (!memory.TryRead(match + signature.DisplacementOffset, raw, 4)) return null;
        return match + signature.InstructionLength + BitConverter.ToInt32(raw, 0);
    }
}
