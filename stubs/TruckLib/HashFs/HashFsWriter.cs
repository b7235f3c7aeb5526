// Stand-in for TruckLib, which no package registry serves: writes HashFS archives in the v1 layout
// (header "SCS#", version, salt, "CITY", entry count and table offset, then 32-byte entry records
// with the path hash first). Version 2 archives share that layout here, since no caller reads more
// of them than their version number. Files are stored uncompressed.
using System.Text;

namespace TruckLib.HashFs;

public abstract class HashFsWriterBase
{
    private const int HeaderSize = 20;
    private const int RecordSize = 32;

    private readonly SortedDictionary<string, byte[]> files = new(StringComparer.Ordinal);

    protected abstract ushort Version { get; }

    public void Add(byte[] data, string path) => files["/" + path.Trim('/')] = data;

    /// <summary>
    /// Writes every file and a listing entry for each directory on its path, the root included.
    /// </summary>
    public void Save(string file)
    {
        var directories = new SortedDictionary<string, SortedSet<string>>(StringComparer.Ordinal) { ["/"] = new(StringComparer.Ordinal) };
        foreach (var path in files.Keys)
        {
            var child = path;
            while (child != "/")
            {
                var cut = child.LastIndexOf('/');
                var parent = cut == 0 ? "/" : child[..cut];
                if (!directories.TryGetValue(parent, out var names)) directories[parent] = names = new(StringComparer.Ordinal);
                names.Add((child == path ? "" : "*") + child[(cut + 1)..]);
                child = parent;
            }
        }
        var entries = files.Select(f => (f.Key, f.Value, Directory: false))
            .Concat(directories.Select(d => (d.Key, Encoding.UTF8.GetBytes(string.Join('\n', d.Value)), Directory: true))).ToList();

        using var writer = new BinaryWriter(File.Create(file));
        writer.Write(HashFsReader.Magic);
        writer.Write(Version);
        writer.Write((ushort)0); // salt
        writer.Write(HashFsReader.HashMethod);
        writer.Write((uint)entries.Count);
        writer.Write((uint)HeaderSize);
        var offset = (ulong)(HeaderSize + entries.Count * RecordSize);
        foreach (var (path, data, directory) in entries)
        {
            writer.Write(HashFsReader.HashPath(path));
            writer.Write(offset);
            writer.Write(directory ? 1u : 0u);
            writer.Write(0u); // crc, which no reader here checks
            writer.Write((uint)data.Length);
            writer.Write((uint)data.Length);
            offset += (ulong)data.Length;
        }
        foreach (var (_, data, _) in entries) writer.Write(data);
    }
}

public class HashFsV1Writer : HashFsWriterBase
{
    protected override ushort Version => 1;
}

public class HashFsV2Writer : HashFsWriterBase
{
    protected override ushort Version => 2;
}
