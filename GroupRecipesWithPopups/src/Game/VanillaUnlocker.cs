namespace GroupRecipesWithPopups.Game;

using System;
using System.Collections.Generic;

using UnityEngine;

// Turns received knowledge into vanilla unlocks, with its popup.
//
//   * materials go through Player.AddKnownItem and recipes through Player.AddKnownRecipe, which raise the game's own
//     popup; the direct write plus a manual popup is the fallback,
//   * pieces go through Player.AddKnownPiece, but only once the build ui exists; until then they are held back and
//     applied from Tick,
//   * stations are written directly, with the mod's own banner.
internal sealed class VanillaUnlocker
{
    private readonly GameCatalog _catalog;
    private readonly PlayerKnowledgeBridge _bridge;

    // Pieces learned before the building HUD exists. They are held back and applied from Tick once the build ui is
    // there.
    private readonly List<Core.KnowledgeEntry> _deferredPieces = [];
    private readonly HashSet<string> _deferredKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Caps held-back keys at 200. Past that, pieces are written directly without a popup instead
    /// of being queued.
    /// </summary>
    private const int MaxDeferred = 200;

    public VanillaUnlocker(GameCatalog catalog, PlayerKnowledgeBridge bridge)
    {
        _catalog = catalog;
        _bridge = bridge;
    }

    private static bool IsBuildHudReady()
    {
        return Hud.instance != null && Hud.instance.m_buildUi != null;
    }

    private bool DeferPiece(Core.KnowledgeEntry entry)
    {
        // Dedupe by key.
        if (_deferredKeys.Count >= MaxDeferred)
        {
            return false;
        }

        // A key that is already held back still returns true: the caller treats it as deferred,
        // and only one copy is kept.
        if (_deferredKeys.Add(entry.Key))
        {
            _deferredPieces.Add(entry);
        }

        return true;
    }

    public void Reset()
    {
        _deferredPieces.Clear();
        _deferredKeys.Clear();
    }

    // Applies the held back pieces once the build ui exists.
    public void Tick(Player player)
    {
        if (player == null || _deferredPieces.Count == 0 || !IsBuildHudReady())
        {
            return;
        }

        // The list is copied and cleared before applying, because Apply can call DeferPiece again.
        // A piece re-deferred here lands in the fresh list, not the batch being walked.
        var batch = _deferredPieces.ToArray();
        _deferredPieces.Clear();
        _deferredKeys.Clear();

        for (var i = 0; i < batch.Length; i++)
        {
            // The player may have learned the piece some other way while it was held back.
            if (_bridge.IsKnown(player, batch[i]))
            {
                continue;
            }

            try
            {
                // Held-back pieces always get the popup, since only the popup path defers them.
                Apply(player, batch[i], showPopup: true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Retrying the held back piece {batch[i]} failed: {e.GetType().Name}");
            }
        }
    }

    // --- Apply ---

    // Unlock one entry for real. Returns true if the player did not know it before.
    public bool Apply(Player player, Core.KnowledgeEntry entry, bool showPopup)
    {
        if (player == null)
        {
            return false;
        }

        try
        {
            // Already-known entries return false here, so no kind gets a duplicate popup.
            if (_bridge.IsKnown(player, entry))
            {
                return false;
            }

            switch (entry.Kind)
            {
                case Core.KnowledgeKind.Material: return ApplyMaterial(player, entry, showPopup);
                case Core.KnowledgeKind.Recipe:    return ApplyRecipe(player, entry, showPopup);
                case Core.KnowledgeKind.Piece:     return ApplyPiece(player, entry, showPopup);
                case Core.KnowledgeKind.Station:   return ApplyStation(player, entry, showPopup);
                default:                           return false;
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Applying {entry} failed: {e.GetType().Name}: {e.Message}");
            return false;
        }
    }

    // Call once after a batch, not once per entry.
    public void Refresh(Player player)
    {
        try
        {
            _bridge.Refresh(player);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Refreshing the player's known lists failed: {e.GetType().Name}: {e.Message}");
        }
    }

    private bool ApplyMaterial(Player player, Core.KnowledgeEntry entry, bool showPopup)
    {
        // The vanilla method wants ItemData, resolved through the catalogue by name.
        if (!_catalog.TryGetItem(entry.Key, out var item))
        {
            Plugin.WarnOnce("missing-item-" + entry.Key, $"Item '{entry.Key}' does not exist in this game; adding it to the known materials directly.");
            var written = _bridge.TryWrite(player, entry);
            if (written && showPopup)
            {
                QueuePopup(null, "$msg_newmaterial", entry.Key);
            }

            return written;
        }

        if (showPopup)
        {
            // Player.AddKnownItem emits the vanilla popup itself, so the direct write is skipped here.
            player.AddKnownItem(item);
            // Success is judged by re-checking the known set, not by the call, which returns
            // nothing.
            return _bridge.IsKnown(player, entry);
        }

        return _bridge.TryWrite(player, entry);
    }

    private bool ApplyRecipe(Player player, Core.KnowledgeEntry entry, bool showPopup)
    {
        if (!_catalog.TryGetRecipe(entry.Key, out var recipe))
        {
            Plugin.WarnOnce("unmapped-recipe-" + entry.Key, $"'{entry.Key}' matches no recipe or piece in this game; adding it to the known recipes silently.");
            // The write is kept even when the name is unknown to this game, so it is still stored
            // and passed on, but with no popup.
            return _bridge.TryWrite(player, entry);
        }

        if (!showPopup)
        {
            return _bridge.TryWrite(player, entry);
        }

        // Vanilla's own route for a recipe, which raises the game's popup.
        if (_bridge.TryInvokeAddKnownRecipe(player, recipe) && _bridge.IsKnown(player, entry))
        {
            return true;
        }

        Plugin.WarnOnce("fallback-recipe", "Vanilla AddKnownRecipe is unavailable; using the direct write plus manual popup fallback.");
        if (!_bridge.TryWrite(player, entry))
        {
            return false;
        }

        // GetIcon is only called when the recipe's item and its data are both present; otherwise
        // the popup shows no icon.
        var icon = recipe.m_item != null && recipe.m_item.m_itemData != null ? recipe.m_item.m_itemData.GetIcon() : null;
        QueuePopup(icon, "$msg_newrecipe", entry.Key);
        return true;
    }

    private bool ApplyPiece(Player player, Core.KnowledgeEntry entry, bool showPopup)
    {
        // A piece missing from the tables may mean they were indexed too early, so look once more before giving up.
        if (!_catalog.TryGetPiece(entry.Key, out var piece) && _catalog.TryRebuildAfterMiss())
        {
            _catalog.TryGetPiece(entry.Key, out piece);
        }

        if (piece == null)
        {
            Plugin.WarnOnce("missing-piece-" + entry.Key, $"Piece '{entry.Key}' does not exist in this game; adding it to the known recipes directly.");
            var written = _bridge.TryWrite(player, entry);
            if (written && showPopup)
            {
                QueuePopup(null, "$msg_newpiece", entry.Key);
            }

            return written;
        }

        if (!showPopup)
        {
            return _bridge.TryWrite(player, entry);
        }

        if (!IsBuildHudReady())
        {
            // Never call AddKnownPiece without the build ui; hold the piece back until Tick can apply it.
            if (DeferPiece(entry))
            {
                // False because the piece is not learned yet. Tick applies it later, and that is
                // where the popup shows.
                return false;
            }

            // The hold back list is full: record the piece directly, without a popup.
            Plugin.Log.LogWarning($"Build ui is not ready yet and the hold back list is full; applying {entry} without a popup.");
            return _bridge.TryWrite(player, entry);
        }

        // Player.AddKnownPiece emits the game's own popup, so the manual popup is skipped here.
        if (_bridge.TryInvokeAddKnownPiece(player, piece) && _bridge.IsKnown(player, entry))
        {
            return true;
        }

        // Vanilla refused or is missing; write directly and raise the popup by hand.
        Plugin.WarnOnce("fallback-piece", "Vanilla AddKnownPiece is unavailable; using the direct write plus manual popup fallback.");
        if (!_bridge.TryWrite(player, entry))
        {
            return false;
        }

        // Food, drink and mead pieces get the dish banner; every other category gets the piece
        // banner.
        var topic = piece.m_category == Piece.PieceCategory.Food
            || piece.m_category == Piece.PieceCategory.Drink
            || piece.m_category == Piece.PieceCategory.Meads
            ? "$msg_newdish" : "$msg_newpiece";
        QueuePopup(piece.m_icon, topic, entry.Key);
        return true;
    }

    private bool ApplyStation(Player player, Core.KnowledgeEntry entry, bool showPopup)
    {
        // Snapshot the current level before the write: TryWrite raises the stored value to the entry's, so asking
        // afterwards is always "already satisfied" and the message below never fires on exactly the upgrades it is for.
        var had = _bridge.TryGetStationLevel(player, entry.Key, out var before);
        // Nothing is shown and false is returned when the stored level already meets the entry.
        if (had && before >= entry.Level)
        {
            return false;
        }

        if (!_bridge.TryWrite(player, entry))
        {
            return false;
        }

        if (showPopup)
        {
            // The mod's own line, in the normal unlock banner.
            var icon = _catalog.GetStationIcon(entry.Key);
            // A station the player already had gets the level-up banner with its new level; a new
            // station gets the plain one with the name alone.
            var topic = had ? "$msg_newstation_level" : "$msg_newstation";
            var level = had ? $" $msg_level {entry.Level}" : "";
            QueuePopup(icon, topic, $"{entry.Key}{level}");
        }

        // Station levels gate which recipes can be crafted, so the recipe list is refreshed right
        // away, even when no popup is shown.
        _bridge.RefreshKnownRecipes(player);
        return true;
    }

    private static void QueuePopup(Sprite? icon, string topic, string description)
    {
        // With no message HUD the popup is dropped; the unlock itself has already been written.
        if (MessageHud.instance != null)
        {
            MessageHud.instance.QueueUnlockMsg(icon, topic, description);
        }
    }
}
