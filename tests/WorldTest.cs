using System;
using System.IO;
using System.Linq;
using BepInEx;
using GroupRecipesWithPopups.Example;
using Xunit;

// The stand-ins' static instances (the game's, the settings path, standard output) are shared: no parallel runs.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GroupRecipesWithPopups.Tests;

/// <summary>Each test runs its worlds in a settings folder of its own.</summary>
public abstract class WorldTest : IDisposable
{
    protected static readonly string[] Game =
        [Line("Material", "Wood"), Line("Material", "Stone"), Line("Recipe", "Club"), Line("Piece", "Wall"), Line("Station", "Forge")];

    protected WorldTest()
    {
        Paths.ConfigPath = Directory.CreateTempSubdirectory("grwp-").FullName;
    }

    public void Dispose() => Directory.Delete(Paths.ConfigPath, true);

    protected static string Line(string kind, string key, int level = 0) => kind + "\t" + key + "\t" + level;

    /// <summary>Writes settings into the plug-in's settings file before it loads.</summary>
    protected static void Settings(string text) =>
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg"), text);

    /// <summary>What <paramref name="peer"/> printed, without the clock and the peer's name.</summary>
    protected static string[] Said(Host host, Peer peer) =>
        host.Lines.Where(line => line.Contains("s " + peer.Name + "] ")).Select(line => line.Substring(line.IndexOf("] ") + 2)).ToArray();

    /// <summary>The host's clock when <paramref name="peer"/> printed each line that contains <paramref name="text"/>.</summary>
    protected static float[] TimesOf(Host host, Peer peer, string text) =>
        host.Lines.Where(line => line.Contains("s " + peer.Name + "] ") && line.Contains(text))
            .Select(line => float.Parse(line.Substring(1, line.IndexOf('s') - 1), System.Globalization.CultureInfo.InvariantCulture)).ToArray();
}
