namespace GroupRecipesWithPopups.Game;

using System;
using System.Collections.Generic;

using UnityEngine;

// Name lookups against the live Valheim game tables.
//
// It must refresh before each scan. The item and recipe databases and the scene's prefabs can change after the first
// look (more entries are added while the game and its mods finish loading), so a first snapshot would go stale.
internal sealed class GameCatalog
{
    /// <summary>
    /// Keys are the shared item names, compared ordinally. When two entries share a name, TryAdd
    /// keeps the first one seen, so table order decides which wins.
    /// </summary>
    private readonly Dictionary<string, Recipe>           _recipes  = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Piece>            _pieces   = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ItemDrop.ItemData> _items    = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CraftingStation>  _stations = new(StringComparer.Ordinal);

    // The instance each table was indexed from, and the counts at the time. ObjectDB.Awake is not the only thing
    // that changes these, so the counts are the second signal.
    private ObjectDB? _db;
    /// <summary>
    /// -1 can never equal a real count, so the first Refresh always indexes, even when the instance
    /// reference happens to match.
    /// </summary>
    private int _dbItemCount = -1;
    private int _dbRecipeCount = -1;
    private ZNetScene? _scene;
    private int _sceneCount = -1;
    /// <summary>
    /// Negative infinity lets the first forced rebuild through at once, whatever the real time is.
    /// </summary>
    private float _lastForcedRebuild = float.NegativeInfinity;

    // Re-index what changed before a scan.
    //
    // A table is rebuilt only when its source instance or its counts differ from the last index.
    public bool Refresh()
    {
        var db = ObjectDB.instance;
        // False means "not ready": with no database or an empty item or recipe list there is
        // nothing to scan, and the old tables are left as they are.
        if (db == null || db.m_items == null || db.m_recipes == null || db.m_items.Count == 0 || db.m_recipes.Count == 0)
        {
            return false;
        }

        // A different instance (a new ObjectDB after a scene change) or a changed count both
        // trigger a full rebuild. An in-place swap that keeps the counts goes unnoticed here.
        if (!ReferenceEquals(db, _db) || db.m_items.Count != _dbItemCount || db.m_recipes.Count != _dbRecipeCount)
        {
            RebuildObjectTables(db);
        }

        var scene = ZNetScene.instance;
        // A missing scene is not an error. The station table keeps its last contents, and Refresh
        // still returns true.
        if (scene != null && scene.m_prefabs != null && (!ReferenceEquals(scene, _scene) || scene.m_prefabs.Count != _sceneCount))
        {
            RebuildStationTable(scene);
        }

        return true;
    }

    // For a key the first pass could not resolve.
    //
    // A recipe or piece that looked missing on the first pass may be there by the second, so the unlocker re-indexes
    // once before it gives up on a key.
    public bool TryRebuildAfterMiss()
    {
        var db = ObjectDB.instance;
        // Unlike Refresh, an empty recipe list does not block this, because pieces come from the
        // item prefabs.
        if (db == null || db.m_items == null || db.m_recipes == null || db.m_items.Count == 0)
        {
            return false;
        }

        // Rebuild regardless of the counts; the interval bounds the cost.
        var now = Time.realtimeSinceStartup;
        // At most one forced rebuild every 2 seconds of real time. A burst of unknown keys, say 50
        // in one batch, costs one rebuild, not 50.
        if (now - _lastForcedRebuild < 2f)
        {
            return false;
        }

        // The stamp is set before the rebuild, so a rebuild that throws still uses up the
        // interval.
        _lastForcedRebuild = now;
        RebuildObjectTables(db);
        return true;
    }

    private void RebuildObjectTables(ObjectDB db)
    {
        // All three tables are cleared together and rebuilt from the same database, so they never
        // mix two snapshots.
        _items.Clear();
        _recipes.Clear();
        _pieces.Clear();

        foreach (var prefab in db.m_items)
        {
            if (prefab == null)
            {
                continue;
            }

            var drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                continue;
            }

            var name = drop.m_itemData.m_shared.m_name;
            if (!string.IsNullOrEmpty(name))
            {
                _items.TryAdd(name, drop.m_itemData);
            }
        }

        foreach (var recipe in db.m_recipes)
        {
            if (recipe == null || recipe.m_item == null || recipe.m_item.m_itemData == null || recipe.m_item.m_itemData.m_shared == null)
            {
                continue;
            }

            var name = recipe.m_item.m_itemData.m_shared.m_name;
            if (!string.IsNullOrEmpty(name))
            {
                _recipes.TryAdd(name, recipe);
            }
        }

        // GetAllBuildPieces(true) is called after the item and recipe passes; its result may be
        // null, which leaves the piece table empty.
        var pieces = db.GetAllBuildPieces(true);
        if (pieces != null)
        {
            foreach (var piece in pieces)
            {
                if (piece != null && !string.IsNullOrEmpty(piece.m_name))
                {
                    _pieces.TryAdd(piece.m_name, piece);
                }
            }
        }

        // The counts are taken after the scan. Items added during the scan would only show up as a
        // count change on the next Refresh.
        _db = db;
        _dbItemCount = db.m_items.Count;
        _dbRecipeCount = db.m_recipes.Count;
    }

    private void RebuildStationTable(ZNetScene scene)
    {
        _stations.Clear();

        foreach (var prefab in scene.m_prefabs)
        {
            if (prefab == null)
            {
                continue;
            }

            var station = prefab.GetComponent<CraftingStation>();
            if (station != null && !string.IsNullOrEmpty(station.m_name))
            {
                _stations.TryAdd(station.m_name, station);
            }
        }

        _scene = scene;
        _sceneCount = scene.m_prefabs.Count;
    }

    // --- Lookups ---

    public bool TryGetRecipe(string key, out Recipe recipe) => _recipes.TryGetValue(key, out recipe!) && recipe != null;
    /// <summary>
    /// The null check also rejects a destroyed Unity object, whose == null is true even though the
    /// reference is not.
    /// </summary>
    public bool TryGetPiece(string key, out Piece piece) => _pieces.TryGetValue(key, out piece!) && piece != null;
    public bool TryGetItem(string key, out ItemDrop.ItemData item) => _items.TryGetValue(key, out item!) && item != null;
    public bool TryGetStation(string key, out CraftingStation station) => _stations.TryGetValue(key, out station!) && station != null;

    public Sprite? GetStationIcon(string key)
    {
        return TryGetStation(key, out var station) ? station.m_icon : null;
    }

    // What kind of unlock a key from the known-recipes set names.
    //
    // Keys in the recipe table, and keys found in neither table, count as recipes; only keys known solely as pieces
    // count as pieces.
    public Core.KnowledgeKind ClassifyKnownRecipeKey(string key)
    {
        // The recipe table wins, so a name that is both a recipe and a piece counts as a recipe. A
        // name in neither table also counts as a recipe.
        if (_recipes.ContainsKey(key))
        {
            return Core.KnowledgeKind.Recipe;
        }

        return _pieces.ContainsKey(key) ? Core.KnowledgeKind.Piece : Core.KnowledgeKind.Recipe;
    }
}
