/*
 * BepInEx entry point. Awake publishes the logger and settings as statics, then adds SyncDriver to
 * the plugin's GameObject. WarnOnce logs each key's message at most once per process.
 */
using System;
using BepInEx;
using BepInEx.Logging;

namespace GroupRecipesWithPopups;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "renratra.GroupRecipesWithPopups";
    public const string PluginName = "GroupRecipes with Popups";
    public const string PluginVersion = "1.0.2";

    internal static ManualLogSource Log { get; private set; }
    internal static ModSettings Settings { get; private set; }

    /// <summary>Ugyanahhoz a hibához ne csörögjön a napló minden másodpercben.</summary>
    internal static void WarnOnce(string key, string message)
    {
        // HashSet.Add returns false for a key already seen. The key is marked even while Log is
        // null, so that warning is then never logged.
        if (WarnedKeys.Add(key))
        {
            Log?.LogWarning(message);
        }
    }

    private static readonly System.Collections.Generic.HashSet<string> WarnedKeys =
        new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

    private void Awake()
    {
        Log = Logger;
        Settings = new ModSettings(Config);
        gameObject.AddComponent<SyncDriver>();
        Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
    }
}
