// Stand-in for TruckLib, which no package registry serves: file systems that the reader reads through.
namespace TruckLib;

public interface IFileSystem
{
    bool FileExists(string path);

    byte[] ReadAllBytes(string path);

    /// <summary>
    /// Full paths of the files directly in the directory; a directory that is not there gives none.
    /// </summary>
    string[] GetFiles(string directory);
}

public class DiskFileSystem : IFileSystem
{
    public bool FileExists(string path) => File.Exists(path);

    public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);

    public string[] GetFiles(string directory) => Directory.Exists(directory) ? Directory.GetFiles(directory) : [];
}

/// <summary>
/// Reads through several file systems at once; the first one that holds a path wins.
/// </summary>
public class AssetLoader(IFileSystem[] fileSystems) : IFileSystem
{
    public bool FileExists(string path) => fileSystems.Any(fs => fs.FileExists(path));

    public byte[] ReadAllBytes(string path) =>
        (fileSystems.FirstOrDefault(fs => fs.FileExists(path)) ?? throw new FileNotFoundException($"File not found: {path}", path))
            .ReadAllBytes(path);

    public string[] GetFiles(string directory) => fileSystems.SelectMany(fs => fs.GetFiles(directory)).Distinct().ToArray();
}
