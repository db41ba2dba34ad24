/*
 * Binds seven BepInEx config entries in the General, Sync and Display sections and exposes them as
 * read-only properties. IsKindEnabled turns the Sync toggles into a per-kind filter. Callers read
 * each entry's Value when they need it, so a setting changed at run time takes effect at the next
 * read rather than being cached here.
 */
using BepInEx.Configuration;
using GroupRecipesWithPopups.Core;

namespace GroupRecipesWithPopups;

/// <summary>A mod kapcsolói a BepInEx configból: mit szinkronizál, és hogyan jeleníti meg.</summary>
internal sealed class ModSettings
{
    public ModSettings(ConfigFile config)
    {
        // --- Megjelenítés ---
        ShowNotifications = config.Bind("General", "ShowNotifications", true,
            // Szándékosan NEM "unlock-popup": azokat a natívakat az EnablePopups kapcsolja.
            // Ez itt a végjelző összefoglaló sor ("12 more unlocks were synchronised"),
            // amit a popup nélkül alkalmazott bejegyzések után ad ki a mod.
            "Show the summary line (for example '12 more unlocks were synchronised') when entries " +
            "were applied without a popup. The original Valheim unlock popups are not affected by " +
            "this setting.");

        // --- Szinkronizálás: mit osszunk meg ---
        SyncItems = config.Bind("Sync", "Items", true,
            "Share discovered materials and items. Applies to sending and receiving.");
        // One toggle covers two kinds: IsKindEnabled returns this value for both Recipe and Piece,
        // so they cannot be shared separately.
        SyncRecipesAndPieces = config.Bind("Sync", "RecipesAndPieces", true,
            "Share learned recipes and build pieces. Applies to sending and receiving.");
        SyncCraftingStations = config.Bind("Sync", "CraftingStations", true,
            "Share crafting station levels (only ever raised, never lowered). " +
            "Applies to sending and receiving.");

        // --- Megjelenítés: popupok ---
        EnablePopups = config.Bind("Display", "EnablePopups", true,
            "Show the original Valheim unlock popup (icon plus 'New material' / 'Recipe learned' ...) for every entry received from other players. When disabled, received entries are still applied, just silently.");
        // Constrained to 0..500 by the range. On the receiving side it is a per-sender allowance
        // for bulk and catch-up batches that arrive in several packets, and 0 makes every such
        // entry silent. On the sending side, more new entries than this in one tick mark the
        // upload as bulk.
        MaxPopupsOnJoin = config.Bind("Display", "MaxPopupsOnJoin", 25,
            new ConfigDescription("Maximum number of popups when a large batch arrives (joining a world, " +
                                  "or another player uploading their whole knowledge). Further entries are " +
                                  "applied silently, nothing is lost.",
                new AcceptableValueRange<int>(0, 500)));
        // Constrained to 0..5 seconds. The client rebuilds its popup pump with a new value only
        // once the pump is empty.
        PopupIntervalSeconds = config.Bind("Display", "PopupIntervalSeconds", 0.3f,
            new ConfigDescription("Delay in seconds between two applied entries, so the popups appear one after another.",
                new AcceptableValueRange<float>(0f, 5f)));
    }

    public ConfigEntry<bool> ShowNotifications { get; }
    public ConfigEntry<bool> SyncItems { get; }
    public ConfigEntry<bool> SyncRecipesAndPieces { get; }
    public ConfigEntry<bool> SyncCraftingStations { get; }
    public ConfigEntry<bool> EnablePopups { get; }
    public ConfigEntry<int> MaxPopupsOnJoin { get; }
    public ConfigEntry<float> PopupIntervalSeconds { get; }

    /// <summary>A megosztott fajták szűrője; ismeretlen fajtára hamis.</summary>
    public bool IsKindEnabled(KnowledgeKind kind)
    {
        // Read on every call, so toggling a setting affects the next sent or received entry
        // without a restart.
        switch (kind)
        {
            case KnowledgeKind.Material:
                return SyncItems.Value;
            case KnowledgeKind.Recipe:
            case KnowledgeKind.Piece:
                return SyncRecipesAndPieces.Value;
            case KnowledgeKind.Station:
                return SyncCraftingStations.Value;
            default:
                return false;
        }
    }
}
