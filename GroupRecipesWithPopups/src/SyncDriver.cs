using System;
using System.Collections.Generic;
using GroupRecipesWithPopups.Core;
using GroupRecipesWithPopups.Game;
using GroupRecipesWithPopups.Net;
using UnityEngine;

namespace GroupRecipesWithPopups;

/// <summary>A szinkronizálás motorja. A session a ZRoutedRpc.instance/ZNet.instance példányaihoz van
/// kötve: ha ezek változnak, új session indul. Kézfogás (HELLO), új tudás küldése (NEW) és a hosttól
/// érkező pótlás (CATCHUP) feldolgozása.</summary>
internal sealed class SyncDriver : MonoBehaviour
{
    private const float TickIntervalSeconds = 1f;

    /// <summary>Ennyi ciklusnyi stabil állapot kell a player megjelenése után a kézfogásig.</summary>
    private const int StableTicksBeforeFirstSync = 3;

    private GameCatalog _catalog;
    private PlayerKnowledgeBridge _bridge;
    private VanillaUnlocker _unlocker;

    private ZRoutedRpc _rpc;
    private ZNet _znet;
    private Ledger _ledger;
    private SyncHost _host;
    private SyncClient _client;

    private bool _helloDone;
    private float _tickTimer;
    private int _playerTicks;

    private void Awake()
    {
        _catalog = new GameCatalog();
        _bridge = new PlayerKnowledgeBridge();
        _unlocker = new VanillaUnlocker(_catalog, _bridge);
    }

    private void Update()
    {
        try
        {
            // Both instances are read on every frame; a change in either reference is the only
            // signal that a new session has started.
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            ZNet znet = ZNet.instance;

            // Nincs hálózati példány: nincs session.
            if (rpc == null || znet == null)
            {
                if (_rpc != null)
                {
                    EndSession();
                }
                return;
            }

            // Új session: a régi állapot kitakarítódik, hogy egy másik világból maradt tudás
            // ne kerüljön át.
            if (!ReferenceEquals(rpc, _rpc) || !ReferenceEquals(znet, _znet))
            {
                BeginSession(rpc, znet);
            }

            // This runs every frame because the world name may be empty when the session starts,
            // and the file can only be opened once that name is known.
            _host?.EnsureOpen(znet);

            // Unscaled time keeps the popup pacing and the one-second tick running even when the
            // game's time scale is changed.
            float delta = Time.unscaledDeltaTime;
            _client?.Update(delta);

            _tickTimer += delta;
            if (_tickTimer >= TickIntervalSeconds)
            {
                // Resetting to 0 instead of subtracting drops any overshoot, so a long frame
                // delays the next tick instead of causing two ticks in a row.
                _tickTimer = 0f;
                SyncTick();
            }
        }
        catch (Exception ex)
        {
            Failed("update", ex);
        }
    }

    private void BeginSession(ZRoutedRpc rpc, ZNet znet)
    {
        // The old session is cleared first, so knowledge from a previous world cannot leak into
        // the new ledger.
        EndSession();
        _rpc = rpc;
        _znet = znet;
        _ledger = new Ledger();

        // Csak a szerveren van fájl.
        _host = znet.IsServer() ? new SyncHost(_ledger) : null;

        // A dedikált szerveren nincs helyi játékos, ezért ott nem jön létre kliens.
        _client = znet.IsDedicated() ? null : new SyncClient(_ledger, _catalog, _bridge, _unlocker, Plugin.Settings, SendNew);

        // The handshake and the stability counter restart, so the new world runs through the
        // stable-tick wait again before the first HELLO.
        _helloDone = false;
        _tickTimer = 0f;
        _playerTicks = 0;

        try
        {
            // If registration throws, the error is logged once and the session carries on without
            // some of its handlers.
            rpc.Register<ZPackage>(SyncProtocol.RpcHello, OnHello);
            rpc.Register<ZPackage>(SyncProtocol.RpcNew, OnNew);
            rpc.Register<ZPackage>(SyncProtocol.RpcCatchUp, OnCatchUp);
        }
        catch (Exception ex)
        {
            Failed("rpc registration", ex);
        }

        Plugin.Log.LogInfo("Sync session started (" +
                           (_host != null ? "server role" : "client role") +
                           (_client == null ? ", no local player" : string.Empty) + ").");
    }

    private void EndSession()
    {
        _client?.Reset();
        _client = null;
        _host = null;
        _ledger = null;
        _rpc = null;
        _znet = null;
        _helloDone = false;
    }

    private void SyncTick()
    {
        Player localPlayer = Player.m_localPlayer;
        if (_client == null || localPlayer == null)
        {
            _playerTicks = 0;
            return;
        }

        // A kézfogás csak néhány stabil ciklus után indul.
        if (++_playerTicks < StableTicksBeforeFirstSync)
        {
            return;
        }

        // Nothing is sent until the catalog can be built; this check runs again on every tick
        // until it succeeds.
        if (!_catalog.Refresh())
        {
            return;
        }

        if (!_helloDone)
        {
            // The flag is set before anything is sent, so a failure while sending is not retried
            // in this session.
            _helloDone = true;
            if (_host != null)
            {
                // A hoston nincs kinek HELLO-t küldeni: a szerver már ismert tudását közvetlenül
                // pótlásként kapja meg a helyi kliens.
                _host.EnsureOpen(_znet);
                // Sender 0 is used as the budget key for the host's own catch-up. The copy of the
                // list keeps later ledger additions out of this batch.
                _client.Receive(new List<KnowledgeEntry>(_ledger.Entries), ReceiveMode.CatchUp, true, 0L);
            }
            else
            {
                // The HELLO carries an empty entry list with only FlagFinal set; the host uses it
                // purely as a request to send the catch-up.
                _rpc.InvokeRoutedRPC(SyncProtocol.RpcHello,
                    SyncProtocol.Encode(new List<KnowledgeEntry>(), 0, 0, SyncProtocol.FlagFinal));
            }
        }

        _client.Tick(localPlayer);
    }

    private void SendNew(List<KnowledgeEntry> changed, bool bulk)
    {
        // A hoston a saját új tudás is a fájlba kerül.
        if (_host != null)
        {
            _host.EnsureOpen(_znet);
            // The host writes its own new knowledge to the file before broadcasting it, so players
            // who join later also receive it.
            _host.Persist(changed);
        }

        foreach (ZPackage package in SyncProtocol.EncodeChunks(changed, bulk))
        {
            // Target 0 broadcasts the package to every peer; each receiver drops packages that its
            // own UID sent.
            _rpc.InvokeRoutedRPC(0L, SyncProtocol.RpcNew, package);
        }
    }

    private void OnHello(long sender, ZPackage package)
    {
        try
        {
            // Only the host answers a HELLO, and it ignores one that came from itself.
            if (_host == null || _rpc == null || sender == ZNet.GetUID())
            {
                return;
            }

            _host.EnsureOpen(_znet);
            _host.SendCatchUp(_rpc, sender);
        }
        catch (Exception ex)
        {
            Failed("HELLO handler", ex);
        }
    }

    private void OnNew(long sender, ZPackage package)
    {
        HandleEntries(sender, package, isCatchUp: false);
    }

    private void OnCatchUp(long sender, ZPackage package)
    {
        HandleEntries(sender, package, isCatchUp: true);
    }

    private void HandleEntries(long sender, ZPackage package, bool isCatchUp)
    {
        string label = isCatchUp ? "CATCHUP handler" : "NEW handler";
        try
        {
            if (_ledger == null || sender == ZNet.GetUID())
            {
                return;
            }

            // A CATCHUP-ot a host küldi; a host maga nem dolgoz fel ilyet.
            if (isCatchUp && _host != null)
            {
                return;
            }

            if (!SyncProtocol.TryDecode(package, out List<KnowledgeEntry> entries, out byte flags, out string error))
            {
                Plugin.WarnOnce(label + "-decode-" + error, label + ": ignoring bad package from " + sender + " (" + error + ")");
                return;
            }

            // Only entries that are new to the ledger go on to be saved and shown, so a duplicate
            // package causes nothing further.
            List<KnowledgeEntry> added = _ledger.AddRange(entries);
            if (_host != null)
            {
                _host.EnsureOpen(_znet);
                _host.Persist(added);
            }

            ReceiveMode mode = isCatchUp
                ? ReceiveMode.CatchUp
                : ((flags & SyncProtocol.FlagBulk) != 0 ? ReceiveMode.Bulk : ReceiveMode.Normal);
            // Packages received before a local player exists go into the client's backlog and are
            // processed once the player appears.
            _client?.Receive(added, mode, (flags & SyncProtocol.FlagFinal) != 0, sender);
        }
        catch (Exception ex)
        {
            Failed(label, ex);
        }
    }

    /// <summary>A hibát egyszer naplózza, a játék futása nem áll le miatta.</summary>
    private static void Failed(string where, Exception ex)
    {
        // The exception message is part of the key, so the same failure with a different message
        // is logged again.
        Plugin.WarnOnce("failure-" + where + "-" + ex.GetType().Name + "-" + ex.Message,
            "GroupRecipes with Popups: " + where + " failed: " + ex.GetType().Name + ": " + ex.Message);
    }
}
