/*
 * Reads SCS game data to answer three kinds of command-line request, writing JSON to standard
 * output. With --inspect-mod it lists every file in a HashFS mod archive and rejects entries that
 * directory listings cannot reach. With --dispatch-definitions it passes the archive paths from a
 * JSON request on standard input to DispatchDefinitions. Otherwise it opens those archives and
 * resolves a city/company pair to one parking node: Resolve finds candidate sectors by scanning
 * raw .base bytes, loads only those sectors through TruckLib, and hands the company to Select.
 * Select picks a node through a fixed fallback order and validates its position and rotation.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TruckLib;
using TruckLib.HashFs;
using TruckLib.ScsMap;

internal static class Reader
{
    /// <summary>
    /// Both city and company must match before Token values are built from them: one to twelve
    /// characters of lowercase letters, digits or underscore.
    /// </summary>
    private static readonly Regex TokenPattern = new("^[a-z0-9_]{1,12}$");
    /// <summary>
    /// Captures the signed four-digit X and Y from a sector file name, e.g. "sec+0001-0002.base"
    /// gives 1 and -2.
    /// </summary>
    private static readonly Regex SectorPattern = new(@"sec([+-]\d{4})([+-]\d{4})\.base$");

    /// <summary>
    /// Returns 0 on success and 2 on any failure. The phase, archiveName and definition locals are
    /// updated as work proceeds, so the catch block can report where a dispatch request failed.
    /// </summary>
    public static int Main(string[] args)
    {
        var phase = "request"; var archiveName = ""; var definition = ""; string[] archivePaths = [];
        var readers = new List<IHashFsReader>();
        try
        {
            // A UTF8Encoding built with false writes no byte-order mark, so the JSON written to
            // standard output starts directly with its first character.
            Console.InputEncoding = Console.OutputEncoding = new UTF8Encoding(false);
            if (args.SequenceEqual(new[] { "--self-test" }))
            {
                SelfTest();
                return 0;
            }
            if (args.Length == 2 && args[0] == "--inspect-mod")
            {
                using var archive = HashFsReader.Open(args[1]);
                Console.WriteLine(JsonSerializer.Serialize(new { ok = true, paths = InspectMod(archive) }));
                return 0;
            }
            var input = Console.In.ReadToEnd();
            // Rejects request text longer than 256,000 characters before parsing it.
            if (input.Length > 256000) throw new InvalidDataException("Anfrage zu groß.");
            // Deserialize returns null for the literal JSON null, which is turned into an error
            // here.
            var request = JsonSerializer.Deserialize<Request>(input) ?? throw new InvalidDataException("Anfrage fehlt.");
            // Between 1 and 256 archive paths are accepted.
            if (request.archives.Length is < 1 or > 256)
                throw new InvalidDataException("Kartendateien fehlen.");
            archivePaths = request.archives;
            if (args.SequenceEqual(new[] { "--dispatch-definitions" }))
            {
                // The callback maps progress to a phase. An empty path means an archive is being
                // opened, a null index means an include is being read, and anything else is a
                // definition inside archivePaths[index].
                var response = DispatchDefinitions.ReadArchives(archivePaths, (index, path) => { phase = path == "" ? "open_archive" : index is null ? "read_include" : "read_definition"; archiveName = index is null ? "" : Path.GetFileName(archivePaths[index.Value]); definition = path; });
                phase = "write_response";
                Console.WriteLine(JsonSerializer.Serialize(response));
                return 0;
            }
            foreach (var archive in request.archives)
            {
                phase = "open_archive"; archiveName = Path.GetFileName(archive);
                readers.Add(HashFsReader.Open(archive));
            }
            var loader = new AssetLoader(readers.Cast<IFileSystem>().ToArray());
            // Any game other than ETS2 gets the USA prefix here, but Resolve then rejects games
            // other than ETS2 and ATS.
            var prefix = request.game == "ETS2" ? "/map/europe" : "/map/usa";
            Console.WriteLine(JsonSerializer.Serialize(Resolve(request, loader, prefix)));
            return 0;
        }
        catch (Exception error)
        {
            if (args.SequenceEqual(new[] { "--dispatch-definitions" }))
            {
                var message = error.Message;
                // Replacing the longest paths first keeps a shorter path that is a prefix of a
                // longer one from breaking the longer path's replacement. Each archive's folder is
                // then replaced with a placeholder, so full local paths do not reach the error
                // output.
                foreach (var path in archivePaths.OrderByDescending(path => path.Length))
                {
                    message = message.Replace(path, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase);
                    var folder = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(folder)) message = message.Replace(folder, "[Spielordner]", StringComparison.OrdinalIgnoreCase);
                }
                // Caps the reported message at 1000 characters.
                if (message.Length > 1000) message = message[..1000];
                Console.Error.WriteLine(JsonSerializer.Serialize(new { ok = false, error = new { phase, archive = archiveName, definition, type = error.GetType().Name, message } }));
                return 2;
            }
            Console.Error.WriteLine("Startposition konnte nicht ermittelt werden: " + error.Message);
            return 2;
        }
        finally
        {
            // Only archives opened on the resolve path are added to readers, and they are disposed
            // even when resolution throws.
            foreach (var reader in readers) reader.Dispose();
        }
    }

    /// <summary>
    /// Walks the archive depth-first from the root using its directory listings and returns file
    /// paths without the leading slash. Each visited entry's hash is recorded, so a path reached
    /// twice is an error. When the walk ends, the visited count must equal Entries.Count. An entry
    /// no listing names, like the "/hidden" entry in SelfTest, therefore makes the count differ and
    /// the archive is rejected.
    /// </summary>
    public static string[] InspectMod(IHashFsReader archive)
    {
        if (archive.Entries.Count is < 1 or > 50000)
            throw new InvalidDataException("Mod-Dateiliste ist zu groß oder fehlt.");
        var seen = new HashSet<ulong>();
        var files = new List<string>();
        var pending = new Stack<string>();
        pending.Push("/");
        while (pending.Count > 0)
        {
            var path = pending.Pop();
            // Each path is checked before lookup: at most 2048 characters, no backslash or NUL,
            // and no "." or ".." segment after the leading slash.
            if (path.Length > 2048 || path.Contains('\\') || path.Contains('\0') || path.Split('/').Skip(1).Any(p => p is "." or ".."))
                throw new InvalidDataException("Ungültiger Mod-Dateipfad.");
            var entry = archive.GetEntry(path);
            if (!seen.Add(entry.Hash)) throw new InvalidDataException("Doppelter Mod-Dateipfad.");
            if (entry.IsDirectory)
            {
                if (entry.Size > 8000000) throw new InvalidDataException("Mod-Verzeichnis ist zu groß.");
                var listing = archive.GetDirectoryListing(path, false, true);
                foreach (var child in listing.Subdirectories.Concat(listing.Files)) pending.Push(child);
                // Caps the pending stack at 50,000, matching the entry limit, so one oversized
                // listing cannot grow it without bound.
                if (pending.Count > 50000) throw new InvalidDataException("Mod-Dateiliste ist zu groß.");
            }
            else files.Add(path.TrimStart('/'));
        }
        if (seen.Count != archive.Entries.Count)
            throw new InvalidDataException("Mod-Dateiliste ist unvollständig; verdeckte Archiveinträge.");
        return files.ToArray();
    }

    /// <summary>
    /// The first pass looks for the city token's eight bytes, in machine byte order, in every .base
    /// file under mapDirectory. A hit counts only when the little-endian 64-bit value 16 bytes
    /// later equals the company token. Each matching file adds its sector plus the eight around it.
    /// Only those sectors are then opened as a Map, and the company is matched there by name.
    /// </summary>
    public static Destination Resolve(Request request, IFileSystem fs, string mapDirectory)
    {
        if (request.game is not ("ETS2" or "ATS") || !TokenPattern.IsMatch(request.city) || !TokenPattern.IsMatch(request.company))
            throw new InvalidDataException("Ungültige Startfirma.");

        var cityNeedle = BitConverter.GetBytes(new Token(request.city).Value);
        var companyNeedle = new Token(request.company).Value;
        var sectors = new HashSet<SectorCoordinate>();
        foreach (var file in fs.GetFiles(mapDirectory).Where(p => p.EndsWith(".base", StringComparison.Ordinal)))
        {
            var data = fs.ReadAllBytes(file);
            // After IndexOf finds the needle, offset jumps to the hit and the loop's offset++
            // resumes the search one byte past it. The loop stops when fewer than 24 bytes remain
            // or no needle is left.
            for (var offset = 0; offset <= data.Length - 24; offset++)
            {
                var found = data.AsSpan(offset).IndexOf(cityNeedle);
                if (found < 0) break;
                offset += found;
                // IndexOf can find a hit past the loop bound, so the 24-byte window is checked
                // again before reading the company value.
                if (offset + 24 <= data.Length && BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(offset + 16)) == companyNeedle)
                {
                    var match = SectorPattern.Match(file);
                    if (!match.Success) throw new InvalidDataException("Unbekannter Sektorname.");
                    var x = int.Parse(match.Groups[1].Value);
                    var y = int.Parse(match.Groups[2].Value);
                    // The first hit in a file is enough. For sector (1,-2) this adds X 0..2 and Y
                    // -3..-1.
                    for (var dx = -1; dx <= 1; dx++) for (var dy = -1; dy <= 1; dy++) sectors.Add(new SectorCoordinate(x + dx, y + dy));
                    break;
                }
            }
        }
        if (sectors.Count == 0) throw new InvalidDataException("Startfirma wurde in den installierten Kartendaten nicht gefunden.");
        // A file adds at most nine coordinates, so more than 90 needs hits in at least eleven
        // sector files.
        if (sectors.Count > 90) throw new InvalidDataException("Startfirma ist in der Karte nicht eindeutig.");
        var map = Map.Open(mapDirectory, fs, sectors.ToList());
        var companies = map.MapItems.Values.OfType<Company>().Where(c => c.CityName.String == request.city && c.CompanyName.String == request.company).ToArray();
        // Exactly one company in the loaded sectors must carry both names. Other companies in the
        // same city become fallback neighbours for Select.
        if (companies.Length != 1) throw new InvalidDataException("Startfirma ist in der Karte nicht eindeutig.");
        var neighbours = map.MapItems.Values.OfType<Company>().Where(c => c.CityName.String == request.city && c != companies[0]).ToArray();

        return Select(request, companies[0], neighbours);
    }

    /// <summary>
    /// Keeps spawn nodes whose type and difficulty pass the filter and drops duplicates with equal
    /// position and rotation. It sorts by X, then Z, then Y, so index 0 is the lowest-X node, which
    /// makes the choice repeatable.
    /// </summary>
    private static INode[] Spots(Company company, Func<CompanyDepotType, CompanyUnloadDifficulty, bool> filter) =>
        company.SpawnPoints.Where(p => filter(p.DepotType, p.Difficulty)).Select(p => p.Node).OfType<Node>()
            .DistinctBy(n => (n.Position, n.Rotation)).OrderBy(n => n.Position.X).ThenBy(n => n.Position.Z).ThenBy(n => n.Position.Y).ToArray();
    /// <summary>
    /// Mean position of all of the company's spawn nodes, or null when it has none.
    /// </summary>
    private static Vector3? Centre(Company company)
    {
        var points = company.SpawnPoints.Select(p => p.Node).OfType<Node>().Select(n => n.Position).ToArray();
        return points.Length == 0 ? null : points.Aggregate(Vector3.Zero, (a, b) => a + b) / points.Length;
    }
    private static bool IsUnload(CompanyDepotType type, CompanyUnloadDifficulty difficulty) => type == CompanyDepotType.Unload;
    private static bool IsEasyUnload(CompanyDepotType type, CompanyUnloadDifficulty difficulty) => type == CompanyDepotType.Unload && difficulty == CompanyUnloadDifficulty.Easy;

    /// <summary>
    /// Tries these in order: the company's own easy unload spots, then any of its unload spots,
    /// then the nearest neighbour's easy or other unload spots, and last its own non-unload spots.
    /// The result keeps the requested company name even when a neighbour's node is used.
    /// </summary>
    public static Destination Select(Request request, Company company, IEnumerable<Company>? neighbours = null)
    {
        INode? node = null; var source = "map_easy_unload";
        var easy = Spots(company, IsEasyUnload);
        if (easy.Length > 0) node = easy[0];
        else
        {
            var unload = Spots(company, IsUnload);
            if (unload.Length > 0) { node = unload[0]; source = "map_unload"; }
        }
        if (node == null && neighbours != null)
        {
            var centre = Centre(company);
            // Neighbours are ordered by squared distance between centres. If either centre is
            // missing the distance is float.MaxValue, which puts that neighbour last. Ties are
            // broken by ordinal company name.
            foreach (var neighbour in neighbours.OrderBy(c =>
            {
                var value = Centre(c);
                return centre is { } origin && value is { } p ? Vector3.DistanceSquared(p, origin) : float.MaxValue;
            }).ThenBy(c => c.CompanyName.String, StringComparer.Ordinal))
            {
                var neighbourEasy = Spots(neighbour, IsEasyUnload);
                var spots = neighbourEasy.Length > 0 ? neighbourEasy : Spots(neighbour, IsUnload);
                if (spots.Length > 0) { node = spots[0]; source = "map_city_unload"; break; }
            }
        }
        if (node == null)
        {
            // Non-unload spots at the target company
            var any = Spots(company, (type, _) => !IsUnload(type, default));
            // Unlike the other steps, this takes the last sorted node, the one with the highest X.
            if (any.Length > 0) { node = any[^1]; source = "map_load_spot"; }
        }
        if (node == null) throw new InvalidDataException("Die Startfirma hat in den Kartendaten keine Abstellfläche.");
        // Quaternion order is W,X,Y,Z.
        var p = node.Position; var q = node.Rotation;
        double[] values = [p.X, p.Y, p.Z, q.W, q.X, q.Y, q.Z];
        // All seven components must be finite, and each position coordinate must lie within
        // ±1,000,000.
        if (values.Any(v => !double.IsFinite(v)) || values.Take(3).Any(v => Math.Abs(v) > 1000000)) throw new InvalidDataException("Ungültige Kartenposition.");
        // The rotation must be close to a unit quaternion: squared length between 0.98 and 1.02.
        var lengthSquared = q.LengthSquared(); if (lengthSquared < 0.98f || lengthSquared > 1.02f) throw new InvalidDataException("Ungültige Kartenposition.");
        return new Destination(request.game, request.city, request.company, [p.X, p.Y, p.Z], [q.W, q.X, q.Y, q.Z], source);
    }

    /// <summary>
    /// Builds small maps and archives in a fresh temporary folder, checks each lookup and fallback
    /// path, throws on the first mismatch and always deletes the folder.
    /// </summary>
    public static void SelfTest()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ecl-map-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            DispatchDefinitions.SelfTest(dir);
            var map = new Map();
            var company = Company.Add(map, null, new Vector3(100, 20, 100));
            company.CityName = "sample_city"; company.CompanyName = "sample_firm";
            company.SpawnPoints.Add(new Vector3(110,20,120), Quaternion.Identity, CompanyDepotType.Load, CompanyUnloadDifficulty.Easy);
            // A yaw of 0.7 gives a quaternion W of cos(0.35). With two spots, only this one is an
            // unload spot, so position X must be 150.
            company.SpawnPoints.Add(new Vector3(150,20,130), Quaternion.CreateFromYawPitchRoll(.7f,0,0), CompanyDepotType.Unload, CompanyUnloadDifficulty.Easy);
            map.Save(dir, "europe", true);
            var request = new Request("ETS2","sample_city","sample_firm",[]);
            var destination = Resolve(request, new DiskFileSystem(), Path.Combine(dir,"europe"));
            if (destination.position[0] != 150 || destination.position[1] != 20 || Math.Abs(destination.rotation[0] - Math.Cos(.35)) > .001)
                throw new Exception("Wrong parking point/rotation.");
            var writer = new HashFsV2Writer();
            foreach (var file in Directory.GetFiles(Path.Combine(dir,"europe"),"*",SearchOption.AllDirectories))
                writer.Add(File.ReadAllBytes(file), "/map/" + Path.GetRelativePath(dir, file).Replace('\\','/'));
            writer.Save(Path.Combine(dir, "base.scs"));
            using (var archive = HashFsReader.Open(Path.Combine(dir, "base.scs")))
            {
                var fromArchive = Resolve(request, new AssetLoader(new IFileSystem[] { archive }), "/map/europe");
                if (fromArchive.position[0] != 150 || fromArchive.position[2] != 130) throw new Exception("HashFS lookup failed.");
                if (!InspectMod(archive).Any(p => p.StartsWith("map/europe/") && p.EndsWith(".base"))) throw new Exception("Map file missing from mod inventory.");
            }
            foreach (var v2 in new[] { false, true })
            {
                HashFsWriterBase archiveWriter = v2 ? new HashFsV2Writer() : new HashFsV1Writer();
                archiveWriter.Add(new byte[] { 1 }, "/def/vehicle/trailer_owned/sample/paint_job/ecl.sii");
                archiveWriter.Add(new byte[] { 2 }, "/vehicle/trailer_owned/sample/ecl.mat");
                var file = Path.Combine(dir, "mod.scs");
                archiveWriter.Save(file);
                using var archive = HashFsReader.Open(file);
                if (InspectMod(archive).Length != 2) throw new Exception("Incomplete cosmetic mod inventory.");
                // Adds an entry under a hashed path that no directory listing names. InspectMod
                // must reject it, for both archive versions.
                archive.Entries[archive.HashPath("/hidden")] = archive.Entries.Values.First();
                var rejected = false;
                try { InspectMod(archive); } catch (InvalidDataException) { rejected = true; }
                if (!rejected) throw new Exception("Unlisted HashFS entry accepted.");
            }
            var wrongCompany = false;
            try { Resolve(request with { company = "absent" }, new DiskFileSystem(), Path.Combine(dir, "europe")); }
            catch (InvalidDataException) { wrongCompany = true; }
            if (!wrongCompany) throw new Exception("Wrong company accepted.");
            company.SpawnPoints.Add(new Vector3(140,20,140), Quaternion.Identity, CompanyDepotType.Unload, CompanyUnloadDifficulty.Easy);
            // Two easy unload spots now exist at X 150 and 140. The sort must pick 140.
            var firstSpot = Select(request, company); // no neighbours: own easy-unload must win
            if (firstSpot.position[0] != 140 || firstSpot.source != "map_easy_unload") throw new Exception("Several easy unloading points not resolved deterministically.");

            // When own company has no unload spots, fall back to neighbour's easy unload
            company.SpawnPoints.Clear();
            company.SpawnPoints.Add(new Vector3(1,2,3), Quaternion.Identity, CompanyDepotType.Load, CompanyUnloadDifficulty.Easy);
            var nearNeighbour = Company.Add(map, null, new Vector3(300,20,300));
            nearNeighbour.CityName = "sample_city"; nearNeighbour.CompanyName = "near_firm";
            nearNeighbour.SpawnPoints.Add(new Vector3(310,20,310), Quaternion.Identity, CompanyDepotType.Unload, CompanyUnloadDifficulty.Easy);
            var farNeighbour = Company.Add(map, null, new Vector3(9000,20,9000));
            farNeighbour.CityName = "sample_city"; farNeighbour.CompanyName = "far_firm";
            farNeighbour.SpawnPoints.Add(new Vector3(9010,20,9010), Quaternion.Identity, CompanyDepotType.Unload, CompanyUnloadDifficulty.Easy);
            // The far neighbour is listed first, so this passes only if the distance ordering
            // picks the near one at X 310.
            var fromNeighbour = Select(request, company, [farNeighbour, nearNeighbour]);
            if (fromNeighbour.position[0] != 310 || fromNeighbour.source != "map_city_unload" || fromNeighbour.company != "sample_firm") throw new Exception("Neighbour unloading point not used.");

            // Last resort: non-unload spot at target company
            var atOwn = Select(request, company);
            if (atOwn.position[0] != 1 || atOwn.source != "map_load_spot") throw new Exception("Loading spot fallback missing.");

            // No suitable spot anywhere
            company.SpawnPoints.Clear();
            var noSpot = false;
            try { Select(request, company); }
            catch (InvalidDataException) { noSpot = true; }
            if (!noSpot) throw new Exception("Company without any spot accepted.");
            Console.WriteLine("Map reader self-test passed: binary sector and HashFS v2 archive, city/company match, unloading selection, XYZ/quaternion, several spots, neighbour and loading-spot fallback.");
        }
        finally { Directory.Delete(dir, true); }
    }
}

/// <summary>
/// Property names are lowercase so they match the request's JSON field names, which JsonSerializer
/// compares case-sensitively by default.
/// </summary>
sealed record Request(string game, string city, string company, string[] archives);
/// <summary>
/// Position is X, Y, Z. Rotation is W, X, Y, Z. Source records which fallback step in Select
/// produced the node.
/// </summary>
sealed record Destination(string game, string city, string company, double[] position, double[] rotation, string source);
