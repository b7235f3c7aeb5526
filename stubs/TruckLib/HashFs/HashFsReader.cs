// Stand-in for TruckLib, which no package registry serves: reads HashFS archives in the v1 layout
// that HashFsWriterBase writes. Version 2 archives share that layout here, since no caller reads
// more of them than their version number.
using System.Text;

namespace TruckLib.HashFs;

public enum EntryType
{
    NotFound,
    Directory,
    File,
}

public interface IEntry
{
    ulong Hash { get; }
    bool IsDirectory { get; }
    uint Size { get; }
    uint CompressedSize { get; }
}

internal sealed record Entry(ulong Hash, ulong Offset, bool IsDirectory, uint Size, uint CompressedSize) : IEntry;

public sealed record DirectoryListing(List<string> Subdirectories, List<string> Files);

public interface IHashFsReader : IFileSystem, IDisposable
{
    /// <summary>
    /// The archive's entries by path hash; every lookup goes through this table.
    /// </summary>
    Dictionary<ulong, IEntry> Entries { get; }

    ulong HashPath(string path);

    IEntry GetEntry(string path);

    EntryType TryGetEntry(string path, out IEntry entry);

    DirectoryListing GetDirectoryListing(string path, bool filesOnly, bool returnAbsolute);
}

public sealed record HashFsV1Header(ushort Version, uint NumEntries, uint StartOffset);

public static class HashFsReader
{
    internal const uint Magic = 0x23534353; // "SCS#"
    internal const uint HashMethod = 0x59544943; // "CITY"

    internal static ulong HashPath(string path) => CityHash.Hash64(Encoding.UTF8.GetBytes(path.TrimStart('/')));

    public static IHashFsReader Open(string path)
    {
        var stream = File.OpenRead(path);
        try { return Open(stream); }
        catch { stream.Dispose(); throw; }
    }

    /// <summary>
    /// The reader owns the stream from here on and closes it when disposed.
    /// </summary>
    public static IHashFsReader Open(Stream stream)
    {
        var reader = new BinaryReader(stream, Encoding.UTF8, true);
        if (reader.ReadUInt32() != Magic) throw new InvalidDataException("Not a HashFS archive.");
        var version = reader.ReadUInt16();
        reader.ReadUInt16(); // salt, which the writers leave at 0
        if (reader.ReadUInt32() != HashMethod) throw new InvalidDataException("Unknown HashFS hash method.");
        var header = new HashFsV1Header(version, reader.ReadUInt32(), reader.ReadUInt32());
        HashFsReaderBase archive = header.Version switch
        {
            1 => new HashFsV1Reader(stream, header),
            2 => new HashFsV2Reader(stream, header),
            _ => throw new NotSupportedException($"HashFS version {header.Version} is not supported."),
        };
        stream.Position = header.StartOffset;
        for (var i = 0u; i < header.NumEntries; i++)
        {
            var hash = reader.ReadUInt64();
            var offset = reader.ReadUInt64();
            var flags = reader.ReadUInt32();
            reader.ReadUInt32(); // crc
            var entry = new Entry(hash, offset, (flags & 1) != 0, reader.ReadUInt32(), reader.ReadUInt32());
            archive.Entries[hash] = entry;
        }
        return archive;
    }
}

public abstract class HashFsReaderBase(Stream stream, HashFsV1Header header) : IHashFsReader
{
    public HashFsV1Header Header { get; } = header;

    public Dictionary<ulong, IEntry> Entries { get; } = [];

    public ulong HashPath(string path) => HashFsReader.HashPath(path);

    public IEntry GetEntry(string path)
    {
        var hash = HashPath(path);
        return Entries.TryGetValue(hash, out var entry) ? entry : throw new KeyNotFoundException($"No entry with hash {hash} in the archive.");
    }

    public EntryType TryGetEntry(string path, out IEntry entry)
    {
        if (!Entries.TryGetValue(HashPath(path), out entry!)) return EntryType.NotFound;
        return entry.IsDirectory ? EntryType.Directory : EntryType.File;
    }

    public bool FileExists(string path) => TryGetEntry(path, out _) == EntryType.File;

    public byte[] ReadAllBytes(string path)
    {
        var entry = (Entry)GetEntry(path);
        var bytes = new byte[entry.Size];
        stream.Position = checked((long)entry.Offset);
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// A directory entry lists its children one a line, subdirectories with a leading "*".
    /// </summary>
    public DirectoryListing GetDirectoryListing(string path, bool filesOnly, bool returnAbsolute)
    {
        var listing = new DirectoryListing([], []);
        foreach (var line in Encoding.UTF8.GetString(ReadAllBytes(path)).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var name = line.TrimStart('*');
            if (returnAbsolute) name = path.TrimEnd('/') + "/" + name;
            if (!line.StartsWith('*')) listing.Files.Add(name);
            else if (!filesOnly) listing.Subdirectories.Add(name);
        }
        return listing;
    }

    public string[] GetFiles(string directory) =>
        TryGetEntry(directory, out _) == EntryType.Directory ? GetDirectoryListing(directory, true, true).Files.ToArray() : [];

    public void Dispose() => stream.Dispose();
}

public sealed class HashFsV1Reader(Stream stream, HashFsV1Header header) : HashFsReaderBase(stream, header);

/// <summary>
/// Shares the v1 layout; see the note at the top of this file.
/// </summary>
public sealed class HashFsV2Reader(Stream stream, HashFsV1Header header) : HashFsReaderBase(stream, header);
