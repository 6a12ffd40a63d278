using System.Buffers.Binary;
using System.Text;

namespace DiscImageStudio.Iso;

/// <summary>
/// Writes a read-only UDF 2.01 file system (ECMA-167 3rd edition, one physical partition, no
/// metadata partition) around a reserved drawing range. Sectors are emitted strictly in order, so
/// the output stream never needs to seek.
/// </summary>
/// <remarks>
/// Layout: volume recognition at 16-18, main and reserve volume descriptor sequences at 32 and 48,
/// the integrity sequence at 64, an anchor at 256 and in the last sector. The partition runs from
/// 257 to the last anchor and holds the file set descriptor, file entries, directories and file
/// data; the drawing range inside it is never referenced.
/// </remarks>
public static class UdfImageWriter
{
    private const int SectorSize = 2048;
    private const uint ClusterSectors = 32;
    private const uint MainSequenceSector = 32;
    private const uint ReserveSequenceSector = 48;
    private const uint IntegritySector = 64;
    private const uint AnchorSector = 256;
    // Logical block numbers count from here, right after the first anchor.
    private const uint PartitionStart = 257;
    // The largest whole-block extent that fits the 30-bit extent length.
    private const long MaxExtentBytes = 0x3FFF_F800;
    private const string DomainId = "*OSTA UDF Compliant";
    private const string ImplementationId = "*DiscImageStudio";
    // UDF revision 2.01 as recorded in entity identifier suffixes (little-endian 0x0201).
    private static readonly byte[] RevisionSuffix = [0x01, 0x02];

    /// <summary>Placement of the file system and the drawing range between its two parts.</summary>
    public sealed class LayoutPlan
    {
        public uint DrawingStartLba { get; init; }
        public uint DrawingEndLbaExclusive { get; init; }
        public bool FilesAtOuterRing { get; init; }
        public string? SourceDirectory { get; init; }
        public string? VolumeLabel { get; init; }
        public DateTimeOffset Timestamp { get; init; }
        public int FileCount { get; init; }
        public int DirectoryCount { get; init; }
        public long FileBytes { get; init; }
        internal uint TotalSectors { get; init; }
        // Root first, then every entry in sorted pre-order; the order of file entries on disc.
        internal IReadOnlyList<Node> Nodes { get; init; } = [];
    }

    /// <summary>One directory or file with its planned logical blocks.</summary>
    internal sealed class Node(string name, string path, bool isDirectory, long length)
    {
        public string Name { get; } = name;
        public string Path { get; } = path;
        public bool IsDirectory { get; } = isDirectory;
        // File bytes, or for a directory the bytes of its file identifier descriptors.
        public long Length { get; set; } = length;
        public List<Node> Children { get; } = [];
        public Node? Parent { get; set; }
        public uint EntryBlock { get; set; }
        public uint DataBlock { get; set; }
        public ulong UniqueId { get; set; }
    }

    /// <summary>
    /// Lays out the source tree (null or empty gives an empty root) on a disc of
    /// <paramref name="totalSectors"/>. When it does not fit, the drawing start is not below its end.
    /// </summary>
    public static LayoutPlan Plan(string? sourceDirectory, uint totalSectors, string volumeLabel,
        DateTimeOffset? timestamp, bool filesAtOuterRing)
    {
        var label = volumeLabel ?? "BD_IMAGE";
        // The label goes into the 32-byte Primary Volume Descriptor identifier as OSTA CS0: at most
        // 30 Latin-1 characters or 15 others.
        if (string.IsNullOrWhiteSpace(label) || label.Any(char.IsControl) || Cs0(label).Length > 31)
        {
            throw new ArgumentException(
                "The volume label must be 1-30 Latin-1 or 1-15 other printable characters.", nameof(volumeLabel));
        }
        var source = sourceDirectory is { Length: > 0 } ? System.IO.Path.GetFullPath(sourceDirectory) : null;
        var nodes = new List<Node>();
        Collect(new Node("", source ?? "", true, 0), nodes);

        // Blocks 0 and 1 hold the file set descriptor and its terminator; then each entry's file
        // entry, a directory's identifiers right after it.
        long next = 2;
        for (var i = 0; i < nodes.Count; i++)
        {
            var node = nodes[i];
            node.UniqueId = i == 0 ? 0 : 15 + (ulong)i; // 0 is the root's; 1-15 are reserved
            node.EntryBlock = (uint)next++;
            if (!node.IsDirectory) continue;
            node.Length = 40 + node.Children.Sum(static c => (38 + Cs0(c.Name).Length + 3) & ~3);
            node.DataBlock = (uint)next;
            next += Blocks(node.Length);
        }
        var files = nodes.Where(static n => !n.IsDirectory && n.Length > 0).ToList();
        long fileBlocks = files.Sum(static f => Blocks(f.Length));
        var metadataEnd = PartitionStart + next;
        // The inner ring follows the metadata with the file data; the outer ring puts it between the
        // drawing and the last anchor. Either way the drawing keeps whole clusters.
        long start = AlignUp(filesAtOuterRing ? metadataEnd : metadataEnd + fileBlocks);
        long end = (totalSectors - 1L - (filesAtOuterRing ? fileBlocks : 0)) / ClusterSectors * ClusterSectors;
        var data = (filesAtOuterRing ? end : metadataEnd) - PartitionStart;
        foreach (var file in files)
        {
            file.DataBlock = (uint)Math.Clamp(data, 0, uint.MaxValue);
            data += Blocks(file.Length);
        }
        return new LayoutPlan
        {
            DrawingStartLba = (uint)Math.Min(start, uint.MaxValue),
            DrawingEndLbaExclusive = (uint)Math.Clamp(end, 0, uint.MaxValue),
            FilesAtOuterRing = filesAtOuterRing,
            SourceDirectory = source,
            VolumeLabel = label,
            Timestamp = timestamp ?? DateTimeOffset.UtcNow,
            FileCount = files.Count,
            DirectoryCount = nodes.Count(static n => n.IsDirectory) - 1,
            FileBytes = files.Sum(static f => f.Length),
            TotalSectors = totalSectors,
            Nodes = nodes,
        };
    }

    /// <summary>Writes sectors [0, <paramref name="drawingStartSector"/>).</summary>
    public static void WriteSequentialPrefix(LayoutPlan plan, Stream output, uint drawingStartSector,
        CancellationToken cancellationToken)
    {
        CheckPlan(plan, output, drawingStartSector, suffix: false);
        Write(plan, new SectorSink(output, 0, drawingStartSector, cancellationToken));
    }

    /// <summary>Writes sectors [<paramref name="drawingEndSectorExclusive"/>, total sectors).</summary>
    public static void WriteSequentialSuffix(LayoutPlan plan, Stream output, uint drawingEndSectorExclusive,
        CancellationToken cancellationToken)
    {
        CheckPlan(plan, output, drawingEndSectorExclusive, suffix: true);
        Write(plan, new SectorSink(output, drawingEndSectorExclusive, plan.TotalSectors, cancellationToken));
    }

    private static void CheckPlan(LayoutPlan plan, Stream output, uint sector, bool suffix)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(output);
        if (sector != (suffix ? plan.DrawingEndLbaExclusive : plan.DrawingStartLba) ||
            plan.DrawingStartLba >= plan.DrawingEndLbaExclusive)
            throw new ArgumentException("The sector does not match a layout that fits the disc.", nameof(sector));
    }

    private static void Collect(Node directory, List<Node> nodes)
    {
        nodes.Add(directory);
        if (directory.Path.Length == 0) return;
        // Ordinal name order keeps the layout identical between runs and platforms.
        foreach (var entry in new DirectoryInfo(directory.Path).EnumerateFileSystemInfos()
            .OrderBy(static e => e.Name, StringComparer.Ordinal))
        {
            // A file identifier holds at most 255 bytes including its compression ID.
            if (Cs0(entry.Name).Length > 255)
                throw new ArgumentException($"The name '{entry.Name}' is too long for UDF.");
            var child = new Node(entry.Name, entry.FullName, entry is DirectoryInfo,
                entry is FileInfo file ? file.Length : 0) { Parent = directory };
            directory.Children.Add(child);
            if (child.IsDirectory) Collect(child, nodes);
            else nodes.Add(child);
        }
    }

    /// <summary>Emits every structure in ascending sector order; the sink keeps those in its range.</summary>
    private static void Write(LayoutPlan plan, SectorSink sink)
    {
        var last = plan.TotalSectors - 1;
        var partitionLength = last - PartitionStart;
        sink.Write(16, VolumeStructure("BEA01"));
        sink.Write(17, VolumeStructure("NSR03"));
        sink.Write(18, VolumeStructure("TEA01"));
        foreach (var at in new[] { MainSequenceSector, ReserveSequenceSector })
        {
            sink.Write(at, PrimaryVolume(plan, at));
            sink.Write(at + 1, ImplementationUseVolume(plan, at + 1));
            sink.Write(at + 2, Partition(partitionLength, at + 2));
            sink.Write(at + 3, LogicalVolume(plan, at + 3));
            sink.Write(at + 4, UnallocatedSpace(at + 4));
            sink.Write(at + 5, Terminator(at + 5));
        }
        sink.Write(IntegritySector, Integrity(plan, partitionLength));
        sink.Write(IntegritySector + 1, Terminator(IntegritySector + 1));
        sink.Write(AnchorSector, Anchor(AnchorSector));
        sink.Write(PartitionStart, FileSet(plan));
        sink.Write(PartitionStart + 1, Terminator(1));
        foreach (var node in plan.Nodes)
        {
            sink.Write(PartitionStart + node.EntryBlock, FileEntry(node, plan.Timestamp));
            if (node.IsDirectory) sink.Write(PartitionStart + node.DataBlock, Identifiers(node));
        }
        foreach (var file in plan.Nodes.Where(static n => !n.IsDirectory && n.Length > 0))
            sink.CopyFile(PartitionStart + file.DataBlock, file.Path, file.Length);
        sink.Write(last, Anchor(last));
        sink.Finish();
    }

    private static byte[] VolumeStructure(string identifier)
    {
        var d = new byte[SectorSize];
        Encoding.ASCII.GetBytes(identifier, d.AsSpan(1));
        d[6] = 1; // structure version
        return d;
    }

    private static byte[] Anchor(uint sector)
    {
        var d = new byte[SectorSize];
        // Each volume descriptor sequence extent is 16 sectors long, the UDF minimum.
        U32(d, 16, 16 * SectorSize); U32(d, 20, MainSequenceSector);
        U32(d, 24, 16 * SectorSize); U32(d, 28, ReserveSequenceSector);
        return Tag(d, 2, sector, 512);
    }

    private static byte[] PrimaryVolume(LayoutPlan plan, uint sector)
    {
        var d = new byte[SectorSize];
        Dstring(d.AsSpan(24, 32), plan.VolumeLabel!);
        U16(d, 56, 1); U16(d, 58, 1);  // volume 1 of 1
        U16(d, 60, 2); U16(d, 62, 3);  // interchange level of a single-volume set
        U32(d, 64, 1); U32(d, 68, 1);  // CS0 only
        // UDF asks for 16 unique hex digits first, the first 8 of them a time.
        Dstring(d.AsSpan(72, 128),
            $"{(uint)plan.Timestamp.ToUnixTimeSeconds():X8}{(uint)plan.Timestamp.UtcTicks:X8}{plan.VolumeLabel}");
        CharSpec(d, 200); CharSpec(d, 264);
        Time(d, 376, plan.Timestamp);
        EntityId(d, 388, ImplementationId, []);
        return Tag(d, 1, sector, 512);
    }

    private static byte[] ImplementationUseVolume(LayoutPlan plan, uint sector)
    {
        var d = new byte[SectorSize];
        U32(d, 16, 1);
        EntityId(d, 20, "*UDF LV Info", RevisionSuffix);
        CharSpec(d, 52);
        Dstring(d.AsSpan(116, 128), plan.VolumeLabel!);
        EntityId(d, 352, ImplementationId, []);
        return Tag(d, 4, sector, 512);
    }

    private static byte[] Partition(uint length, uint sector)
    {
        var d = new byte[SectorSize];
        U32(d, 16, 2);
        U16(d, 20, 1); // allocated; partition number 0
        EntityId(d, 24, "+NSR03", []);
        U32(d, 184, 1); // read-only access: no space bitmap is needed
        U32(d, 188, PartitionStart);
        U32(d, 192, length);
        EntityId(d, 196, ImplementationId, []);
        return Tag(d, 5, sector, 512);
    }

    private static byte[] LogicalVolume(LayoutPlan plan, uint sector)
    {
        var d = new byte[SectorSize];
        U32(d, 16, 3);
        CharSpec(d, 20);
        Dstring(d.AsSpan(84, 128), plan.VolumeLabel!);
        U32(d, 212, SectorSize);
        EntityId(d, 216, DomainId, RevisionSuffix);
        LongAd(d, 248, SectorSize, 0, 0); // the file set descriptor at block 0
        U32(d, 264, 6); U32(d, 268, 1);
        EntityId(d, 272, ImplementationId, []);
        U32(d, 432, 2 * SectorSize); U32(d, 436, IntegritySector);
        // One type 1 partition map: volume 1, partition 0.
        d[440] = 1; d[441] = 6; U16(d, 442, 1);
        return Tag(d, 6, sector, 446);
    }

    private static byte[] UnallocatedSpace(uint sector)
    {
        var d = new byte[SectorSize];
        U32(d, 16, 4);
        return Tag(d, 7, sector, 24);
    }

    private static byte[] Terminator(uint location) => Tag(new byte[SectorSize], 8, location, 512);

    private static byte[] Integrity(LayoutPlan plan, uint partitionLength)
    {
        var d = new byte[SectorSize];
        Time(d, 16, plan.Timestamp);
        U32(d, 28, 1); // closed
        U64(d, 40, 15L + plan.Nodes.Count); // next unique ID
        U32(d, 72, 1); U32(d, 76, 46);
        U32(d, 84, partitionLength); // the free space at 80 stays 0: the partition is read-only
        EntityId(d, 88, ImplementationId, []);
        U32(d, 120, plan.Nodes.Count(static n => !n.IsDirectory));
        U32(d, 124, plan.Nodes.Count(static n => n.IsDirectory));
        U16(d, 128, 0x0201); U16(d, 130, 0x0201); U16(d, 132, 0x0201);
        return Tag(d, 9, IntegritySector, 134);
    }

    private static byte[] FileSet(LayoutPlan plan)
    {
        var d = new byte[SectorSize];
        Time(d, 16, plan.Timestamp);
        U16(d, 28, 3); U16(d, 30, 3);
        U32(d, 32, 1); U32(d, 36, 1);
        CharSpec(d, 48);
        Dstring(d.AsSpan(112, 128), plan.VolumeLabel!);
        CharSpec(d, 240);
        Dstring(d.AsSpan(304, 32), plan.VolumeLabel!);
        LongAd(d, 400, SectorSize, plan.Nodes[0].EntryBlock, 0);
        EntityId(d, 416, DomainId, RevisionSuffix);
        return Tag(d, 256, 0, 512);
    }

    private static byte[] FileEntry(Node node, DateTimeOffset timestamp)
    {
        var d = new byte[SectorSize];
        // ICB tag: strategy 4 with one entry, directory (4) or byte file (5), short allocation
        // descriptors.
        U16(d, 20, 4); U16(d, 24, 1); d[27] = node.IsDirectory ? (byte)4 : (byte)5;
        U32(d, 36, uint.MaxValue); U32(d, 40, uint.MaxValue); // no user or group
        // Read for everyone; directories may also be searched.
        U32(d, 44, node.IsDirectory ? 0x14A5 : 0x1084);
        // A directory is named by its parent's identifier and by each subdirectory's parent entry.
        U16(d, 48, 1 + node.Children.Count(static c => c.IsDirectory));
        U64(d, 56, node.Length);
        U64(d, 64, Blocks(node.Length));
        Time(d, 72, timestamp); Time(d, 84, timestamp); Time(d, 96, timestamp);
        U32(d, 108, 1); // checkpoint
        EntityId(d, 128, ImplementationId, []);
        U64(d, 160, (long)node.UniqueId);
        var at = 176;
        for (long done = 0; done < node.Length; done += MaxExtentBytes, at += 8)
        {
            U32(d, at, Math.Min(MaxExtentBytes, node.Length - done));
            U32(d, at + 4, node.DataBlock + done / SectorSize);
        }
        U32(d, 172, at - 176);
        return Tag(d, 261, node.EntryBlock, at);
    }

    /// <summary>The directory's file identifier descriptors: its parent first, then each child.</summary>
    private static byte[] Identifiers(Node directory)
    {
        var data = new byte[directory.Length];
        // The root is its own parent.
        var at = Identifier(data, 0, directory, directory.Parent ?? directory, 0x0A, []);
        foreach (var child in directory.Children)
            at = Identifier(data, at, directory, child, child.IsDirectory ? (byte)0x02 : (byte)0, Cs0(child.Name));
        return data;
    }

    private static int Identifier(byte[] data, int at, Node directory, Node target, byte characteristics,
        byte[] name)
    {
        var length = (38 + name.Length + 3) & ~3;
        var d = data.AsSpan(at, length);
        U16(d, 16, 1); // file version
        d[18] = characteristics;
        d[19] = (byte)name.Length;
        LongAd(d, 20, SectorSize, target.EntryBlock, (uint)target.UniqueId);
        name.CopyTo(d[38..]);
        Tag(d, 257, directory.DataBlock + (uint)(at / SectorSize), length);
        return at + length;
    }

    /// <summary>Fills the descriptor tag: CRC-ITU over the body, then the header checksum.</summary>
    private static byte[] Tag(byte[] d, ushort identifier, uint location, int length)
    {
        Tag(d.AsSpan(), identifier, location, length);
        return d;
    }

    private static void Tag(Span<byte> d, ushort identifier, uint location, int length)
    {
        U16(d, 0, identifier);
        U16(d, 2, 3); // descriptor version of ECMA-167 3rd edition
        U16(d, 6, 1); // tag serial number
        ushort crc = 0;
        foreach (var value in d[16..length])
        {
            crc ^= (ushort)(value << 8);
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        U16(d, 8, crc);
        U16(d, 10, length - 16);
        U32(d, 12, location);
        byte sum = 0;
        for (var i = 0; i < 16; i++) if (i != 4) sum += d[i];
        d[4] = sum;
    }

    /// <summary>OSTA CS0 compressed Unicode: ID 8 for one byte per character, 16 for UTF-16BE.</summary>
    private static byte[] Cs0(string text)
    {
        var wide = text.Any(static c => c > 0xFF);
        var bytes = new byte[1 + text.Length * (wide ? 2 : 1)];
        bytes[0] = wide ? (byte)16 : (byte)8;
        for (var i = 0; i < text.Length; i++)
        {
            if (wide) BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(1 + 2 * i), text[i]);
            else bytes[1 + i] = (byte)text[i];
        }
        return bytes;
    }

    /// <summary>A fixed-length dstring: CS0 bytes, zero padding, the used length in the last byte.</summary>
    private static void Dstring(Span<byte> field, string text)
    {
        var bytes = Cs0(text);
        bytes.CopyTo(field[..^1]);
        field[^1] = (byte)bytes.Length;
    }

    private static void CharSpec(Span<byte> d, int at) =>
        Encoding.ASCII.GetBytes("OSTA Compressed Unicode", d[(at + 1)..]);

    private static void EntityId(Span<byte> d, int at, string identifier, ReadOnlySpan<byte> suffix)
    {
        Encoding.ASCII.GetBytes(identifier, d[(at + 1)..]);
        suffix.CopyTo(d[(at + 24)..]);
    }

    private static void LongAd(Span<byte> d, int at, long length, uint block, ulong uniqueId)
    {
        U32(d, at, length);
        U32(d, at + 4, block); // partition reference 0 follows
        // Implementation use: flags, then the UDF unique ID of the entry it points to.
        U32(d, at + 12, (long)(uint)uniqueId);
    }

    /// <summary>A UDF timestamp: local time with its offset from UTC in minutes.</summary>
    private static void Time(Span<byte> d, int at, DateTimeOffset time)
    {
        U16(d, at, 0x1000 | ((int)time.Offset.TotalMinutes & 0x0FFF));
        U16(d, at + 2, time.Year);
        d[at + 4] = (byte)time.Month; d[at + 5] = (byte)time.Day; d[at + 6] = (byte)time.Hour;
        d[at + 7] = (byte)time.Minute; d[at + 8] = (byte)time.Second;
        var microseconds = (int)(time.Ticks % TimeSpan.TicksPerSecond / 10);
        d[at + 9] = (byte)(microseconds / 10_000);
        d[at + 10] = (byte)(microseconds / 100 % 100);
        d[at + 11] = (byte)(microseconds % 100);
    }

    private static void U16(Span<byte> d, int at, int value) =>
        BinaryPrimitives.WriteUInt16LittleEndian(d[at..], (ushort)value);

    private static void U32(Span<byte> d, int at, long value) =>
        BinaryPrimitives.WriteUInt32LittleEndian(d[at..], (uint)value);

    private static void U64(Span<byte> d, int at, long value) =>
        BinaryPrimitives.WriteUInt64LittleEndian(d[at..], (ulong)value);

    private static long Blocks(long bytes) => (bytes + SectorSize - 1) / SectorSize;

    private static long AlignUp(long sector) => (sector + ClusterSectors - 1) / ClusterSectors * ClusterSectors;

    /// <summary>Writes the sectors of [first, end) in order, filling gaps with zeros.</summary>
    private sealed class SectorSink(Stream output, uint first, uint end, CancellationToken token)
    {
        private static readonly byte[] Zeros = new byte[32 * SectorSize];
        private readonly byte[] _buffer = new byte[32 * SectorSize];
        private readonly uint _first = first;
        private uint _next = first;

        /// <summary>Writes data from <paramref name="sector"/> on, zero-padded to whole sectors.</summary>
        public void Write(uint sector, byte[] data)
        {
            if (sector < _first || sector >= end) return;
            PadTo(sector);
            output.Write(data);
            PadTail(data.Length);
        }

        /// <summary>Streams a file from disk; it must still have the length it was planned with.</summary>
        public void CopyFile(uint sector, string path, long length)
        {
            if (sector < _first || sector >= end) return;
            PadTo(sector);
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1,
                FileOptions.SequentialScan);
            if (stream.Length != length) throw new IOException($"'{path}' changed after the UDF layout was planned.");
            for (var left = length; left > 0;)
            {
                token.ThrowIfCancellationRequested();
                var read = stream.Read(_buffer, 0, (int)Math.Min(_buffer.Length, left));
                if (read == 0) throw new IOException($"'{path}' became shorter while it was written.");
                output.Write(_buffer, 0, read);
                left -= read;
            }
            PadTail(length);
        }

        public void Finish() => PadTo(end);

        private void PadTail(long length)
        {
            output.Write(Zeros, 0, (int)(Blocks(length) * SectorSize - length));
            _next += (uint)Blocks(length);
        }

        private void PadTo(uint sector)
        {
            // Structures are emitted in ascending order and end before the range does; anything else
            // is a layout fault.
            if (_next > sector) throw new InvalidOperationException("UDF structures overlap or overrun their range.");
            while (_next < sector)
            {
                token.ThrowIfCancellationRequested();
                var count = (int)Math.Min(32, sector - _next);
                output.Write(Zeros, 0, count * SectorSize);
                _next += (uint)count;
            }
        }
    }
}
