using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using JalbeLio.LocalRuntime;

namespace Elvivia.Ultimatum
{
    sealed class VerifiedReadPass
    {
        private readonly IMemoryAccessor memory;
        private readonly CancellationToken token;
        private readonly int maxReads;
        private readonly int maxBytes;
        private int reads;
        private int bytes;
        private readonly Dictionary<(long, int), byte[]> values = new Dictionary<(long, int), byte[]>();
        private readonly Dictionary<(long, int, int), byte[]> strings = new Dictionary<(long, int, int), byte[]>();
        private readonly List<(long Address, byte[] Bytes)> proof = new List<(long, byte[])>();

        internal VerifiedReadPass(IMemoryAccessor memory, CancellationToken token, int maxReads, int maxBytes)
        {
            this.memory = memory; this.token = token; this.maxReads = maxReads; this.maxBytes = maxBytes;
        }

        internal byte[] Read(long address, int count, bool watch)
        {
            token.ThrowIfCancellationRequested();
            byte[] old;
            // A watched span is read from memory once per pass. Later requests get the first
            // snapshot and do not count against the budget.
            if (watch && values.TryGetValue((address, count), out old))
                return old;
            // The budget is charged before the read, so failed reads also use it up. Going over
            // either limit throws instead of returning null.
            if (++reads > maxReads || (bytes += count) > maxBytes) throw new InvalidDataException();
            byte[] value = new byte[count];
            bool ok = memory.TryRead(address, value, count);
            token.ThrowIfCancellationRequested();
            // Failed reads are not cached, so a later call tries again.
            if (!ok) return null;
            if (watch) { values.Add((address, count), value); proof.Add((address, value)); }
            return value;
        }

        internal bool Stable()
        {
            // This re-reads every watched span unwatched, newest first, and each re-read counts
            // against the same budget. Any changed or unreadable span makes the whole pass
            // unstable.
            for (int i = proof.Count - 1; i >= 0; i--)
            {
                var old = proof[i]; byte[] now = Read(old.Address, old.Bytes.Length, false);
                if (now == null || !now.SequenceEqual(old.Bytes)) return false;
            }
            return true;
        }

        internal byte[] NullTerminated(long address, int maximumUnits, int unitBytes)
        {
            // Only 1- or 2-byte units, 1 to 4096 units, addresses at or above 0x10000, and
            // unit-aligned addresses are accepted. Anything else returns null without reading.
            if ((unitBytes != 1 && unitBytes != 2) || maximumUnits < 1 || maximumUnits > 4096
                || address < 0x10000 || address % unitBytes != 0) return null;
            (long, int, int) key = (address, maximumUnits, unitBytes);
            byte[] cached;
            if (strings.TryGetValue(key, out cached)) { token.ThrowIfCancellationRequested(); return cached; }
            var result = new List<byte>();
            // The limit is maximumUnits + 1 units, so a string of exactly maximumUnits units still
            // has room for its terminator.
            for (int offset = 0; offset < (maximumUnits + 1) * unitBytes;)
            {
                // Each chunk is at most 64 bytes and never crosses a 4 KiB page boundary, so an
                // unreadable next page cannot lose bytes already readable on this one. For
                // example, an address ending in 0xFF0 gives a first chunk of 16 bytes. Because the
                // address, 64 and 0x1000 are all even, UTF-16 chunks stay unit-aligned and
                // buffer[i + 1] stays in range.
                int want = Math.Min(64, Math.Min((maximumUnits + 1) * unitBytes - offset, 0x1000 - ((int)(address + offset) & 0xfff)));
                byte[] buffer = Read(address + offset, want, false);
                if (buffer == null) return null;
                int take = want; bool stop = false;
                for (int i = 0; i < want; i += unitBytes)
                {
                    bool ascii = unitBytes == 1;
                    if (buffer[i] == 0 && (ascii || buffer[i + 1] == 0)) { take = i + unitBytes; stop = true; break; }
                }
                // Watch only the bytes up to and including the terminator;
                // anything after an early terminator is discarded.
                byte[] block = buffer.Take(take).ToArray();
                var exact = (address + offset, take);
                byte[] olderExact;
                // The same span was already watched earlier in this pass. Different bytes now mean
                // memory changed during the pass, so the string is rejected.
                if (values.TryGetValue(exact, out olderExact)) { if (!olderExact.SequenceEqual(block)) return null; }
                else { values.Add(exact, block); proof.Add((address + offset, block)); }
                result.AddRange(block.Take(stop ? take - unitBytes : take));
                // An empty string yields null and is not cached. Only non-empty results are stored
                // for reuse.
                if (stop) { if (result.Count == 0) return null; byte[] value = result.ToArray(); strings.Add(key, value); return value; }
                offset += want;
            }
            // No terminator was found within maximumUnits, so the result is null.
            return null;
        }
    }

    sealed class CountingMemoryAccessor : IMemoryAccessor
    {
        private readonly IMemoryAccessor inner;
        internal int Calls { get; private set; }
        internal CountingMemoryAccessor(IMemoryAccessor inner) { this.inner = inner; }
        public bool IsRunning() { return inner.IsRunning(); }
        public bool TryQuery(long address, out MemoryRegion region) { return inner.TryQuery(address, out region); }
        /// <summary>
        /// Only TryRead is counted. Dispose leaves the inner accessor open.
        /// </summary>
        public bool TryRead(long address, byte[] buffer, int count) { Calls++; return inner.TryRead(address, buffer, count); }
        public void Dispose() { }
    }
}
