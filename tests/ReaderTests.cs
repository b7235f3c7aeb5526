/*
 * Drives the built EclMapReader.dll as a child dotnet process. Each test packs its inputs into
 * HashFS archives in a temporary folder. It then either sends a JSON request on standard input or
 * passes a mode switch such as --inspect-mod. Afterwards it checks the exit code, the JSON on
 * standard output and the text on standard error. Run is the only way into the program here, and
 * Archive and Request build its inputs; every failure tested here must end with exit code 2.
 */
using System.Diagnostics;
using System.Numerics;
using System.Text;
using System.Text.Json;
using TruckLib.HashFs;
using TruckLib.ScsMap;
using Xunit;

/// <summary>
/// Each test runs the built program in its own process, as it is used, with its archives made by
/// the stand-in's writers.
/// </summary>
public sealed class ReaderTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, which Dispose
    /// removes with everything in it.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("ecl-reader-tests-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private static (int Exit, string Output, string Error) Run(string input, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "EclMapReader.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        process.StandardInput.Write(input);
        // Closing standard input ends the request, so the program reaches end of input even when
        // the input is empty, as in the mode-switch tests.
        process.StandardInput.Close();
        // Standard error is read in the background while standard output is drained, so a child
        // that fills its error pipe cannot stall while this side waits on output.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    /// <summary>
    /// Stores each text as UTF-8 under its path in a version 2 archive and returns the archive's
    /// full path.
    /// </summary>
    private string Archive(string name, params (string Path, string Text)[] files)
    {
        var writer = new HashFsV2Writer();
        foreach (var (path, text) in files) writer.Add(Encoding.UTF8.GetBytes(text), path);
        var file = Path.Combine(dir, name);
        writer.Save(file);
        return file;
    }

    /// <summary>
    /// Serializes to {"game":"ETS2","city":"berlin","company":"tradeaux","archives":[...]}, with
    /// the archive paths as given.
    /// </summary>
    private static string Request(params string[] archives) =>
        JsonSerializer.Serialize(new { game = "ETS2", city = "berlin", company = "tradeaux", archives });

    [Fact]
    public void StartPositionIsTheCompanysEasyUnloadSpot()
    {
        var map = new Map();
        // Position (5000, 10, -3000) lies in sector (1, -1), since 5000 / 4000 floors to 1 and
        // -3000 / 4000 to -1, so the map saves one file, sec+0001-0001.base.
        var company = Company.Add(map, null, new Vector3(5000, 10, -3000));
        company.CityName = "berlin"; company.CompanyName = "tradeaux";
        // Both spawn points are easy, but only the second is an unload point, and that is the one
        // the output must name.
        company.SpawnPoints.Add(new Vector3(5010, 11, -3020), Quaternion.Identity, CompanyDepotType.Load, CompanyUnloadDifficulty.Easy);
        company.SpawnPoints.Add(new Vector3(5030, 12, -3040), new Quaternion(0, 0.6f, 0, 0.8f), CompanyDepotType.Unload, CompanyUnloadDifficulty.Easy);
        map.Save(dir, "europe", true);
        var writer = new HashFsV2Writer();
        foreach (var file in Directory.GetFiles(Path.Combine(dir, "europe")))
            writer.Add(File.ReadAllBytes(file), "/map/europe/" + Path.GetFileName(file));
        var archive = Path.Combine(dir, "base.scs");
        writer.Save(archive);

        var (exit, output, _) = Run(Request(archive));

        Assert.Equal(0, exit);
        using var destination = JsonDocument.Parse(output);
        Assert.Equal([5030, 12, -3040], destination.RootElement.GetProperty("position").EnumerateArray().Select(v => v.GetDouble()));
        // Quaternion(0, 0.6f, 0, 0.8f) has W = 0.8, so the expected order is W, X, Y, Z. Each
        // value is cast back to float because 0.6f widened to double is not exactly 0.6.
        Assert.Equal([0.8f, 0, 0.6f, 0], destination.RootElement.GetProperty("rotation").EnumerateArray().Select(v => (float)v.GetDouble()));
        Assert.Equal("map_easy_unload", destination.RootElement.GetProperty("source").GetString());

        var (absentExit, _, error) = Run(Request(archive).Replace("tradeaux", "absent"));
        Assert.Equal(2, absentExit);
        Assert.StartsWith("Startposition konnte nicht ermittelt werden: ", error);
    }

    [Fact]
    public void InspectModListsEveryFile()
    {
        var archive = Archive("mod.scs", ("/def/vehicle/paint.sii", "paint"), ("/vehicle/ecl.mat", "material"));

        var (exit, output, _) = Run("", "--inspect-mod", archive);

        Assert.Equal(0, exit);
        using var result = JsonDocument.Parse(output);
        Assert.True(result.RootElement.GetProperty("ok").GetBoolean());
        // Only the two files may appear, not the directory listings the writer adds, and without
        // their leading slash. Order keeps the check independent of output order.
        Assert.Equal(["def/vehicle/paint.sii", "vehicle/ecl.mat"], result.RootElement.GetProperty("paths").EnumerateArray().Select(p => p.GetString()).Order());
    }

    [Fact]
    public void DispatchDefinitionsGiveCatalogueAndGermanLocale()
    {
        // /def/city.sii sits beside the city folder and must be left out; only the berlin file
        // under /def/city/ is expected.
        var definitions = Archive("def.scs", ("/def/city/berlin.sii", "city_data : city.berlin {}"), ("/def/city.sii", "ignored"));
        var locale = Archive("locale.scs", ("/locale/de_de/local.sii", "key[]: \"cn_test\" val[]: \"Bremsbeläge\""), ("/locale/en_us/local.sii", "ignored"));

        var (exit, output, _) = Run(Request(definitions, locale), "--dispatch-definitions");

        Assert.Equal(0, exit);
        using var result = JsonDocument.Parse(output);
        var file = Assert.Single(result.RootElement.GetProperty("files").EnumerateObject());
        Assert.Equal(("/def/city/berlin.sii", "city_data : city.berlin {}"), (file.Name, file.Value.GetString()));
        // Only the de_de file may appear. Its contents come back as Base64, so the umlaut is
        // checked byte for byte after UTF-8 decoding.
        var german = Assert.Single(result.RootElement.GetProperty("locales").EnumerateObject());
        Assert.Equal("/locale/de_de/local.sii", german.Name);
        Assert.Equal("key[]: \"cn_test\" val[]: \"Bremsbeläge\"", Encoding.UTF8.GetString(Convert.FromBase64String(german.Value.GetString()!)));
    }

    [Fact]
    public void DispatchDefinitionsReportAMissingArchiveWithoutItsFolder()
    {
        var (exit, output, error) = Run(Request(Path.Combine(dir, "missing.scs")), "--dispatch-definitions");

        Assert.Equal(2, exit);
        Assert.Equal("", output);
        // Standard error must hold exactly one non-empty line, a JSON report that names the phase
        // and only the archive's file name, with the temporary folder kept out of the message.
        using var report = JsonDocument.Parse(Assert.Single(error.Split('\n', StringSplitOptions.RemoveEmptyEntries)));
        Assert.False(report.RootElement.GetProperty("ok").GetBoolean());
        var details = report.RootElement.GetProperty("error");
        Assert.Equal("open_archive", details.GetProperty("phase").GetString());
        Assert.Equal("missing.scs", details.GetProperty("archive").GetString());
        Assert.DoesNotContain(dir, details.GetProperty("message").GetString());
    }

    [Fact]
    public void SelfTestPasses()
    {
        var (exit, output, _) = Run("", "--self-test");

        Assert.Equal(0, exit);
        // Exactly three output lines must report a passed self-test.
        Assert.Equal(3, output.Split('\n').Count(line => line.Contains(" self-test passed: ")));
    }
}
