/*
 * Reads area and player grid data from another process through IMemoryAccessor by following fixed
 * pointer offsets from an in-game state address, and returns an immutable WorldSnapshot with
 * readable notes. Read checks the activity state first and stops unless it is 3. It then reads the
 * area and player chains and re-reads every link, discarding everything if any link changed.
 * Reader does all raw access, turning failed or out-of-range reads into null so later steps just
 * pass null along.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading;

namespace JalbeLio.LocalRuntime;

public sealed class WorldSnapshot
{
    public int? ServerState { get; }
    public bool? IsInGame => ServerState.HasValue ? ServerState.Value == 3 : null;
    public string? AreaId { get; }
    public string? AreaName { get; }
    public bool? IsTown { get; }
    public bool? IsHideout { get; }
    public int? PlayerGridX { get; }
    public int? PlayerGridY { get; }
    public IReadOnlyList<string> Notes { get; }
    internal WorldSnapshot(
        int? serverState,
        string? areaId,
        string? areaName,
        bool? isTown,
        bool? isHideout,
        int? playerGridX,
        int? playerGridY,
        IList<string> notes)
    {
        ServerState = serverState;
        AreaId = areaId;
        AreaName = areaName;
        IsTown = isTown;
        IsHideout = isHideout;
        PlayerGridX = playerGridX;
        PlayerGridY = playerGridY;
        // Copies the notes so later changes to the caller's list do not reach the snapshot.
        Notes = new ReadOnlyCollection<string>(new List<string>(notes));
    }
}

internal static class RecoveredWorldReader
{
    private const long HighestAddress = 0x00007FFFFFFFFFFF;
    private const int MaximumStringUnits = 128;
    private const int MaximumGridMagnitude = 1_000_000;

    internal static WorldSnapshot Read(
        IMemoryAccessor memory, long inGameState, CancellationToken token)
    {
        if (memory == null) throw new ArgumentNullException(nameof(memory));
        token.ThrowIfCancellationRequested();
        var notes = new List<string>
        {
            "區域與座標使用原版 POE1 台服結構；尚未認證目前遊戲版本相容性。",
        };
        var reader = new Reader(memory, token);
        long? localData = reader.Pointer(inGameState, 0x218, 8);
        long? serverData = reader.Pointer(localData, 0x978, 8);
        int? state = reader.Int32(serverData, 0xC7F8);
        // A null state also fails this test, so an unreadable state returns early with null area
        // and grid fields.
        if (state != 3)
        {
            notes.Add(state.HasValue
                ? "原版活動狀態值不是 3，暫不顯示可能已過期的區域與座標。"
                : "活動狀態無法讀取；區域與座標留空。");
            return new WorldSnapshot(state, null, null, null, null, null, null, notes);
        }
        long? area = reader.Pointer(localData, 0xC0, 1);
        string? id = reader.Unicode(reader.Pointer(area, 0, 2));
        // An id containing any character other than ASCII letters, digits, underscore, slash, dot
        // and hyphen is dropped, and then name and town are not read either.
        if (!IsAreaId(id)) id = null;
        string? name = id == null ? null : reader.Unicode(reader.Pointer(area, 0x8, 2));
        byte? town = id == null ? null : reader.Byte(area, 0x14);
        // Only 0 and 1 count: 0 gives false, 1 gives true, and a byte such as 2 gives null.
        bool? isTown = town.HasValue && town.Value <= 1
            ? town.Value == 1
            : null;
        // An id ending in _Hideout gives true, but one containing MapHideout gives false.
        bool? isHideout = id == null ? null
            : id.IndexOf("hideout", StringComparison.OrdinalIgnoreCase) >= 0
                && id.IndexOf("maphideout", StringComparison.OrdinalIgnoreCase) < 0;
        if (id == null) notes.Add("區域識別資料未通過字串檢查，未顯示區域分類。");
        else
        {
            if (name == null) notes.Add("區域名稱無法讀取，僅保留區域識別碼。");
            if (isTown == null) notes.Add("城鎮欄位不是有效布林值，留空。");
            notes.Add("藏身處分類由區域識別碼推定；城鎮欄位是原始旗標，未套用特殊安全區規則。");
        }
        long? player = reader.Pointer(localData, 0x980, 8);
        long? playerObject = reader.Pointer(player, 0x10, 8);
        long? playerRuntime = reader.Pointer(playerObject, 0x0, 8);
        byte[]? grid = reader.Bytes(playerRuntime, 0x294, 8);
        int? x = grid == null ? null : BitConverter.ToInt32(grid, 0);
        int? y = grid == null ? null : BitConverter.ToInt32(grid, 4);
        // Both coordinates are cleared if either is missing or outside ±1,000,000, so a half-valid
        // pair is never returned.
        if (!ValidGrid(x) || !ValidGrid(y))
        {
            x = y = null;
            notes.Add("角色格點座標無法讀取或超出合理範圍，留空。");
        }
        // Re-reads every chain link after the data reads. If any pointer or the state differs, the
        // game changed mid-read, and an all-null snapshot is returned that keeps only the notes.
        bool stillValid = reader.Pointer(inGameState, 0x218, 8) == localData
            && reader.Pointer(localData, 0x978, 8) == serverData
            && reader.Int32(serverData, 0xC7F8) == state
            && reader.Pointer(localData, 0xC0, 1) == area
            && reader.Pointer(localData, 0x980, 8) == player
            && reader.Pointer(player, 0x10, 8) == playerObject
            && reader.Pointer(playerObject, 0x0, 8) == playerRuntime;
        if (!stillValid)
        {
            notes.Add("讀取期間遊戲資料已改變，本次區域與座標結果已捨棄。");
            return new WorldSnapshot(null, null, null, null, null, null, null, notes);
        }
        return new WorldSnapshot(state, id, name, isTown, isHideout, x, y, notes);
    }

    private static bool ValidGrid(int? value) => value.HasValue
        && value.Value >= -MaximumGridMagnitude
        && value.Value <= MaximumGridMagnitude;

    private static bool IsAreaId(string? value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        foreach (char character in value!)
        {
            if ((character < 'A' || character > 'Z') && (character < 'a' || character > 'z')
                && (character < '0' || character > '9') && character != '_' && character != '/'
                && character != '.' && character != '-') return false;
        }
        return true;
    }

    internal sealed class Reader
    {
        private readonly IMemoryAccessor memory;
        private readonly CancellationToken token;
        internal Reader(IMemoryAccessor memory, CancellationToken token)
        {
            this.memory = memory;
            this.token = token;
        }
        /// <summary>
        /// Accepts the eight bytes as a pointer only if they are in range and a multiple of
        /// alignment, which must be a power of two: alignment 8 gives mask 7, so 0x20008 passes and
        /// 0x20004 gives null; alignment 1 accepts any in-range value.
        /// </summary>
        internal long? Pointer(long? address, int offset, int alignment = 8)
        {
            byte[]? raw = Bytes(address, offset, 8);
            if (raw == null) return null;
            long value = BitConverter.ToInt64(raw, 0);
            return ValidPointer(value) && (value & (alignment - 1)) == 0 ? value : null;
        }
        internal int? Int32(long? address, int offset)
        {
            byte[]? raw = Bytes(address, offset, 4);
            return raw == null ? null : BitConverter.ToInt32(raw, 0);
        }
        internal byte? Byte(long? address, int offset)
        {
            byte[]? raw = Bytes(address, offset, 1);
            return raw == null ? null : raw[0];
        }
        /// <summary>
        /// These cases give null instead of throwing: a null or out-of-range base, a negative
        /// offset, a count outside 1 to 256, a read past HighestAddress, or a failed read.
        /// Cancellation is checked before and after each read, so a cancelled read throws.
        /// </summary>
        internal byte[]? Bytes(long? address, int offset, int count)
        {
            token.ThrowIfCancellationRequested();
            if (!address.HasValue || !ValidPointer(address.Value) || offset < 0
                || count <= 0 || count > 0x100
                || address.Value > HighestAddress - offset - count + 1) return null;
            var buffer = new byte[count];
            bool ok = memory.TryRead(address.Value + offset, buffer, count);
            token.ThrowIfCancellationRequested();
            return ok ? buffer : null;
        }
        /// <summary>
        /// Reads two-byte units up to the first zero unit, at most 128 units. A failed unit read,
        /// an empty string or a missing terminator within 128 units all give null.
        /// </summary>
        internal string? Unicode(long? address)
        {
            if (!address.HasValue) return null;
            var raw = new List<byte>();
            for (int index = 0; index < MaximumStringUnits; index++)
            {
                byte[]? unit = Bytes(address, index * 2, 2);
                if (unit == null) return null;
                if (unit[0] == 0 && unit[1] == 0)
                {
                    if (raw.Count == 0) return null;
                    try
                    {
                        // Little-endian UTF-16 without byte order mark that throws on invalid
                        // bytes such as a lone surrogate, so such strings, and any with control
                        // characters, become null.
                        var encoding = new UnicodeEncoding(false, false, true);
                        string text = encoding.GetString(raw.ToArray());
                        foreach (char character in text)
                            if (char.IsControl(character)) return null;
                        return text;
                    }
                    catch (DecoderFallbackException) { return null; }
                }
                raw.Add(unit[0]); raw.Add(unit[1]);
            }
            return null;
        }
        private static bool ValidPointer(long value) => value >= 0x10000 && value <= HighestAddress;
    }
}
