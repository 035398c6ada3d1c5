/*
 * Searches another process's 32-bit address space through a ProcessConnection handle: it finds
 * aligned Int32 values, narrows those hits against later reads, dumps the words around chosen
 * addresses, copies raw ranges, and finds words that point at or just below target addresses.
 * ScanInt32 and FindPointerSources walk regions with VirtualQueryEx, read committed pages in 1 MiB
 * chunks and stop once their cap is reached. MemoryScanState carries the process id, start time
 * and executable hash from the connection. RefineInt32 rejects any state whose identity differs,
 * so candidates from an earlier process lifetime are never re-read.
 */
using System.Buffers.Binary;

namespace NeoSteamBot.Core;

/// <summary>
/// One inspected address with the VirtualQueryEx region fields narrowed to 32 bits and the 4-byte
/// cells read around it.
/// </summary>
public sealed record AddressStructureSample(
    uint Address,
    uint RegionBase,
    uint AllocationBase,
    uint RegionSize,
    uint State,
    uint Protect,
    uint Type,
    int Radius,
    IReadOnlyList<MemoryCell> Cells);

/// <summary>
/// One little-endian word at Offset bytes from the inspected address, read both signed and
/// unsigned, flagged when the unsigned value falls inside the scanned address window.
/// </summary>
public sealed record MemoryCell(
    int Offset,
    int Signed,
    uint Unsigned,
    bool PlausiblePointer);

/// <summary>
/// A word at Address holding Value, where Target equals Value plus Delta and Delta lies between
/// zero and the requested maximum offset.
/// </summary>
public sealed record PointerSourceMatch(
    uint Address,
    uint Value,
    uint Target,
    int Delta);

/// <summary>
/// ReadableBytes plus UnreadableBytes always equals the requested size, and chunks that failed to
/// read stay zero in Bytes.
/// </summary>
public sealed record MemoryRangeSnapshot(
    byte[] Bytes,
    int ReadableBytes,
    int UnreadableBytes);

public sealed class ProcessMemoryScanner
{
    /// <summary>
    /// Supplies both the native handle for region queries and the identity stamped into scan
    /// states.
    /// </summary>
    private readonly ProcessConnection _connection;
    private readonly MemoryReader _reader;

    public ProcessMemoryScanner(ProcessConnection connection)
    {
        _connection = connection;
        _reader = new MemoryReader(connection);
    }

    public MemoryScanState ScanInt32(
        int value,
        int alignment = 4,
        int maximumCandidates = 500_000)
    {
        if (alignment is < 1 or > 4)
            throw new ArgumentOutOfRangeException(nameof(alignment));

        var state = NewState(
            value,
            alignment);

        // The walk covers 0x0001_0000 up to 0x7fff_0000, and each address is narrowed to uint when
        // stored.
        nuint address = 0x0001_0000;
        // BitConverter uses the machine's byte order, so the pattern matches values stored in that
        // order.
        var pattern = BitConverter.GetBytes(value);

        while (address < 0x7fff_0000 &&
               state.Addresses.Count < maximumCandidates)
        {
            var result = NativeMethods.VirtualQueryEx(
                _connection.Handle,
                (nint)address,
                out var information,
                (nuint)System.Runtime.InteropServices.Marshal.SizeOf<
                    NativeMethods.MemoryBasicInformation>());

            if (result == 0) break;

            var regionBase = (nuint)information.BaseAddress;
            var nextAddress = regionBase + information.RegionSize;
            // A region that does not move the cursor forward, such as one of zero size or one that
            // wraps, would loop forever, so the walk ends instead.
            if (nextAddress <= address) break;

            // Only committed pages (state 0x1000) without the Windows no-access or guard bits
            // (0x101) are read, so guard pages are never touched.
            bool readableMemory =
                information.State == 0x1000u &&
                (information.Protect & 0x101u) == 0;

            if (readableMemory)
            {
                const nuint chunkCapacity = 1024 * 1024;
                nuint offset = 0;

                while (offset < information.RegionSize &&
                       state.Addresses.Count < maximumCandidates)
                {
                    var remaining = information.RegionSize - offset;
                    // The chunk size fits in int because it is capped at 1 MiB.
                    int bytesToRead = (int)Math.Min(chunkCapacity, remaining);
                    var absoluteAddress = regionBase + offset;

                    if (_reader.TryReadBytes(
                            absoluteAddress,
                            bytesToRead,
                            out byte[] bytes))
                    {
                        // Steps are counted from the chunk start, and region bases are page
                        // aligned, so an alignment of 4 tests addresses ending in 0, 4, 8 and C.
                        for (int i = 0;
                             i <= bytes.Length - sizeof(int);
                             i += alignment)
                        {
                            if (bytes[i] == pattern[0] &&
                                bytes[i + 1] == pattern[1] &&
                                bytes[i + 2] == pattern[2] &&
                                bytes[i + 3] == pattern[3])
                            {
                                state.Addresses.Add(
                                    (uint)(absoluteAddress +
                                           (nuint)i));
                            }

                            if (state.Addresses.Count >=
                                maximumCandidates)
                                break;
                        }
                    }

                    // A chunk that fails to read is skipped, but the offset still advances so the
                    // rest of the region is tried.
                    offset += (nuint)bytesToRead;
                }
            }

            address = nextAddress;
        }

        // Reaching the cap is treated as truncation even if the scan happened to end at exactly
        // that many hits.
        state.Truncated =
            state.Addresses.Count >= maximumCandidates;

        return state;
    }

    /// <summary>
    /// Keeps only prior addresses whose current Int32 satisfies the predicate; searchedValue is
    /// recorded but not compared here, so the predicate alone decides.
    /// </summary>
    public MemoryScanState RefineInt32(
        MemoryScanState prior,
        Func<int, bool> predicate,
        int searchedValue)
    {
        VerifyIdentity(prior);

        // The prior alignment is carried forward so later refinements describe the same scan.
        var state = NewState(
            searchedValue,
            prior.Alignment);

        foreach (var address in prior.Addresses)
        {
            // Addresses that can no longer be read are dropped from the refined set.
            if (_reader.TryReadInt32(
                    address,
                    out var value) &&
                predicate(value))
            {
                state.Addresses.Add(address);
            }
        }

        return state;
    }

    /// <summary>
    /// Unreadable addresses are left out of the result, and a repeated address yields one entry.
    /// </summary>
    public IReadOnlyDictionary<uint, int> ReadValues(
        IEnumerable<uint> addresses)
    {
        var values = new Dictionary<uint, int>();

        foreach (var address in addresses)
        {
            if (_reader.TryReadInt32(
                    address,
                    out var value))
            {
                values[address] = value;
            }
        }

        return values;
    }

    public IReadOnlyList<AddressStructureSample> InspectStructures(
        IEnumerable<uint> addresses,
        int radius = 256)
    {
        // A 4-byte multiple keeps every cell on a word boundary relative to the address, so the
        // cell at offset 0 is the value at the address itself.
        if (radius is < 16 or > 16_384 || radius % 4 != 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(radius),
                "Radius must be a 4-byte multiple between 16 and 16384.");
        }

        var results = new List<AddressStructureSample>();

        // Addresses are deduplicated and sorted, so samples come out in ascending address order.
        foreach (var address in addresses.Distinct().OrderBy(x => x))
        {
            // Skipping these prevents address minus radius from wrapping below zero.
            if (address < (uint)radius)
            {
                continue;
            }

            // Region metadata describes the inspected address, not the window start, which may lie
            // in an earlier region.
            var queryResult = NativeMethods.VirtualQueryEx(
                _connection.Handle,
                (nint)address,
                out var information,
                (nuint)System.Runtime.InteropServices.Marshal.SizeOf<
                    NativeMethods.MemoryBasicInformation>());

            if (queryResult == 0)
            {
                continue;
            }

            uint start = address - (uint)radius;
            // The window holds radius bytes before the address, the 4-byte value and radius bytes
            // after; with radius 256 that is 516 bytes, giving 129 cells at offsets -256 to +256.
            int count = checked(radius * 2 + 4);

            // The whole window must read in one call, so an address near an unreadable page gives
            // no sample at all.
            if (!_reader.TryReadBytes(
                    start,
                    count,
                    out byte[] bytes))
            {
                continue;
            }

            var cells = new List<MemoryCell>(
                count / sizeof(uint));

            for (int index = 0;
                 index <= bytes.Length - sizeof(uint);
                 index += sizeof(uint))
            {
                var signed =
                    BinaryPrimitives.ReadInt32LittleEndian(
                        bytes.AsSpan(index, sizeof(uint)));

                var unsigned =
                    BinaryPrimitives.ReadUInt32LittleEndian(
                        bytes.AsSpan(index, sizeof(uint)));

                bool plausiblePointer =
                    unsigned >= 0x0001_0000 &&
                    unsigned < 0x7fff_0000;

                cells.Add(new MemoryCell(
                    index - radius,
                    signed,
                    unsigned,
                    plausiblePointer));
            }

            // The checked context makes any narrowing cast of a region field that exceeds 32 bits
            // throw OverflowException instead of truncating.
            results.Add(checked(new AddressStructureSample(
                address,
                (uint)(nuint)information.BaseAddress,
                (uint)(nuint)information.AllocationBase,
                (uint)information.RegionSize,
                information.State,
                information.Protect,
                information.Type,
                radius,
                cells)));
        }

        return results;
    }

    /// <summary>
    /// Copies up to 128 MiB from start in 64 KiB chunks, so one unreadable page zeroes only its own
    /// chunk rather than failing the whole range.
    /// </summary>
    public MemoryRangeSnapshot SnapshotRange(
        uint start,
        int size)
    {
        if (size is < 1 or > 128 * 1024 * 1024)
            throw new ArgumentOutOfRangeException(nameof(size));

        var bytes = new byte[size];
        int copied = 0;

        for (int offset = 0; offset < size; offset += 64 * 1024)
        {
            // The last chunk holds the remainder: a 150,000-byte request reads 65,536, 65,536 and
            // then 18,928 bytes.
            int chunk = Math.Min(64 * 1024, size - offset);

            if (_reader.TryReadBytes(
                    start + (uint)offset,
                    chunk,
                    out byte[] data))
            {
                Buffer.BlockCopy(
                    data,
                    0,
                    bytes,
                    offset,
                    chunk);

                copied += chunk;
            }
        }

        return new MemoryRangeSnapshot(
            bytes,
            copied,
            size - copied);
    }

    /// <summary>
    /// Finds every aligned word whose value V satisfies V &lt;= target &lt;= V + maximumOffset for
    /// some target, which shows words that can reach a target through a small positive offset.
    /// </summary>
    public IReadOnlyList<PointerSourceMatch> FindPointerSources(
        IReadOnlyCollection<uint> targets,
        int maximumOffset = 4096,
        int maximumMatches = 100_000)
    {
        // An empty target set returns before the other arguments are validated.
        if (targets.Count == 0)
            return Array.Empty<PointerSourceMatch>();

        if (maximumOffset is < 0 or > 1_048_576)
            throw new ArgumentOutOfRangeException(nameof(maximumOffset));

        if (maximumMatches is < 1 or > 1_000_000)
            throw new ArgumentOutOfRangeException(nameof(maximumMatches));

        // Sorted, distinct targets let a binary search jump to the first target at or above each
        // value.
        var sortedTargets = targets
            .Distinct()
            .OrderBy(x => x)
            .ToArray();

        var matches = new List<PointerSourceMatch>();
        nuint address = 0x0001_0000;

        while (address < 0x7fff_0000 &&
               matches.Count < maximumMatches)
        {
            var result = NativeMethods.VirtualQueryEx(
                _connection.Handle,
                (nint)address,
                out var information,
                (nuint)System.Runtime.InteropServices.Marshal.SizeOf<
                    NativeMethods.MemoryBasicInformation>());

            if (result == 0) break;

            var regionBase = (nuint)information.BaseAddress;
            var nextAddress = regionBase + information.RegionSize;
            if (nextAddress <= address) break;

            bool readableMemory =
                information.State == 0x1000u &&
                (information.Protect & 0x101u) == 0;

            if (readableMemory)
            {
                const nuint chunkCapacity = 1024 * 1024;
                nuint offset = 0;

                while (offset < information.RegionSize &&
                       matches.Count < maximumMatches)
                {
                    var remaining = information.RegionSize - offset;
                    int bytesToRead = (int)Math.Min(chunkCapacity, remaining);
                    var absoluteAddress = regionBase + offset;

                    if (_reader.TryReadBytes(
                            absoluteAddress,
                            bytesToRead,
                            out byte[] bytes))
                    {
                        for (int i = 0;
                             i <= bytes.Length - sizeof(uint) &&
                             matches.Count < maximumMatches;
                             i += sizeof(uint))
                        {
                            var value =
                                BinaryPrimitives.ReadUInt32LittleEndian(
                                    bytes.AsSpan(i, sizeof(uint)));

                            // Values outside the scan window are skipped before any search.
                            if (value < 0x0001_0000 ||
                                value >= 0x7fff_0000)
                            {
                                continue;
                            }

                            // On a miss, the bitwise complement of the result is the index of the
                            // first larger target; on a hit it is the equal target, whose delta is
                            // 0.
                            int first =
                                Array.BinarySearch(
                                    sortedTargets,
                                    value);

                            if (first < 0)
                                first = ~first;

                            // Targets are ascending, so deltas grow and the loop stops at the
                            // first one past maximumOffset. For example, value 0x1000_0000 with
                            // targets 0x1000_0010 and 0x1000_2000 and an offset limit of 4096
                            // records delta 16, then stops at delta 8192.
                            for (int index = first;
                                 index < sortedTargets.Length;
                                 index++)
                            {
                                var target = sortedTargets[index];
                                // The delta is computed as long so that subtracting two uint
                                // values cannot wrap.
                                long delta =
                                    (long)target - value;

                                if (delta > maximumOffset)
                                    break;

                                if (delta < 0)
                                    continue;

                                // One source word can produce several matches when more than one
                                // target lies within range.
                                matches.Add(
                                    new PointerSourceMatch(
                                        (uint)(absoluteAddress +
                                               (nuint)i),
                                        value,
                                        target,
                                        (int)delta));

                                if (matches.Count >= maximumMatches)
                                    break;
                            }
                        }
                    }

                    offset += (nuint)bytesToRead;
                }
            }

            address = nextAddress;
        }

        return matches;
    }

    /// <summary>
    /// Stamps the new state with the connection's current identity and the capture time.
    /// </summary>
    private MemoryScanState NewState(
        int value,
        int alignment)
    {
        return new MemoryScanState
        {
            ProcessId = _connection.Identity.ProcessId,
            ProcessStartUtc = _connection.Identity.ProcessStartUtc,
            ExecutableSha256 = _connection.Identity.Sha256,
            SearchedValue = value,
            Alignment = alignment,
            CapturedUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Process id, start time and executable hash must all match; the hash is compared
    /// case-insensitively, so upper-case and lower-case hex strings are treated as equal.
    /// </summary>
    private void VerifyIdentity(MemoryScanState prior)
    {
        if (prior.ProcessId != _connection.Identity.ProcessId ||
            prior.ProcessStartUtc != _connection.Identity.ProcessStartUtc ||
            !prior.ExecutableSha256.Equals(
                _connection.Identity.Sha256,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Scan state belongs to a different process lifetime or executable.");
        }
    }
}
