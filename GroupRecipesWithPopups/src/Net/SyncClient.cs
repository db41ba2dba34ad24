/*
 * Connects the local player's knowledge to the shared ledger in both directions. Tick diffs what
 * the player knows against a snapshot and hands only entries the ledger newly accepted to the send
 * callback. Receive filters incoming entries into a popup plan with a per-sender budget and queues
 * it in a PopupPump, which Update drains every frame through the unlocker. Both directions share
 * the snapshot, and Reset clears all of this state when the driver ends a session.
 */
using System;
using System.Collections.Generic;
using GroupRecipesWithPopups.Core;
using GroupRecipesWithPopups.Game;

namespace GroupRecipesWithPopups.Net;

/// <summary>Egy kliensgép szinkron-része: elküldi a saját új tudását, fogadja az érkezőket,
/// és popupokkal vagy csendben alkalmazza őket.</summary>
internal sealed class SyncClient
{
    /// <summary>
    /// Filled by Tick with the entries it uploads and by Receive with every incoming entry; Tick
    /// diffs against it.
    /// </summary>
    private readonly KnowledgeSnapshot _snapshot = new KnowledgeSnapshot();

    /// <summary>Helyi játékos nélkül érkezett csomagok; a következő Tick dolgozza fel őket.</summary>
    private readonly List<Pending> _backlog = new List<Pending>();

    private readonly Ledger _ledger;
    private readonly GameCatalog _catalog;
    private readonly PlayerKnowledgeBridge _bridge;
    private readonly VanillaUnlocker _unlocker;
    private readonly ModSettings _settings;
    private readonly Action<List<KnowledgeEntry>, bool> _send;

    /// <summary>
    /// Rebuilt with a new interval only while empty (see Update); _pumpInterval remembers the value
    /// it was built with.
    /// </summary>
    private PopupPump _pump;
    private double _pumpInterval;
    private bool _uploadedOnce;
    /// <summary>
    /// Counts entries planned without popup across all packets of a batch. The notice is armed only
    /// on a final packet.
    /// </summary>
    private int _hiddenTotal;
    private bool _noticeReady;
    /// <summary>Feladónkénti popup-keret a több csomagra bontott nagy szállítmányokhoz.</summary>
    private readonly Dictionary<long, int> _popupBudgets = new Dictionary<long, int>();

    public SyncClient(Ledger ledger, GameCatalog catalog, PlayerKnowledgeBridge bridge, VanillaUnlocker unlocker,
        ModSettings settings, Action<List<KnowledgeEntry>, bool> send)
    {
        _ledger = ledger;
        _catalog = catalog;
        _bridge = bridge;
        _unlocker = unlocker;
        _settings = settings;
        _send = send;
        _pumpInterval = settings.PopupIntervalSeconds.Value;
        _pump = new PopupPump(_pumpInterval);
    }

    /// <summary>Ciklus: katalógus frissítése, várakozó csomagok feldolgozása, majd a játékos
    /// tudásának olvasása és a változások továbbküldése.</summary>
    public void Tick(Player player)
    {
        if (player == null || !_catalog.Refresh())
        {
            return;
        }

        DrainBacklog();

        var current = new List<KnowledgeEntry>();
        if (!_bridge.TryRead(player, _catalog, current))
        {
            Plugin.WarnOnce("read-knowledge", "Could not read the player's knowledge; nothing is sent.");
            return;
        }

        var candidates = new List<KnowledgeEntry>();
        foreach (KnowledgeEntry change in _snapshot.Diff(current))
        {
            if (_settings.IsKindEnabled(change.Kind))
            {
                candidates.Add(change);
            }
        }

        // Az első feltöltés tömegesnek számít.
        bool firstUpload = !_uploadedOnce;
        // Set before the empty check, so a first tick with nothing new still uses up the bulk
        // treatment of the first upload.
        _uploadedOnce = true;

        if (candidates.Count == 0)
        {
            return;
        }

        _snapshot.RecordRange(candidates);

        // Only entries the ledger did not already hold are sent, so knowledge that arrived from
        // others and went into the ledger is not echoed back.
        List<KnowledgeEntry> added = _ledger.AddRange(candidates);
        if (added.Count > 0)
        {
            // With MaxPopupsOnJoin at 25, 30 new entries after the first upload go out as bulk,
            // while 10 go out as normal.
            bool bulk = firstUpload || added.Count > _settings.MaxPopupsOnJoin.Value;
            _send(added, bulk);
        }
    }

    /// <summary>Érkező bejegyzések: a még nem ismerteket popup-tervvel a pumpába teszi.</summary>
    public void Receive(List<KnowledgeEntry> entries, ReceiveMode mode, bool final, long sender)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            _backlog.Add(new Pending(entries, mode, final, sender));
            return;
        }

        var wanted = new List<KnowledgeEntry>();
        foreach (KnowledgeEntry entry in entries)
        {
            // Recorded before the filters, so entries of a disabled kind, or ones the player
            // already knows, still enter the snapshot.
            _snapshot.Record(entry);
            if (!_settings.IsKindEnabled(entry.Kind))
            {
                continue;
            }

            if (_bridge.IsKnown(player, entry))
            {
                continue;
            }

            wanted.Add(entry);
        }

        // Normal packets have no popup limit, and disabled popups give 0. Bulk and catch-up
        // packets continue the sender's remaining budget, which starts at MaxPopupsOnJoin.
        int budget = PopupPlanner.Unlimited;
        if (!_settings.EnablePopups.Value)
        {
            budget = 0;
        }
        else if (mode != ReceiveMode.Normal)
        {
            // Tömeges szállítmánynál legfeljebb MaxPopupsOnJoin popup, feladónként számolva.
            if (!_popupBudgets.TryGetValue(sender, out budget))
            {
                budget = Math.Max(0, _settings.MaxPopupsOnJoin.Value);
            }
        }

        PopupPlan plan = PopupPlanner.BuildPlan(wanted, budget);
        if (mode != ReceiveMode.Normal && _settings.EnablePopups.Value)
        {
            // The rest of the budget carries over to the sender's next packet: with 25 allowed and
            // a plan that uses 20, the next chunk starts with 5. The final packet drops the
            // sender's entry, so the next batch starts full.
            if (final)
            {
                _popupBudgets.Remove(sender);
            }
            else
            {
                _popupBudgets[sender] = Math.Max(0, budget - plan.PopupCount);
            }
        }

        _pump.Enqueue(plan);
        _hiddenTotal += plan.HiddenCount;
        if (final && _hiddenTotal > 0)
        {
            _noticeReady = true;
        }
    }

    /// <summary>Képkockánként: a csendes bejegyzéseket alkalmazza, és legfeljebb egy popupos
    /// bejegyzést ad ki.</summary>
    public void Update(float deltaSeconds)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }

        // Replacing the pump while it holds entries would discard them, so a changed interval
        // waits until it is empty.
        if (_pump.IsEmpty && Math.Abs(_pumpInterval - _settings.PopupIntervalSeconds.Value) > 1e-6)
        {
            _pumpInterval = _settings.PopupIntervalSeconds.Value;
            _pump = new PopupPump(_pumpInterval);
        }

        _pump.Tick(deltaSeconds);
        _unlocker.Tick(player);

        int applied = 0;
        // Caps silent applications per frame, so a catch-up of thousands of entries is spread over
        // several frames.
        const int maxSilentPerFrame = 500;
        KnowledgeEntry entry;
        for (int i = 0; i < maxSilentPerFrame && _pump.TryDequeueSilent(out entry); i++)
        {
            if (_unlocker.Apply(player, entry, false))
            {
                applied++;
            }
        }

        // At most one further entry, which may carry a popup, is applied per frame.
        if (_pump.TryDequeue(out entry, out bool popup))
        {
            if (_unlocker.Apply(player, entry, popup))
            {
                applied++;
            }
        }

        if (applied > 0)
        {
            _unlocker.Refresh(player);
        }

        // Waiting for an empty pump makes the summary appear after the last queued entry has been
        // applied.
        if (_noticeReady && _pump.IsEmpty)
        {
            ShowNotice(player);
        }
    }

    /// <summary>Új session: minden várakozó és ismert állapot törlődik.</summary>
    public void Reset()
    {
        _snapshot.Clear();
        _backlog.Clear();
        _popupBudgets.Clear();
        _pump.Clear();
        _unlocker.Reset();
        _uploadedOnce = false;
        _hiddenTotal = 0;
        _noticeReady = false;
    }

    private void DrainBacklog()
    {
        if (_backlog.Count == 0 || Player.m_localPlayer == null)
        {
            return;
        }

        // Copied and cleared first because Receive adds a packet back to _backlog if the local
        // player is gone again, which would otherwise modify the list being iterated.
        var pending = new List<Pending>(_backlog);
        _backlog.Clear();
        foreach (Pending item in pending)
        {
            Receive(item.Entries, item.Mode, item.Final, item.Sender);
        }
    }

    /// <summary>Összefoglaló üzenet a popup nélkül alkalmazott bejegyzésekről.</summary>
    private void ShowNotice(Player player)
    {
        int hidden = _hiddenTotal;
        // Counters are reset even when ShowNotifications is off, so a later batch does not report
        // these entries again.
        _hiddenTotal = 0;
        _noticeReady = false;
        if (hidden > 0 && _settings.ShowNotifications.Value)
        {
            string explain = hidden == 1 ? "unlock was" : "unlocks were";
            player.Message(MessageHud.MessageType.TopLeft, "GroupRecipes: " + hidden + " more " + explain + " synchronised without popup");
        }
    }

    private readonly struct Pending
    {
        public Pending(List<KnowledgeEntry> entries, ReceiveMode mode, bool final, long sender)
        {
            Entries = entries;
            Mode = mode;
            Final = final;
            Sender = sender;
        }

        public List<KnowledgeEntry> Entries { get; }
        public ReceiveMode Mode { get; }
        public bool Final { get; }
        /// <summary>A feladó UID-ja; a popup-keret feladónként számolódik.</summary>
        public long Sender { get; }
    }
}
