// Stand-in for TruckLib, which no package registry serves: a map of companies, saved as one binary
// file per 4000 x 4000 sector. A company's record starts with its uid, then its city token, the
// prefab's uid (0 without one) and its company token, all little-endian.
using System.Numerics;

namespace TruckLib.ScsMap;

public readonly record struct SectorCoordinate(int X, int Z)
{
    private const float Size = 4000;

    internal string FileName => $"sec{X:+0000;-0000}{Z:+0000;-0000}.base";

    internal static SectorCoordinate Of(Vector3 position) => new((int)MathF.Floor(position.X / Size), (int)MathF.Floor(position.Z / Size));
}

public enum CompanyDepotType
{
    Load,
    Unload,
}

public enum CompanyUnloadDifficulty
{
    Easy,
    Medium,
    Hard,
}

public interface INode
{
    Vector3 Position { get; }
    Quaternion Rotation { get; }
}

public class Node : INode
{
    public Vector3 Position { get; set; }
    public Quaternion Rotation { get; set; }
}

public abstract class MapItem
{
    public ulong Uid { get; internal set; }
}

public class Prefab : MapItem
{
}

public record CompanySpawnPoint(INode Node, CompanyDepotType DepotType, CompanyUnloadDifficulty Difficulty);

public class CompanySpawnPointList : List<CompanySpawnPoint>
{
    public CompanySpawnPoint Add(Vector3 position, Quaternion rotation, CompanyDepotType depotType, CompanyUnloadDifficulty difficulty)
    {
        var point = new CompanySpawnPoint(new Node { Position = position, Rotation = rotation }, depotType, difficulty);
        Add(point);
        return point;
    }
}

public class Company : MapItem
{
    private Vector3 position;
    private ulong prefabUid;

    public Token CityName { get; set; }
    public Token CompanyName { get; set; }
    public CompanySpawnPointList SpawnPoints { get; } = new();

    internal SectorCoordinate Sector => SectorCoordinate.Of(position);

    public static Company Add(Map map, Prefab? prefab, Vector3 position)
    {
        var company = new Company { Uid = map.NewUid(), prefabUid = prefab?.Uid ?? 0, position = position };
        map.MapItems.Add(company.Uid, company);
        return company;
    }

    internal void Write(BinaryWriter writer)
    {
        writer.Write(Uid);
        writer.Write(CityName.Value);
        writer.Write(prefabUid);
        writer.Write(CompanyName.Value);
        Write(writer, position);
        writer.Write(SpawnPoints.Count);
        foreach (var point in SpawnPoints)
        {
            Write(writer, point.Node.Position);
            var q = point.Node.Rotation;
            writer.Write(q.X); writer.Write(q.Y); writer.Write(q.Z); writer.Write(q.W);
            writer.Write((byte)point.DepotType);
            writer.Write((byte)point.Difficulty);
        }
    }

    internal static Company Read(BinaryReader reader)
    {
        var company = new Company
        {
            Uid = reader.ReadUInt64(), CityName = new Token(reader.ReadUInt64()),
            prefabUid = reader.ReadUInt64(), CompanyName = new Token(reader.ReadUInt64()), position = ReadVector(reader),
        };
        for (var count = reader.ReadInt32(); count > 0; count--)
        {
            var position = ReadVector(reader);
            var rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            company.SpawnPoints.Add(position, rotation, (CompanyDepotType)reader.ReadByte(), (CompanyUnloadDifficulty)reader.ReadByte());
        }
        return company;
    }

    private static void Write(BinaryWriter writer, Vector3 vector)
    {
        writer.Write(vector.X); writer.Write(vector.Y); writer.Write(vector.Z);
    }

    private static Vector3 ReadVector(BinaryReader reader) => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}

public class Map
{
    public Dictionary<ulong, MapItem> MapItems { get; } = [];

    internal ulong NewUid()
    {
        ulong uid;
        do uid = (ulong)Random.Shared.NextInt64(1, long.MaxValue); while (MapItems.ContainsKey(uid));
        return uid;
    }

    /// <summary>
    /// Writes directory/name/secXXXXZZZZ.base for each sector that holds a company; with replace,
    /// the sector files already in that folder are removed first.
    /// </summary>
    public void Save(string directory, string name, bool replace)
    {
        var sectorDirectory = Path.Combine(directory, name);
        Directory.CreateDirectory(sectorDirectory);
        if (replace) foreach (var old in Directory.GetFiles(sectorDirectory, "*.base")) File.Delete(old);
        foreach (var sector in MapItems.Values.OfType<Company>().GroupBy(c => c.Sector))
        {
            using var writer = new BinaryWriter(File.Create(Path.Combine(sectorDirectory, sector.Key.FileName)));
            writer.Write(sector.Count());
            foreach (var company in sector) company.Write(writer);
        }
    }

    /// <summary>
    /// Reads the listed sectors that the file system holds; the others are left out.
    /// </summary>
    public static Map Open(string mapDirectory, IFileSystem fs, IEnumerable<SectorCoordinate> sectors)
    {
        var map = new Map();
        foreach (var sector in sectors)
        {
            var path = mapDirectory.TrimEnd('/') + "/" + sector.FileName;
            if (!fs.FileExists(path)) continue;
            using var reader = new BinaryReader(new MemoryStream(fs.ReadAllBytes(path)));
            for (var count = reader.ReadInt32(); count > 0; count--)
            {
                var company = Company.Read(reader);
                map.MapItems[company.Uid] = company;
            }
        }
        return map;
    }
}
