using System.IO;
using System.Linq;
using Xunit;

// The engine and game stand-ins keep global state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the host program in-process, on the repository's GameData or on a copy whose settings differ.</summary>
static class TestHost
{
    public static readonly string RepositoryRoot = Host.FindRepositoryRoot();
    static string copiedRoot;

    // A new host resets the engine, so the previous copy is no longer read; the last goes at exit.
    static TestHost() { System.AppDomain.CurrentDomain.ProcessExit += (sender, e) => RemoveCopy(); }

    static void RemoveCopy()
    {
        if (copiedRoot != null && Directory.Exists(copiedRoot)) Directory.Delete(copiedRoot, true);
        copiedRoot = null;
    }

    /// <summary>A host on a game root whose settings.cfg has these "key = value" lines changed.</summary>
    public static Host Start(params string[] settings)
    {
        RemoveCopy();
        if (settings.Length == 0) return new Host(RepositoryRoot);
        string root = copiedRoot = Path.Combine(Path.GetTempPath(), "entitytracker-" + Path.GetRandomFileName());
        foreach (string file in Directory.GetFiles(Path.Combine(RepositoryRoot, "GameData"), "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(root, Path.GetRelativePath(RepositoryRoot, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        string cfg = Path.Combine(root, "GameData", "Kraken's Kreations", "settings.cfg");
        var lines = File.ReadAllLines(cfg).ToList();
        foreach (string setting in settings)
        {
            string key = setting.Split('=')[0].Trim();
            lines.RemoveAll(l => l.Split('=')[0].Trim() == key);
            lines.Add(setting);
        }
        File.WriteAllLines(cfg, lines);
        return new Host(root);
    }
}
