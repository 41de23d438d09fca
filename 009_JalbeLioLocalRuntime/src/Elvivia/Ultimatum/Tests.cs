/*
 * Runs an offline self-test suite over command-line parsing, snapshot comparison, hover
 * resolution, INI rendering and atomic writing, worker request sequencing, and the cached verified
 * memory-read pass. Each Check either appends a PASS line or throws, so the first failed assertion
 * stops every later check. The catch records the exception and still tries to write results.txt.
 * Inventory() and Vendor() build fixed fixtures, and later checks copy them with `with`
 * expressions to vary one field at a time. FakeMemory serves bytes from a dictionary and counts
 * native calls, so read caching can be asserted by number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Elvivia.Ultimatum;
using JalbeLio.LocalRuntime;

namespace Elvivia.Ultimatum;

internal static class Tests
{
    /// <summary>
    /// Returns 0 when every check passes and 1 on the first failure. In both cases the PASS lines
    /// go to results.txt inside the output directory.
    /// </summary>
    internal static int Run(string output)
    {
        var results = new List<string>();
        var count = 0;
        // A failure throws with the check's name, so the FAIL line names the assertion that broke.
        // The count only ever counts passed checks.
        void Check(bool condition, string name)
        {
            if (!condition)
                throw new InvalidOperationException(name);
            results.Add("PASS " + name);
            count++;
        }

        try
        {
            // The throw is inside the try, so a relative path also ends in the catch and returns
            // 1. The catch's write then uses that same relative path, and any error from it is
            // swallowed.
            if (!Path.IsPathRooted(output))
                throw new ArgumentException("Absolute test output required");
            Directory.CreateDirectory(output);
            // Started is used as .NET ticks when building DateTimeOffset values later. It is also
            // rendered back as text for the CLI round trip.
            var options = new Options(
                1234,
                638000000000000000,
                Path.Combine(output, "snapshot.ini"),
                "test_session_1");
            // The parsed value must equal the constructed one under ==, so all four values must
            // survive parsing unchanged.
            Check(Options.Parse([
                "--pid", "1234", "--started", options.Started.ToString(),
                "--out", options.Output, "--session", options.Session
            ]) == options, "CLI retains exact selected process identity and session");
            // Each case breaks one rule: a duplicated --pid with no --started, a zero start time,
            // a session with a newline and a section header, and a relative output path. Each must
            // raise ArgumentException.
            foreach (var arguments in new[]
            {
                 new[] { "--pid", "1234", "--pid", "1234", "--out", options.Output, "--session", "x" },
                 new[] { "--pid", "1234", "--started", "0", "--out", options.Output, "--session", "x" },
                 new[] { "--pid", "1234", "--started", options.Started.ToString(), "--out", options.Output,
                         "--session", "bad\n[State]" },
                 new[] { "--pid", "1234", "--started", options.Started.ToString(), "--out", "relative.ini",
                         "--session", "x" }
            })
                Check(Throws<ArgumentException>(() => Options.Parse(arguments)),
                      "malformed command fails before process attachment");

            // The candidate's creation time is the Started ticks read as UTC, so its file time is
            // one step below the value passed next.
            var selected = new ProcessCandidate(1234, "PathOfExile", new DateTimeOffset(options.Started,
                TimeSpan.Zero));
            // The expected start differs by only one file-time unit (100 ns), so identity
            // validation must compare exactly rather than within a tolerance.
            var identityMismatch = Throws<InvalidOperationException>(() =>
                LocalGameSession.ValidateIdentity(selected, selected.CreatedAtUtc.UtcDateTime
                    .ToFileTimeUtc() + 1));
            Check(identityMismatch, "PID reuse creation identity mismatch rejected");
            var inventory = Inventory();
            var vendor = Vendor();
            // Every target is copied with `with {}` into a new array, so this passes only if
            // InventorySame compares element values, not references.
            Check(SnapshotComparison.InventorySame(inventory, inventory with
            {
                Targets = inventory.Targets.Select(value => value with { }).ToArray()
            }), "equivalent independent inventory list accepted");
            // Each variant changes exactly one thing: item address, slot state, bounds, trade
            // flag, cursor state or screen projection. Each one alone must break equality.
            foreach (var changed in new[]
            {
                inventory with { Targets = [inventory.Targets[0] with { ItemAddress = 0x990000 }] },
                inventory with { Targets = [inventory.Targets[0] with { SlotState = 1 }] },
                inventory with
                {
                    Targets = [inventory.Targets[0] with
                    {
                        Bounds = new InventoryUiBounds(100, 200, 80, 80)
                    }]
                },
                inventory with { IsTradeOpen = true },
                inventory with { CursorState = 1 },
                inventory with { Projection = new InventoryUiProjection(2560, 1440, 1) }
            })
                Check(!SnapshotComparison.InventorySame(inventory, changed),
                      "changed inventory identity/state/geometry/context invalidates snapshot");
            // As with the inventory, the reward list is rebuilt element by element so that
            // equality must be by value.
            Check(SnapshotComparison.VendorSame(vendor, vendor with
            {
                RewardItems = vendor.RewardItems!.Select(value => value with { }).ToArray()
            }), "equivalent independent vendor list accepted");
            // Five variants, each changing one item field, the offer-complete flag, the
            // confirmation target, or the open flag.
            foreach (var changed in new[]
            {
                vendor with { RewardItems = [vendor.RewardItems![0] with { ItemAddress = 0x980000 }] },
                vendor with { RewardItems = [vendor.RewardItems![0] with { Quantity = 2 }] },
                vendor with { OfferItemsComplete = false },
                vendor with { Confirmation = null },
                vendor with { IsVendorOpen = false }
            })
                Check(!SnapshotComparison.VendorSame(vendor, changed),
                      "changed reward/offer/button/open evidence invalidates snapshot");
            // 0x210000 and 0x220000 are the widget and item of the single inventory target, so the
            // hover resolves to it. X equals that target's bounds X of 1400.
            var inventoryHover = SnapshotComparison.ResolveHover(
                0x210000,
                0x220000,
                inventory, vendor);
            Check(inventoryHover.Known && inventoryHover.Kind == "inventory" &&
                  inventoryHover.X == 1400,
                  "hover binds exact inventory widget and item to validated bounds");
            // The widget matches but the item is off by one, which must leave the hover unknown
            // instead of borrowing the target's geometry.
            Check(!SnapshotComparison.ResolveHover(
                0x210000,
                0x220001,
                inventory, vendor).Known,
                "mismatched hovered item cannot reuse inventory geometry");
            // 0x500000 matches no fixture widget. Neither a null item nor a negative item may
            // produce a known hover.
            long nonItemControl = 0x500000;
            Check(!SnapshotComparison.ResolveHover(nonItemControl, null, inventory, vendor).Known &&
                  !SnapshotComparison.ResolveHover(nonItemControl, -10, inventory, vendor).Known,
                  "non-item controls keep hover unknown without fabricating item identity");
            // The reward fixture pairs widget 0x310000 with item 0x320000, and passing both must
            // resolve as kind "reward".
            var rewardWidget = vendor.RewardItems![0];
            var rewardHover = SnapshotComparison.ResolveHover(rewardWidget.WidgetAddress,
                rewardWidget.ItemAddress, inventory, vendor);
            Check(rewardHover.Known && rewardHover.Kind == "reward",
                  "hover binds exact vendor reward widget and item");
            // The inventory widget/item pair is also placed in the vendor's offered list, so it
            // matches two panels. The expected result is unknown rather than either panel.
            Check(!SnapshotComparison.ResolveHover(
                0x210000,
                0x220000,
                inventory,
                vendor with
                {
                    OfferedItems =
                    [
                        new VendorOfferItem(
                            0x210000,
                            0x220000,
                            "Metadata/Items/Other",
                            1)
                        {
                            Bounds = new VendorUiBounds(1, 1, 80, 80)
                        }
                    ]
                }).Known,
                "ambiguous cross-panel identity rejected");
            // Capture time is 100000 ticks (10 ms) after the process start. 0x110000 matches the
            // first value of both fixtures.
            var hover = inventoryHover;
            var snapshot = new Snapshot(
                new DateTimeOffset(options.Started + 100000, TimeSpan.Zero),
                0x110000,
                "HideoutTest",
                inventory,
                vendor,
                hover);
            // Lines must end with CRLF, and each item and reward gets a numbered section starting
            // at 1.
            var text = Protocol.Render(options, snapshot, "", "", false, 0);
            Check(text.Contains($"Status=ready\r\n")
                  && text.Contains("[Item1]\r\n") && text.Contains("[Reward1]\r\n")
                  && text.Contains("Enabled=unknown\r\n"),
                  "ready protocol contains bounded items and explicit unknown accept enabled state");
            // Ticks must equal the capture timestamp's ticks exactly, and Session must echo the
            // options value.
            Check(text.Contains($"Ticks={snapshot.Captured.UtcDateTime.Ticks}")
                  && text.Contains($"Session={options.Session}"),
                  "freshness starts before memory sampling and is session bound");
            // Both lists null and both completeness flags false; the render must say unknown
            // rather than a count of 0.
            var noReadableRewards = vendor with
            {
                RewardItems = null,
                OfferedItems = null,
                OfferItemsComplete = false,
                RewardItemsComplete = false
            };
            Check(Protocol.Render(options, snapshot with { Vendor = noReadableRewards },
                    "", "", false, 0).Contains("RewardCount=unknown\r\n"),
                  "unreadable reward list is never zero items");
            // The injected reason contains CRLF, a bare LF and a section header. With a null
            // snapshot the output must be an unknown status, with no header or Known line leaking
            // through and no item sections.
            const string injection = "failed\r\n[Accept]\nKnown=1";
            var failure = Protocol.Render(options, null, injection, "", false, 0);
            Check(failure.Contains("Status=unknown")
                  && !failure.Contains("[Accept]") && !failure.Contains("\r\nKnown=1")
                  && !failure.Contains("[Item1]"),
                  "failure output contains no stale targets and sanitizes INI injection");
            // The ready text is written first and the failure text second to the same path. The
            // final file must equal the failure text exactly, and no *.tmp file may remain in the
            // directory.
            Protocol.Write(options.Output, text);
            Protocol.Write(options.Output, failure);
            Check(File.ReadAllText(options.Output) == failure
                  && Directory.GetFiles(output, "*.tmp").Length == 0,
                  "atomic replace publishes failure without stale target sections or temporary files");
            // FF FE is the UTF-16 little-endian byte order mark.
            Check(File.ReadAllBytes(options.Output).Take(2).SequenceEqual(new byte[] { 0xFF, 0xFE }),
                  "Windows INI output uses Unicode BOM");
            // --serve takes the request directory, and --parent with --parentstarted identify the
            // owning process.
            var serverOptions = ServerOptions.Parse([
                "--serve", output, "--pid", "1234", "--started", options.Started.ToString(),
                "--session", "session", "--parent", "5678", "--parentstarted", options.Started.ToString()
            ]);
            Check(serverOptions.Parent == 5678U
                  && serverOptions.ParentStarted == options.Started,
                  "persistent worker binds exact parent identity");
            var inferredParent = ServerOptions.Parse([
                "--serve", output, "--pid", "1234", "--started", options.Started.ToString(),
                "--session", "session", "--parent", "5678"
            ]);
            // Without --parentstarted the value stays null instead of defaulting to zero.
            Check(inferredParent.ParentStarted is null,
                  "worker can capture parent identity when no start ticks supplied");
            // Sequence 42 yields session "session_42" and file 42.ini directly under the serve
            // directory.
            Check(serverOptions.Request(42).Session == "session_42"
                  && serverOptions.Request(42).Output == Path.Combine(output, "42.ini"),
                  "worker request filenames and correlation tokens are derived only from bounded numeric sequence");
            // The second argument is the last accepted sequence, and 0 means rejected. The cases
            // cover zero, above 10000, a replay of 1, a path, an extension, an embedded newline, a
            // negative value and leading zeros.
            foreach (var request in new[] { "0", "10001", "1", "../2", "2.ini", "2\n3", "-1", "0002" })
                Check(Server.ParseSequence(request, 1) == 0,
                      "worker rejects replay/out-of-range/path/malformed request: " +
                      request.Replace('\n', '|'));
            // Surrounding spaces and CRLF are tolerated. 10000 is accepted as the upper bound when
            // it follows 9999.
            Check(Server.ParseSequence(" 10000\r\n", 9999) == 10000
                  && Server.ParseSequence("2", 1) == 2,
                  "worker accepts monotonic bounded sequence");
            // A closed vendor has no confirmation target and no lists, and both completeness flags
            // are false.
            var closed = vendor with
            {
                IsVendorOpen = false,
                Confirmation = null,
                OfferedItems = null,
                RewardItems = null,
                OfferItemsComplete = false,
                RewardItemsComplete = false
            };
            // Two closed snapshots must still compare equal, and the render must still emit a
            // Vendor section with Open=0.
            Check(SnapshotComparison.VendorSame(closed, closed with { }) &&
                  Protocol.Render(options, snapshot with { Vendor = closed }, "", "", false, 0)
                      .Contains("[Vendor]\r\nOpen=0"),
                  "stable closed vendor evidence remains observable for post-transaction checks");
            // ResolveStableHover takes two widget/item samples. Here the widget moves from
            // 0x500000 to 0x500008, so the hover is unknown.
            var hoverSettling = SnapshotComparison.ResolveStableHover(
                0x500000, 12L,
                0x500008, 40L,
                inventory, vendor);
            Check(!hoverSettling.Known && SnapshotComparison.InventorySame(inventory, inventory),
                  "tooltip/widget rebuilding revokes hover only, preserves stable inventory");
            // The inventory stays ready while the unknown hover carries Reason=hover_settling.
            var hoverText = Protocol.Render(options, snapshot with { Hover = hoverSettling },
                "", "", false, 0);
            Check(hoverText.Contains("Status=ready") && hoverText.Contains("[Item1]")
                && hoverText.Contains("Reason=hover_settling"),
                "nonitem hover churn publishes ready inventory with unknown hover");
            // The same widget in both samples with a changed item still yields an unknown hover.
            Check(!SnapshotComparison.ResolveStableHover(0x210000, 0x220000,
                0x210000, 0x220001, inventory, vendor).Known,
                "same widget changed item cannot authorize copied text");
            Check(!SnapshotComparison.ResolveStableHover(null, null, null, null,
                inventory, vendor).Known,
                "unreadable hover never fabricates authorization");
            // Two identical samples of the fixture target resolve as an inventory hover again.
            Check(SnapshotComparison.ResolveStableHover(0x210000, 0x220000,
                0x210000, 0x220000, inventory, vendor).Kind == "inventory",
                "subsequent stable exact inventory hover is actionable again");
            // The value matches no fixture widget, so a stable repeat alone does not make it
            // known.
            Check(!SnapshotComparison.ResolveStableHover(5308416, 999, 5308416, 999,
                inventory, vendor).Known,
                "stable arbitrary UI padding is not a validated item");
            // The Boolean is rendered as Retryable, and the last argument as ReadMs.
            var retryFailure = Protocol.RenderError(options,
                new SnapshotReadException("snapshot_unstable", true, "waiting"), 31);
            Check(retryFailure.Contains("Code=snapshot_unstable")
                  && retryFailure.Contains("Retryable=1") && retryFailure.Contains("ReadMs=31")
                  && !retryFailure.Contains("[Item1]"),
                  "transient failures are explicitly retryable and contain no targets");
            var contextFailure = Protocol.RenderError(options,
                new SnapshotReadException("context_changed", false, "changed"), 7);
            Check(contextFailure.Contains("Code=context_changed")
                  && contextFailure.Contains("Retryable=0")
                  && !contextFailure.Contains("[Item1]"),
                  "context changes remain fatal rather than automatically retried");
            // ReadMs and MemoryReads must appear on adjacent lines in that order.
            Check(Protocol.Render(options,
                    snapshot with { ReadMs = 25, MemoryReads = 140 }, "", "", false, 0)
                    .Contains("ReadMs=25\r\nMemoryReads=140"),
                  "ready snapshots carry measured sample duration and native read count");

            // 512 zero bytes make the region readable, and the first four bytes are then set.
            var memory = new FakeMemory();
            memory.Fill(0x600000, 512);
            memory.Set(0x600000, [3, 4, 5, 6]);
            // The third argument is a native read budget, as the budget check below with a value
            // of 1 shows.
            var firstPass = new VerifiedReadPass(memory, CancellationToken.None, 1000, 8192);
            // Sixty identical 4-byte reads must be served after one native call.
            for (var repeat = 0; repeat < 60; repeat++)
                CheckBytes(firstPass.Read(0x600000, 4, true), [3, 4, 5, 6]);
            // The && order matters: Calls is checked as 1 before Stable runs and as 2 after, so
            // Stable must perform exactly one fresh read.
            Check(memory.Calls == 1 && firstPass.Stable() && memory.Calls == 2,
                  "60 repeated proof reads use 2 native calls including fresh verification, not 120");
            // The first byte changes from 3 to 8, so the fresh re-read in Stable must differ from
            // the cached bytes.
            memory.Set(0x600000, [8, 4, 5, 6]);
            Check(!firstPass.Stable(),
                  "stable check bypasses cache and rejects changed identity bytes");
            // A new pass must read the current 8, not the bytes cached by the earlier pass.
            var secondPass = new VerifiedReadPass(memory, CancellationToken.None, 1000, 8192);
            Check(secondPass.Read(0x600000, 4, true)[0] == 8,
                  "new decoder pass never reuses old cached bytes");
            // "MetadataName" is 12 bytes plus a NUL, so it ends at 0x60004C.
            memory.Set(0x600040, Encoding.ASCII.GetBytes("MetadataName\0"));
            var secondComponentPass = new VerifiedReadPass(memory,
                CancellationToken.None, 1000, 8192);
            // Only calls made after this point are counted for the string pass.
            var beforeCachedStrings = memory.Calls;
            // The result excludes the terminator. The last argument is the character width: 1 here
            // and 2 for UTF-16 below.
            for (var repeat = 0; repeat < 60; repeat++)
                CheckBytes(secondComponentPass.NullTerminated(0x600040, 63, 1),
                    Encoding.ASCII.GetBytes("MetadataName"));
            Check(secondComponentPass.Stable() && memory.Calls - beforeCachedStrings == 2,
                  "60 repeated component strings use 2 bounded native calls with exact string proof");
            // 0x600054 lies 8 bytes past the NUL, so proof must cover only the bytes up to the
            // terminator.
            memory.Set(0x600054, [(byte)'W']);
            Check(secondComponentPass.Stable(),
                  "changing unrelated allocation padding beyond NUL cannot cause false snapshot instability");
            // 0x600042 is the third character of the string, inside the proven range.
            memory.Set(0x600042, [(byte)'c']);
            Check(!secondComponentPass.Stable(),
                  "changing a used component-name character is still rejected");
            // The zeroed range crosses the 4096-byte boundary at 0x601000. The 22-byte UTF-16
            // string starts 16 bytes before it, so the pass must split its reads there.
            memory.Fill(0x600FF0, 160);
            memory.Set(0x600FF0, Encoding.Unicode.GetBytes("完整中文字串跨頁核對\0"));
            var chunkedPass = new VerifiedReadPass(memory, CancellationToken.None,
                1000, 8192);
            Check(Encoding.Unicode.GetString(chunkedPass.NullTerminated(0x600FF0, 63, 2)) ==
                  "完整中文字串跨頁核對" && chunkedPass.Stable(),
                  "Unicode chunk scanning respects native page boundaries");
            // The first read fills the cache before cancellation, so the second read would
            // otherwise need no native call.
            var cancellation = new CancellationTokenSource();
            var cancelledPass = new VerifiedReadPass(memory, cancellation.Token, 1000, 8192);
            cancelledPass.Read(0x600000, 4, true);
            cancellation.Cancel();
            Check(Throws<OperationCanceledException>(() => cancelledPass.Read(0x600000, 4, true)),
                  "cached lookups preserve immediate cancellation");
            // A budget of 1 is spent by the first read, so the fresh verification in Stable must
            // throw InvalidDataException.
            var budgetPass = new VerifiedReadPass(memory, CancellationToken.None, 1, 8192);
            budgetPass.Read(0x600000, 4, true);
            Check(Throws<InvalidDataException>(() => budgetPass.Stable()),
                  "fresh proof verification remains within original native read budget");
            results.Add($"RESULT {count} passed; offline fixtures only; no game, input, clipboard or network.");
            File.WriteAllLines(Path.Combine(output, "results.txt"), results);
            return 0;
        }
        catch (Exception exception)
        {
            // exception.ToString() records the type, message and stack trace.
            results.Add("FAIL " + exception);
            // Write errors are ignored so that the failure code 1 is still returned.
            try { File.WriteAllLines(Path.Combine(output, "results.txt"), results); }
            catch { }
            return 1;
        }
    }

    /// <summary>
    /// A null result counts as a mismatch rather than a separate error.
    /// </summary>
    private static void CheckBytes(byte[]? actual, byte[] expected)
    {
        if (actual is null || !actual.SequenceEqual(expected))
            throw new InvalidOperationException("Read pass returned incorrect bytes");
    }

    /// <summary>
    /// One target with widget 0x210000, item 0x220000 and bounds (1400, 700, 80, 80), projected at
    /// 1920×1080. The hover checks depend on these values.
    /// </summary>
    private static InventoryUiSnapshot Inventory() => new(
        0x110000,
        true,
        true,
        true,
        0x120000,
        0x130000,
        false,
        0,
        false,
        0,
        true,
        0x140000,
        false,
        0,
        null,
        null,
        new InventoryUiProjection(1920, 1080, 1),
        [new InventoryUiTarget(
            0x200000,
            0x210000,
            0x220000,
            123u,
            "Metadata/Items/Ultimatum/ItemisedTrial",
            1,
            false,
            0,
            0,
            1,
            1,
            0,
            new InventoryUiBounds(1400, 700, 80, 80))],
        [])
    { CursorState = 0, InteractionBlocked = false };

    /// <summary>
    /// One reward item with widget 0x310000 and item 0x320000, an empty offered list, both
    /// completeness flags true, and a confirmation target with fixed bounds.
    /// </summary>
    private static VendorUiSnapshot Vendor() => new(
        0x110000,
        true,
        true,
        0x150000,
        0x140000,
        true,
        0,
        false,
        new VendorUiProjection(1920, 1080, 1),
        new VendorUiTarget(
            0x400000,
            0x410000,
            true,
            null,
            new VendorUiBounds(100, 950, 160, 45)),
        0,
        false,
        0,
        false,
        true,
        null,
        [])
    {
        OfferedItems = [],
        RewardItems = [new VendorOfferItem(
            0x310000,
            0x320000,
            "Metadata/Items/Ultimatum/ItemisedTrial",
            1)
        {
            Width = 1,
            Height = 1,
            ItemState = 0,
            Bounds = new VendorUiBounds(100, 100, 80, 80)
        }],
        OfferItemsComplete = true,
        RewardItemsComplete = true
    };

    /// <summary>
    /// Returns true only for T or a subclass. Any other exception escapes and fails the whole run
    /// through Run's catch.
    /// </summary>
    private static bool Throws<T>(Action action) where T : Exception
    {
        try
        {
            action();
            return false;
        }
        catch (T)
        {
            return true;
        }
    }

    /// <summary>
    /// Serves reads from sparse bytes set by Fill and Set, and counts every TryRead call, including
    /// failed ones.
    /// </summary>
    private sealed class FakeMemory : IMemoryAccessor
    {
        /// <summary>
        /// Addresses never filled are unreadable, so any read touching one fails as a whole.
        /// </summary>
        private readonly Dictionary<long, byte> data = [];
        internal int Calls { get; private set; }
        internal void Fill(long address, int count)
        {
            for (var index = 0; index < count; index++)
                data[address + index] = 0;
        }
        internal void Set(long address, byte[] bytes)
        {
            for (var index = 0; index < bytes.Length; index++)
                data[address + index] = bytes[index];
        }
        public bool IsRunning() => true;
        /// <summary>
        /// Always reports no region, so the pass must work without region information.
        /// </summary>
        public bool TryQuery(long address, out MemoryRegion region)
        {
            region = default;
            return false;
        }
        public bool TryRead(long address, byte[] buffer, int count)
        {
            Calls++;
            // Masking with ~4095 gives the page start. For example, 0x600FF0 with count 32 gives
            // pages 0x600000 and 0x601000, so the read is refused.
            var first = address & ~4095L;
            var last = (address + count - 1) & ~4095L;
            if (first != last)
                return false;
            for (var index = 0; index < count; index++)
            {
                // A single missing byte fails the read, although earlier bytes may already have
                // been copied into the buffer.
                if (!data.TryGetValue(address + index, out var value))
                    return false;
                buffer[index] = value;
            }
            return true;
        }
        public void Dispose()
        {
        }
    }
}
