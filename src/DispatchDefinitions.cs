/*
 * Builds a catalogue of game definition files and German locale tables from HashFS archives and
 * returns it as an object with a version, text files and base64 locale bytes. Read first walks
 * each definition archive in order, keeping the first copy of each relevant path, and then follows
 * @include lines through an AssetLoader, allowing only targets that resolve under /def/.
 * ReadLocales then gathers /locale/de_de tables from the same archives plus any optional locale
 * archives, under fixed count and byte limits, and swallows their errors. ReadArchives opens files
 * by path and treats any named locale.scs as optional. SelfTest and LocaleSelfTest write sample
 * archives under a caller-given directory and throw if any expected result differs.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TruckLib;
using TruckLib.HashFs;

static class DispatchDefinitions
{
    /// <summary>
    /// Every archive is written as a file under root, so the caller must pass a writable directory;
    /// existing files with the same names are overwritten.
    /// </summary>
    public static void SelfTest(string root)
    {
        // The base layer is written in HashFS v2 and the overlay in v1, so one run exercises both
        // reader formats.
        var low = Path.Combine(root, "definitions-low.scs");
        var writer = new HashFsV2Writer();
        writer.Add("city_data : city.sample { city_name: \"Original\" }"u8.ToArray(), "/def/city/sample.sii");
        // Both includes are relative to /def/vehicle/trailer_defs/, so the first resolves to
        // /def/vehicle/trailer_owned/sample/capacity.sui even though trailer_owned is never
        // scanned.
        writer.Add("trailer_def : trailer_def.sample { @include \"../trailer_owned/sample/capacity.sui\" @include \"../trailer/sample/accessory/economy.sui\" }"u8.ToArray(), "/def/vehicle/trailer_defs/sample.sii");
        writer.Add("volume: 80"u8.ToArray(), "/def/vehicle/trailer_owned/sample/capacity.sui");
        writer.Add("chassis_mass: 5000"u8.ToArray(), "/def/vehicle/trailer_owned/sample/mass.sui");
        writer.Add("trailer : trailer.sample { accessories: 0 }"u8.ToArray(), "/def/vehicle/trailer/sample.sui");
        // This file sits under an accessory directory, which the scan skips, so it enters the
        // catalogue only through the include above; the check for "1000" proves that.
        writer.Add("body_mass: 1000"u8.ToArray(), "/def/vehicle/trailer/sample/accessory/economy.sui");
        const string payloadPath = "/def/vehicle/trailer/truck_transporter/accessory/body.sii";
        // The accessory file is never scanned, so its includes of files absent from every archive
        // must never be followed; the check below requires the path to be missing from the result.
        const string payload = "accessory_trailer_body_data : .body { @include \"/def/vehicle/trailer_owned/scs.lowboy/body/cargo_custom_loads.sui\" } @include \"/def/vehicle/trailer_owned/scs.lowboy/body/cargo_custom_load_data.sui\"";
        writer.Add(Encoding.UTF8.GetBytes(payload), payloadPath);
        // Its include points outside /def/ and would make Read throw if this accessory
        // subdirectory were walked.
        writer.Add("@include \"/outside/unused.sui\""u8.ToArray(), "/def/vehicle/trailer/truck_transporter/accessory/nested/visual.sui");
        // Top-level files such as /def/city.sii do not match Relevant, which needs a slash after
        // the category name, so their includes of non-/def paths must stay unread.
        foreach (var irrelevant in new[] { "/def/city.custom.sii", "/def/city.sii", "/def/company.custom.sii", "/def/cargo.custom.sii", "/def/vehicle/trailer_storage.custom.sii", "/def/vehicle/trailer_defs.custom.sii" })
            writer.Add("SiiNunit {\n@include \"/outside/not_catalog.sii\"\n}"u8.ToArray(), irrelevant);
        writer.Add(new byte[] { 1, 2, 3 }, "/vehicle/irrelevant.pmd");
        writer.Save(low);

        var overlay = Path.Combine(root, "definitions-high.scs");
        var overlayWriter = new HashFsV1Writer();
        // Each include here sits in a block, hash or line comment and must be ignored, while the
        // same markers inside the quoted city name must survive comment stripping.
        overlayWriter.Add("/*\n@include \"/outside/block-comment.sii\"\n*/\n# @include \"/outside/hash-comment.sii\"\n// @include \"/outside/line-comment.sii\"\ncity_data : city.sample { city_name: \"Overlay // # /* text */\" }"u8.ToArray(), "/def/city/sample.sii");
        // The relative include resolves to /def/vehicle/trailer_owned/sample/mass.sui, which
        // exists only in the base layer, so an included file can pull in data from a lower
        // archive.
        overlayWriter.Add("volume: 90 @include \"mass.sui\""u8.ToArray(), "/def/vehicle/trailer_owned/sample/capacity.sui");
        overlayWriter.Add(Encoding.UTF8.GetBytes(payload), payloadPath);
        var germanTable = Encoding.UTF8.GetBytes("localization_db : .localization { key[]: \"cn_test\" val[]: \"Bremsbeläge\" }");
        overlayWriter.Add(germanTable, "/locale/de_de/local.sii");
        // The three leading bytes are the encoded-table marker; the test only checks that the
        // first byte comes back, because ReadLocales stores raw bytes before it tries to decode
        // them.
        overlayWriter.Add(new byte[] { 0x33, 0x6E, 0x4B, 0x01, 0x00, 0xFF, 0x00, 0x80, 0xFF }, "/locale/de_de/local.override.sii");
        // Only /locale/de_de/ paths are gathered, so this English table must not show up.
        overlayWriter.Add("ignored"u8.ToArray(), "/locale/en_us/local.sii");
        overlayWriter.Save(overlay);

        using var highReader = HashFsReader.Open(overlay);
        using var lowReader = HashFsReader.Open(low);
        // The overlay comes first, so its copy of every path wins over the base archive.
        using var data = Document(Read([highReader, lowReader]));
        var files = data.RootElement.GetProperty("files");
        // The expected six are the city file, the trailer_defs file and trailer/sample.sui from
        // the scan, plus economy.sui, capacity.sui and mass.sui from includes.
        if (files.EnumerateObject().Count() != 6 ||
            !files.GetProperty("/def/city/sample.sii").GetString()!.Contains("Overlay // # /* text */") ||
            !files.TryGetProperty("/def/vehicle/trailer_defs/sample.sii", out _) ||
            !files.TryGetProperty("/def/vehicle/trailer/sample.sui", out _) ||
            files.TryGetProperty(payloadPath, out _) ||
            !files.GetProperty("/def/vehicle/trailer/sample/accessory/economy.sui").GetString()!.Contains("1000") ||
            !files.GetProperty("/def/vehicle/trailer_owned/sample/capacity.sui").GetString()!.Contains("volume: 90") ||
            !files.GetProperty("/def/vehicle/trailer_owned/sample/mass.sui").GetString()!.Contains("5000"))
            throw new Exception("Definition overlay/include traversal failed.");

        var locales = data.RootElement.GetProperty("locales");
        // Two entries are expected because no separate locale archive is passed, so the tables
        // come only from the overlay's de_de files.
        if (locales.EnumerateObject().Count() != 2 ||
            !germanTable.SequenceEqual(Convert.FromBase64String(locales.GetProperty("/locale/de_de/local.sii").GetString()!)) ||
            Convert.FromBase64String(locales.GetProperty("/locale/de_de/local.override.sii").GetString()!)[0] != 0x33)
            throw new Exception("German locale collection changed bytes or included another language.");

        // The absolute path fails the /def/ prefix test and the relative one climbs above the root
        // from /def/cargo/, so both must raise the same InvalidDataException message.
        foreach (var escapingInclude in new[] { "/outside/active.sii", "../../../outside/active.sii" })
        {
            // A fresh file name on each pass keeps the second archive from overwriting the first
            // while a reader may still hold it.
            var invalid = Path.Combine(root, $"definitions-invalid-{Guid.NewGuid():N}.scs");
            var escapingWriter = new HashFsV2Writer();
            escapingWriter.Add(Encoding.UTF8.GetBytes($"cargo_data : cargo.sample {{ @include \"{escapingInclude}\" }}"), "/def/cargo/sample.sii");
            escapingWriter.Save(invalid);
            using var invalidReader = HashFsReader.Open(invalid);
            var rejected = false;
            try { Read([invalidReader]); }
            catch (InvalidDataException ex) when (ex.Message == "Include außerhalb der Definitionen.") { rejected = true; }
            if (!rejected) throw new Exception("Active include outside definition overlay accepted.");
        }

        var missingRequired = Path.Combine(root, "definitions-required-missing.scs");
        var requiredWriter = new HashFsV2Writer();
        // The target is missing from every archive, so AssetLoader must fail with
        // FileNotFoundException instead of the include being skipped.
        requiredWriter.Add("trailer_def : trailer_def.required { @include \"../trailer/sample/accessory/required.sui\" }"u8.ToArray(), "/def/vehicle/trailer_defs/required.sii");
        requiredWriter.Save(missingRequired);
        using (var requiredReader = HashFsReader.Open(missingRequired))
        {
            var rejected = false;
            try { Read([requiredReader]); }
            catch (FileNotFoundException) { rejected = true; }
            if (!rejected) throw new Exception("Required economy include was silently skipped.");
        }

        LocaleSelfTest(root, low);

        Console.WriteLine("Dispatch definition self-test passed: HashFS v1/v2, ATS custom-load accessory exclusion, required accessory includes, missing required files, custom catalogue exclusion, comments, inline/nested includes, overlay precedence and active include bounds.");
    }

    private static JsonDocument Document(object value) =>
        JsonDocument.Parse(JsonSerializer.Serialize(value));

    private static void LocaleSelfTest(string root, string definitions)
    {
        using var definitionReader = HashFsReader.Open(definitions);
        // This catalogue, built from the base archive alone, is the reference that each later run
        // must reproduce exactly, so optional locale data never changes the definitions.
        using var baseDocument = Document(Read([definitionReader]));
        var filesJson = baseDocument.RootElement.GetProperty("files").GetRawText();
        var germanBytes = Encoding.UTF8.GetBytes("localization_db : .localization { @include \"shared/names.sui\" }");
        // This table includes a sibling file that includes local.sii back, an English file, a /def
        // file, and an @include that sits only inside a quoted value; only the first should be
        // followed.
        var translationBytes = Encoding.UTF8.GetBytes("key[]: \"cn_test\" val[]: \"Bremsbeläge\"\n@include \"../extra.sui\"\n@include \"../../en_us/secret.sui\"\n@include \"/def/cargo/ignored.sui\"\nkey[]: \"ui_help\" val[]: \"@include \\\"quoted.sui\\\"\"");
        // The encoded copy has a six-byte header: the marker, version 1 at index 3, byte 4 left
        // zero and the key seed 0xFE at index 5, followed by the payload XORed the same way
        // LocaleText undoes it.
        var crypted = new byte[germanBytes.Length + 6];
        crypted[0] = 0x33; crypted[1] = 0x6E; crypted[2] = 0x4B; crypted[3] = 1; crypted[5] = 0xFE;
        for (var i = 0; i < germanBytes.Length; i++)
        {
            var key = (0xFE + i) & 0xFF;
            crypted[i + 6] = (byte)(germanBytes[i] ^ ((key << 5 ^ key << 3 ^ key ^ 0xF8) & 0xFF));
        }
        foreach (var v2 in new[] { false, true })
        {
            var path = Path.Combine(root, "locale-test-" + v2 + ".scs");
            HashFsWriterBase archiveWriter = v2 ? new HashFsV2Writer() : new HashFsV1Writer();
            archiveWriter.Add(crypted, "/locale/de_de/local.sii");
            archiveWriter.Add(translationBytes, "/locale/de_de/shared/names.sui");
            archiveWriter.Add("key[]: \"cn_extra\" val[]: \"Elektrokabel\"\n@include \"local.sii\""u8.ToArray(), "/locale/de_de/extra.sui");
            // These files exist but must never be read; each is reachable only through an include
            // that must be refused or through directory listing.
            foreach (var escaped in new[] { "/locale/en_us/secret.sui", "/def/cargo/ignored.sui", "/locale/de_de/shared/quoted.sui" })
                archiveWriter.Add("must not be read"u8.ToArray(), escaped);
            archiveWriter.Save(path);
            using var reader = HashFsReader.Open(path);
            // For the v1 archive, the raw file is patched and saved as locale.scs so that the
            // path-based optional locale route is tested with an archive whose directories cannot
            // be found.
            if (!v2)
            {
                var v1Header = ((HashFsV1Reader)reader).Header;
                var directories = reader.Entries.Where(p => p.Value.IsDirectory).Select(p => p.Key).ToHashSet();
                var rootlessBytes = File.ReadAllBytes(path);
                for (var entry = 0; entry < v1Header.NumEntries; entry++)
                {
                    // Entry records are 32 bytes long, starting at the header's StartOffset, with
                    // the path hash in the first eight bytes.
                    var recordOffset = checked((int)v1Header.StartOffset + entry * 32);
                    var pathHash = BinaryPrimitives.ReadUInt64LittleEndian(rootlessBytes.AsSpan(recordOffset, 8));
                    // Each directory's hash is replaced with entry + 1, so lookups by hash no
                    // longer find any directory, the root included.
                    if (directories.Contains(pathHash))
                        BinaryPrimitives.WriteUInt64LittleEndian(rootlessBytes.AsSpan(recordOffset, 8), (ulong)entry + 1);
                }
                var rootlessDir = Path.Combine(root, "rootless-locale");
                Directory.CreateDirectory(rootlessDir);
                var rootlessPath = Path.Combine(rootlessDir, "locale.scs");
                File.WriteAllBytes(rootlessPath, rootlessBytes);
                using var fileDocument = Document(ReadArchives([rootlessPath, definitions]));
                // With no directories, only the seeded local.sii is found; its include chain adds
                // shared/names.sui and extra.sui, giving three entries.
                if (fileDocument.RootElement.GetProperty("files").GetRawText() != filesJson ||
                    fileDocument.RootElement.GetProperty("locales").EnumerateObject().Count() != 3)
                    throw new Exception("The file-opening path failed with a rootless locale.scs archive.");
            }
            // Removing the root entry in memory makes GetEntry("/") fail on this reader, which is
            // the state the checks below rely on.
            reader.Entries.Remove(reader.HashPath("/"));
            if (reader.HashPath("/") != 11160318154034397263ul)
                throw new Exception("Unexpected root hash in locale regression.");
            var missingExactHash = false;
            try { reader.GetEntry("/"); }
            catch (KeyNotFoundException ex) when (ex.Message.Contains("11160318154034397263")) { missingExactHash = true; }
            if (!missingExactHash) throw new Exception("Missing locale root regression was not reproduced.");
            // With directories still present, the de_de listing would also add shared/quoted.sui
            // as a candidate, so the three-entry and no-quoted.sui check runs only once all
            // directories are removed.
            foreach (var removeDirs in new[] { false, true })
            {
                if (removeDirs)
                    foreach (var directory in reader.Entries.Where(p => p.Value.IsDirectory).Select(p => p.Key).ToArray())
                        reader.Entries.Remove(directory);
                // The damaged reader is passed only as a locale archive, so its errors must be
                // swallowed and the catalogue must match the reference.
                using var document = Document(Read([definitionReader], null, [reader]));
                var locales = document.RootElement.GetProperty("locales");
                if (document.RootElement.GetProperty("files").GetRawText() != filesJson ||
                    !crypted.SequenceEqual(Convert.FromBase64String(locales.GetProperty("/locale/de_de/local.sii").GetString()!)) ||
                    !translationBytes.SequenceEqual(Convert.FromBase64String(locales.GetProperty("/locale/de_de/shared/names.sui").GetString()!)) ||
                    !locales.TryGetProperty("/locale/de_de/extra.sui", out _))
                    throw new Exception("Rootless language archive lost German tables or changed economy definitions.");
                if (removeDirs && (locales.EnumerateObject().Count() != 3 || locales.TryGetProperty("/locale/de_de/shared/quoted.sui", out _)))
                    throw new Exception("Locale includes escaped their language root, followed quoted text or failed to bound a cycle.");
            }
            var brokenRequired = false;
            // Used as a required definition archive, the rootless reader must make Read fail
            // through GetEntry("/") instead of being skipped.
            try { Read([reader, definitionReader]); }
            catch (KeyNotFoundException) { brokenRequired = true; }
            if (!brokenRequired) throw new Exception("An unreadable required archive was silently skipped.");
        }
        var wrongPath = Path.Combine(root, "locale.scs");
        // Three junk bytes under the name locale.scs must be dropped by ReadArchives, leaving the
        // catalogue unchanged and the locales empty.
        File.WriteAllBytes(wrongPath, [1, 2, 3]);
        using (var recovered = Document(ReadArchives([wrongPath, definitions])))
        {
            if (recovered.RootElement.GetProperty("files").GetRawText() != filesJson ||
                recovered.RootElement.GetProperty("locales").EnumerateObject().Any())
                throw new Exception("A damaged optional locale archive blocked or changed the economy catalogue.");
        }

        // An exclusive open fails while any other handle to the file is open, so this line fails
        // if the damaged archive's stream was left undisposed.
        using (var locked = File.Open(wrongPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        var requiredFailed = false;
        var requiredBroken = Path.Combine(root, "required-broken.scs");
        File.WriteAllBytes(requiredBroken, [1, 2, 3]);
        // The broken file is not named locale.scs, so its open error must reach the caller; the
        // filter accepts any of the error kinds listed in OptionalLocaleError.
        try { ReadArchives([definitions, requiredBroken]); }
        catch (Exception ex) when (OptionalLocaleError(ex)) { requiredFailed = true; }
        if (!requiredFailed) throw new Exception("A damaged required archive was silently skipped.");

        var oversizedWriter = new HashFsV2Writer();
        // One byte over the 4,000,000-byte file limit, so local.sii must be skipped while the
        // small override is kept, leaving exactly one locale.
        oversizedWriter.Add(new byte[4_000_001], "/locale/de_de/local.sii");
        oversizedWriter.Add("localization_db : .localization { key[]: \"cn_test\" val[]: \"Bremsklötze\" }"u8.ToArray(), "/locale/de_de/local.override.sii");
        oversizedWriter.Save(wrongPath);
        using (var optionalDocument = Document(ReadArchives([definitions, wrongPath])))
        {
            if (optionalDocument.RootElement.GetProperty("files").GetRawText() != filesJson ||
                optionalDocument.RootElement.GetProperty("locales").EnumerateObject().Count() != 1)
                throw new Exception("Oversized optional translations blocked the catalogue or bypassed byte limits.");
        }

        var overlayPath = Path.Combine(root, "locale-overlay.scs");
        var overlayWriter = new HashFsV1Writer();
        overlayWriter.Add(germanBytes, "/locale/de_de/local.sii");
        overlayWriter.Save(overlayPath);
        // The overlay archive is listed before the v1 test archive written earlier, so its plain
        // local.sii must win over the encoded one.
        using (var overlayReader = HashFsReader.Open(overlayPath))
        using (var baseReader = HashFsReader.Open(Path.Combine(root, "locale-test-False.scs")))
        using (var overlayDocument = Document(Read([definitionReader], null, [overlayReader, baseReader])))
        {
            var translation = overlayDocument.RootElement.GetProperty("locales");
            if (!germanBytes.SequenceEqual(Convert.FromBase64String(translation.GetProperty("/locale/de_de/local.sii").GetString()!)))
                throw new Exception("German archive overlay precedence changed.");
        }
        Console.WriteLine("Locale regression self-test passed: exact missing root hash 11160318154034397263, HashFS v1/v2 with no directories, 3nK nested includes, cycles/foreign and quoted includes, damaged optional archive/closed handles, strict required archives, size bounds and overlay precedence.");
    }

    /// <summary>
    /// Matches paths under the city, company, cargo, trailer_defs and trailer folders of /def/, but
    /// rejects anything below an accessory folder at any depth under trailer, e.g.
    /// /def/vehicle/trailer/sample/accessory/economy.sui.
    /// </summary>
    private static bool Relevant(string path) =>
        Regex.IsMatch(path, "^/def/(?:city/|company/|cargo/|vehicle/trailer_defs/|vehicle/trailer/)") &&
        !Regex.IsMatch(path, "^/def/vehicle/trailer/(?:[^/]+/)*accessory/");

    private static bool GermanLocale(string path) => path.StartsWith("/locale/de_de/", StringComparison.Ordinal);

    /// <summary>
    /// Opens each path and passes the readers to Read; progress first gets each path's index with
    /// an empty string, and the finally block disposes every reader that was opened, even when Read
    /// throws.
    /// </summary>
    public static object ReadArchives(string[] paths, Action<int?, string?>? progress = null)
    {
        var archives = new List<IHashFsReader>();
        var localeArchives = new List<IHashFsReader>();
        var indices = new List<int>();
        try
        {
            for (var i = 0; i < paths.Length; i++)
            {
                progress?.Invoke(i, "");
                // Only a file named exactly locale.scs, ignoring case, is optional; any other path
                // is required, and its open errors propagate.
                var optionalLocale = Path.GetFileName(paths[i]).Equals("locale.scs", StringComparison.OrdinalIgnoreCase);
                try
                {
                    var stream = File.OpenRead(paths[i]);
                    IHashFsReader archive;
                    // If the reader cannot be built, the stream is disposed here, because no
                    // reader exists yet to own it.
                    try { archive = HashFsReader.Open(stream); } catch { stream.Dispose(); throw; }
                    if (optionalLocale) localeArchives.Add(archive);
                    else { archives.Add(archive); indices.Add(i); }
                }
                catch (Exception ex) when (optionalLocale && OptionalLocaleError(ex))
                {
                    // A damaged game locale must not prevent economy, company or cargo reports.
                }
            }
            // Read numbers only the required archives, so its index is mapped back through indices
            // to the caller's path position; a null index, used during include resolution, stays
            // null.
            return Read(archives, (index, path) => progress?.Invoke(index is { } valid ? indices[valid] : null, path), localeArchives);
        }
        finally { foreach (var archive in archives.Concat(localeArchives)) archive.Dispose(); }
    }

    /// <summary>
    /// Lists the error kinds that an optional locale archive or table may raise and still be
    /// ignored; other exceptions always propagate.
    /// </summary>
    private static bool OptionalLocaleError(Exception ex) =>
        ex is IOException or InvalidDataException or UnauthorizedAccessException or KeyNotFoundException or ArgumentException or
            NotSupportedException or IndexOutOfRangeException or OverflowException;

    /// <summary>
    /// Accepts only German locale paths of at most 2048 characters with no backslash, NUL, or
    /// empty, "." or ".." segment after the leading slash, so "/locale/de_de/x/" fails on its
    /// trailing empty segment.
    /// </summary>
    private static bool LocalePath(string path) =>
        GermanLocale(path) && path.Length <= 2048 && !path.Contains('\\') && !path.Contains('\0') &&
        !path.Split('/').Skip(1).Any(p => p is "" or "." or "..");

    private static bool LocaleFile(string path) => LocalePath(path) && (path.EndsWith(".sii") || path.EndsWith(".sui"));

    /// <summary>
    /// Resolves an include the same way Read does, but returns null instead of throwing; from
    /// /locale/de_de/shared/names.sui, "../../en_us/secret.sui" becomes /locale/en_us/secret.sui
    /// and is refused by LocaleFile.
    /// </summary>
    private static string? LocaleDependency(string parent, string raw)
    {
        if (raw.Contains('\\') || raw.Contains('\0')) return null;
        // A relative path is joined to the parent's directory, including its trailing slash.
        var element = raw.StartsWith('/') ? raw : parent[..(parent.LastIndexOf('/') + 1)] + raw;
        var segments = new List<string>();
        foreach (var segment in element.Split('/'))
        {
            if (segment is "" or ".") continue;
            if (segment == "..")
            {
                // A ".." with nothing left to remove would climb above the root, so the include is
                // dropped.
                if (segments.Count == 0) return null;
                segments.RemoveAt(segments.Count - 1);
            }
            else segments.Add(segment);
        }
        element = "/" + string.Join('/', segments);
        return LocaleFile(element) ? element : null;
    }

    /// <summary>
    /// Tables that begin with the three-byte marker must carry version 1 at index 3 and a key seed
    /// at index 5; the payload from index 6 is XORed with a byte derived from (seed + position)
    /// &amp; 0xFF.
    /// </summary>
    private static string LocaleText(byte[] bytes)
    {
        if (bytes.Length >= 3 && bytes[0] == 0x33 && bytes[1] == 0x6E && bytes[2] == 0x4B)
        {
            if (bytes.Length < 6 || bytes[3] != 1) throw new InvalidDataException("Unbekannte Sprachkodierung.");
            var xor = bytes[5];
            // The range expression copies the payload into a new array, so the in-place XOR never
            // changes the caller's buffer.
            bytes = bytes[6..];
            for (var i = 0; i < bytes.Length; i++)
            {
                var key = (xor + i) & 0xFF;
                bytes[i] ^= (byte)((key << 5 ^ key << 3 ^ key ^ 0xF8) & 0xFF);
            }
        }
        // Strict UTF-8 decoding throws on invalid bytes; that error is an ArgumentException, which
        // ReadLocales ignores.
        return new UTF8Encoding(false, true).GetString(bytes);
    }

    /// <summary>
    /// Runs in two phases: a bounded walk of each archive's /locale/de_de tree collects candidate
    /// file names, then a queue reads each candidate and adds the includes it finds; the result
    /// maps paths to base64 of the raw bytes.
    /// </summary>
    private static SortedDictionary<string, string> ReadLocales(IHashFsReader[] archives)
    {
        var locales = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // These two names are always tried, so tables can still be found when an archive has no
        // usable directory entries.
        var candidates = new SortedSet<string>(StringComparer.Ordinal) { "/locale/de_de/local.sii", "/locale/de_de/local.override.sii" };
        // This counter is shared across all archives, so the 4096 directory visits are a total
        // budget rather than a per-archive one.
        var visited = 0;
        foreach (var archive in archives)
        {
            var stack = new Stack<string>();
            stack.Push("/locale/de_de");
            var seen = new HashSet<string>(StringComparer.Ordinal);
            while (stack.Count > 0 && visited < 4096 && candidates.Count < 4096)
            {
                var d = stack.Pop();
                if (!seen.Add(d)) continue;
                visited++;
                try
                {
                    // Missing, non-directory or oversized directory entries are skipped without
                    // listing them.
                    if (archive.TryGetEntry(d, out var entry) != EntryType.Directory || entry.Size > 4_000_000) continue;
                    var listing = archive.GetDirectoryListing(d, false, true);
                    foreach (var file in listing.Files)
                        if (candidates.Count < 4096 && LocaleFile(file)) candidates.Add(file);
                    foreach (var directory in listing.Subdirectories)
                        if (stack.Count < 4096 && LocalePath(directory)) stack.Push(directory);
                }
                catch (Exception ex) when (OptionalLocaleError(ex)) { }
            }
        }
        // Candidates are queued in ordinal order, and includes found later are appended to the
        // back.
        var queue = new Queue<string>(candidates);
        var attempted = new HashSet<string>(StringComparer.Ordinal);
        long bytesUsed = 0;
        while (queue.Count > 0 && attempted.Count < 4096 && locales.Count < 512)
        {
            var current = queue.Dequeue();
            if (!attempted.Add(current)) continue;
            // Only the first archive that contains the path is used; if its entry is too large, or
            // reading or decoding fails, later archives are not tried for that path.
            foreach (var archive in archives)
            {
                if (archive.TryGetEntry(current, out var entry) == EntryType.NotFound) continue;
                try
                {
                    // With a 4,000,000-byte cap per file and 8,000,000 bytes in total, two
                    // full-size tables fit and a third is refused.
                    if (entry.IsDirectory || entry.Size > 4_000_000 || entry.CompressedSize > 4_000_000 || bytesUsed + entry.Size > 8_000_000) break;
                    var bytes = archive.ReadAllBytes(current);
                    // A read whose length differs from the entry's recorded size is dropped as
                    // well.
                    if (bytes.Length != entry.Size || bytes.Length > 4_000_000 || bytesUsed + bytes.Length > 8_000_000) break;
                    // The raw bytes are stored before decoding, so a table that fails to decode is
                    // still returned; only its includes are lost.
                    locales[current] = Convert.ToBase64String(bytes);
                    bytesUsed += bytes.Length;
                    var text = LocaleText(bytes);
                    // Comments are first replaced by newlines; then quoted strings match the first
                    // alternative without group 1, so an @include that appears only inside a value
                    // is never followed.
                    foreach (Match match in LocaleIncludes.Matches(Comments.Replace(text, m => m.Value.StartsWith('"') ? m.Value : "\n")))
                        if (match.Groups[1].Success && LocaleDependency(current, match.Groups[1].Value) is { } dependency && candidates.Count < 4096 && candidates.Add(dependency))
                            queue.Enqueue(dependency);
                }
                catch (Exception ex) when (OptionalLocaleError(ex)) { }
                break;
            }
        }
        return locales;
    }

    private static readonly Regex LocaleIncludes = new("\"(?:\\\\.|[^\"\\\\])*\"|@include\\s+\"([^\"\\r\\n]+)\"");

    private static readonly Regex Comments = new("\"(?:\\\\.|[^\"\\\\])*\"|//[^\\n]*|#[^\\n]*|/\\*[\\s\\S]*?\\*/");
    private static readonly Regex Includes = new("@include\\s+\"([^\"\\r\\n]+)\"");

    /// <summary>
    /// Comments become newlines and quoted strings stay intact; Includes then scans the result, so
    /// commented-out includes are never followed.
    /// </summary>
    private static IEnumerable<Match> Dependencies(string text) => Includes.Matches(
        Comments.Replace(text, m => m.Value.StartsWith('"') ? m.Value : "\n"));

    /// <summary>
    /// Fails with InvalidDataException on duplicate paths, size limits, empty catalogues or
    /// includes that leave /def/, and with the loader's exception when an include is missing;
    /// locale problems never make it fail.
    /// </summary>
    public static object Read(
        IEnumerable<IHashFsReader> archives,
        Action<int?, string?>? progress = null,
        IEnumerable<IHashFsReader>? localeArchives = null)
    {
        // The sequence is enumerated again for the loader and the locale pass, so it is
        // materialised once here.
        archives = archives.ToArray();
        var files = new SortedDictionary<string, string>(StringComparer.Ordinal);
        long total = 0;
        var visited = 0;
        var index = -1;
        foreach (var archive in archives)
        {
            index++;
            var stack = new Stack<string>();
            stack.Push("/");
            // This set is per archive, so a path seen twice in one listing throws, while the same
            // path in a later archive is allowed.
            var found = new HashSet<string>();
            while (stack.Count > 0)
            {
                var path = stack.Pop();
                progress?.Invoke(index, path);
                if (!found.Add(path)) throw new InvalidDataException("Doppelter Definitionspfad.");
                // The counter runs across all archives, so the 500,000 cap is a total limit.
                if (++visited > 500000) throw new InvalidDataException("Zu viele Definitionsdateien.");
                // A missing root makes this throw, so a required archive without a root entry
                // always fails the read.
                var entry = archive.GetEntry(path);
                if (entry.IsDirectory)
                {
                    if (entry.Size > 8_000_000) throw new InvalidDataException("Definitionsverzeichnis zu groß.");
                    var listing = archive.GetDirectoryListing(path, false, true);
                    foreach (var child in listing.Subdirectories)
                        if (child == "/def" || child == "/def/vehicle" || Relevant(child + "/")) stack.Push(child);
                    foreach (var file in listing.Files)
                        if (Relevant(file) && (file.EndsWith(".sii") || file.EndsWith(".sui"))) stack.Push(file);
                }
                else if (!files.ContainsKey(path))
                {
                    if (entry.Size > 2_000_000) throw new InvalidDataException("Definitionsdatei zu groß.");
                    var raw = archive.ReadAllBytes(path);
                    total += raw.Length;
                    // The byte total is shared with the include phase below, so scanned and
                    // included files together stay within 48,000,000 bytes.
                    if (total > 48_000_000 || files.Count > 100000) throw new InvalidDataException("Definitionskatalog zu groß.");
                    files[path] = new UTF8Encoding(false, true).GetString(raw);
                }
            }
        }
        if (files.Count == 0) throw new InvalidDataException("Keine Spieldefinitionen gefunden.");
        var loader = new AssetLoader(archives.Cast<IFileSystem>().ToArray());
        // Included files are also enqueued, so includes nested at any depth are resolved.
        var queue = new Queue<string>(files.Keys);
        while (queue.Count > 0)
        {
            var path = queue.Dequeue();
            progress?.Invoke(null, path);
            foreach (Match match in Dependencies(files[path]))
            {
                var raw = match.Groups[1].Value;
                if (raw.Contains('\\') || raw.Contains('\0')) throw new InvalidDataException("Ungültiger Include-Pfad.");
                var element = raw.StartsWith('/') ? raw : path[..(path.LastIndexOf('/') + 1)] + raw;
                var segments = new List<string>();
                foreach (var segment in element.Split('/'))
                {
                    if (segment is "" or ".") continue;
                    if (segment == "..")
                    {
                        // Climbing above the root has the same message as a non-/def target, so
                        // both escape forms are reported alike.
                        if (segments.Count == 0) throw new InvalidDataException("Include außerhalb der Definitionen.");
                        segments.RemoveAt(segments.Count - 1);
                    }
                    else segments.Add(segment);
                }
                element = "/" + string.Join('/', segments);
                if (!element.StartsWith("/def/")) throw new InvalidDataException("Include außerhalb der Definitionen.");
                // Files already in the catalogue, whether scanned or included earlier, are
                // skipped, which also stops include cycles.
                if (files.ContainsKey(element)) continue;
                progress?.Invoke(null, element);
                var includedBytes = loader.ReadAllBytes(element);
                total += includedBytes.Length;
                if (includedBytes.Length > 2_000_000 || total > 48_000_000 || files.Count >= 100000) throw new InvalidDataException("Include-Daten zu groß.");
                files[element] = new UTF8Encoding(false, true).GetString(includedBytes);
                queue.Enqueue(element);
            }
        }
        // Definition archives come first, so their locale files take precedence over those in
        // separate locale archives.
        var locales = ReadLocales(archives.Concat(localeArchives ?? []).ToArray());
        return new { version = 1, files, locales };
    }
}
