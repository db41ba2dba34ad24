namespace GroupRecipesWithPopups.Game;

using System;
using System.Collections.Generic;
using System.Reflection;

// Reflection access to Player's knowledge sets.
//
// Most of it is reflection on the game's non-public fields and methods, by exact names. The fields hold materials and
// recipes/pieces as string sets and stations as a Dictionary<string,int> of levels, so stations get their own path.
// The Player methods AddKnownRecipe, AddKnownPiece and the list refreshes are invoked by reflection as well; the
// direct writes below are the fallback for when those are gone.
//
// Every binding degrades, because reflection on a game's internals is inherently version-fragile: if a piece is
// missing the mod logs once and skips that kind rather than throwing.
internal sealed class PlayerKnowledgeBridge
{
    private const BindingFlags InstanceNonPublic = BindingFlags.Instance | BindingFlags.NonPublic;

    private readonly FieldInfo? _knownMaterial;
    private readonly FieldInfo? _knownRecipes;
    private readonly FieldInfo? _knownStations;
    private readonly MethodInfo? _addKnownRecipe;
    private readonly MethodInfo? _addKnownPiece;
    private readonly MethodInfo? _updateKnownRecipesList;
    private readonly MethodInfo? _updateAvailablePiecesList;

    public PlayerKnowledgeBridge()
    {
        var type = typeof(Player);

        _knownMaterial = FindField(type, "m_knownMaterial");
        _knownRecipes = FindField(type, "m_knownRecipes");
        _knownStations = FindField(type, "m_knownStations");
        _addKnownRecipe = FindMethod(type, "AddKnownRecipe", typeof(Recipe));
        _addKnownPiece = FindMethod(type, "AddKnownPiece", typeof(Piece));
        _updateKnownRecipesList = FindMethod(type, "UpdateKnownRecipesList");
        _updateAvailablePiecesList = FindMethod(type, "UpdateAvailablePiecesList");
    }

    /// <summary>
    /// All three fields must bind. Reading and writing are all or nothing across the kinds.
    /// </summary>
    public bool CanAccessKnowledge => _knownMaterial != null && _knownRecipes != null && _knownStations != null;
    public bool HasAddKnownRecipe => _addKnownRecipe != null;
    public bool HasAddKnownPiece => _addKnownPiece != null;

    // --- Reading ---

    // Everything currently known, as entries the game already has.
    //
    // Station keys carry their level. Recipe keys are passed through GameCatalog so a key known only as a piece is
    // reported as one.
    public bool TryRead(Player player, GameCatalog catalog, List<Core.KnowledgeEntry> sink)
    {
        if (player == null || !CanAccessKnowledge)
        {
            return false;
        }

        // A field that exists but has some other type also gives null here, and the whole read is
        // refused rather than half-filled.
        var materials = _knownMaterial!.GetValue(player) as HashSet<string>;
        var recipes = _knownRecipes!.GetValue(player) as HashSet<string>;
        var stations = _knownStations!.GetValue(player) as Dictionary<string, int>;
        if (materials == null || recipes == null || stations == null)
        {
            return false;
        }

        foreach (var key in materials)
        {
            if (!string.IsNullOrEmpty(key))
            {
                sink.Add(new(Core.KnowledgeKind.Material, key));
            }
        }

        // Each key is classified against the catalog as it stands, so call Refresh on the catalog
        // first or piece-only keys may be reported as recipes.
        foreach (var key in recipes)
        {
            if (!string.IsNullOrEmpty(key))
            {
                sink.Add(new(catalog.ClassifyKnownRecipeKey(key), key));
            }
        }

        // Each station is reported at its stored level, so a receiver can compare levels, not just
        // presence.
        foreach (var station in stations)
        {
            if (!string.IsNullOrEmpty(station.Key))
            {
                sink.Add(new(Core.KnowledgeKind.Station, station.Key, station.Value));
            }
        }

        return true;
    }

    // Whether an incoming entry is already satisfied, per vanilla's own tests.
    public bool IsKnown(Player player, Core.KnowledgeEntry entry)
    {
        if (player == null)
        {
            return false;
        }

        switch (entry.Kind)
        {
            case Core.KnowledgeKind.Material:
                return player.IsMaterialKnown(entry.Key);

            case Core.KnowledgeKind.Recipe:
            case Core.KnowledgeKind.Piece:
                // Recipes and pieces share the known-recipes set.
                return player.IsRecipeKnown(entry.Key);

            case Core.KnowledgeKind.Station:
                // A station counts as known only at the same or a higher level. Knowing a station
                // at 2 does not satisfy an entry for 3.
                return TryGetStationLevel(player, entry.Key, out var level) && level >= entry.Level;

            default:
                // An unknown kind counts as known, so callers skip it instead of trying to apply
                // it.
                return true;
        }
    }

    public bool TryGetStationLevel(Player player, string station, out int level)
    {
        level = 0;
        // A missing field or an absent station both give false with level 0.
        return _knownStations?.GetValue(player) is Dictionary<string, int> stations && stations.TryGetValue(station, out level);
    }

    // --- Writing ---

    // Records the knowledge itself, straight into the player's sets. The vanilla unlocker uses it when the game's own
    // methods are not available or no popup is wanted.
    public bool TryWrite(Player player, Core.KnowledgeEntry entry)
    {
        if (player == null || !CanAccessKnowledge)
        {
            // The key "bridge-fields" makes this warning appear once, even though every entry in a
            // batch may hit it.
            Plugin.WarnOnce("bridge-fields", "Player knowledge fields were not found in this game version; cannot apply entries.");
            return false;
        }

        switch (entry.Kind)
        {
            case Core.KnowledgeKind.Material:
            {
                var set = _knownMaterial!.GetValue(player) as HashSet<string>;
                // HashSet.Add returns false for a key already present, so true means the entry was
                // newly learned.
                return set?.Add(entry.Key) ?? false;
            }

            case Core.KnowledgeKind.Recipe:
            case Core.KnowledgeKind.Piece:
            {
                var set = _knownRecipes!.GetValue(player) as HashSet<string>;
                return set?.Add(entry.Key) ?? false;
            }

            case Core.KnowledgeKind.Station:
            {
                if (_knownStations!.GetValue(player) is Dictionary<string, int> map &&
                    (!map.TryGetValue(entry.Key, out var current) || current < entry.Level))
                {
                    map[entry.Key] = entry.Level;
                    return true;
                }

                return false;
            }

            default:
                return false;
        }
    }

    // Thin wrappers over the vanilla Player methods, invoked by reflection.

    public bool TryInvokeAddKnownRecipe(Player player, Recipe recipe)
    {
        return TryInvoke(_addKnownRecipe, "AddKnownRecipe", player, recipe);
    }

    public bool TryInvokeAddKnownPiece(Player player, Piece piece)
    {
        return TryInvoke(_addKnownPiece, "AddKnownPiece", player, piece);
    }

    // Tell the player's game that something changed, so the build and craft lists repaint. Called once per batch, not
    // per entry: these methods rebuild the whole list.
    public void Refresh(Player player)
    {
        TryInvoke(_updateKnownRecipesList, "UpdateKnownRecipesList", player);
        TryInvoke(_updateAvailablePiecesList, "UpdateAvailablePiecesList", player);
    }

    public void RefreshKnownRecipes(Player player)
    {
        TryInvoke(_updateKnownRecipesList, "UpdateKnownRecipesList", player);
    }

    private static bool TryInvoke(MethodInfo? method, string name, Player player, params object[] args)
    {
        if (method == null || player == null)
        {
            return false;
        }

        try
        {
            // An empty args array matches the parameterless list-refresh methods. The Add methods
            // get exactly one argument.
            method.Invoke(player, args);
            return true;
        }
        catch (Exception e)
        {
            // Unwrap reflection noise so the log says what actually went wrong.
            var inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
            Plugin.WarnOnce("invoke-" + name, $"Player.{name} failed: {inner.GetType().Name}: {inner.Message}");
            return false;
        }
    }

    private static FieldInfo? FindField(Type type, string name)
    {
        var field = type.GetField(name, InstanceNonPublic);
        if (field == null)
        {
            Plugin.WarnOnce("field-" + name, $"Player.{name} was not found in this game version.");
        }

        return field;
    }

    private static MethodInfo? FindMethod(Type type, string name, params Type[] parameters)
    {
        // Exact parameter types are matched, so an overload with a different signature does not
        // bind.
        var method = type.GetMethod(name, InstanceNonPublic, null, parameters, null);
        if (method == null)
        {
            Plugin.WarnOnce("method-" + name, $"Player.{name} was not found in this game version; falling back to direct writes.");
        }

        return method;
    }
}
