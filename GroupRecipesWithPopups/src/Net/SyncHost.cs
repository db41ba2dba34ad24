using System.Collections.Generic;
using GroupRecipesWithPopups.Core;

namespace GroupRecipesWithPopups.Net;

/// <summary>A szerver oldali rész: a világhoz tartozó fájl kezelése és a pótlás küldése
/// a csatlakozó játékosoknak.</summary>
internal sealed class SyncHost
{
    private readonly Ledger _ledger;
    private LedgerStore _store;

    public SyncHost(Ledger ledger)
    {
        _ledger = ledger;
    }

    public bool IsOpen
    {
        get { return _store != null; }
    }

    /// <summary>Megnyitja és beolvassa a világ fájlját, amint a világ neve ismert.</summary>
    public void EnsureOpen(ZNet znet)
    {
        if (_store != null || znet == null)
        {
            return;
        }

        string worldName = znet.GetWorldName();
        if (string.IsNullOrEmpty(worldName))
        {
            return;
        }

        _store = new LedgerStore(worldName, znet.GetWorldUID());
        _store.LoadInto(_ledger);
    }

    /// <summary>A változott bejegyzéseket a fájlhoz fűzi.</summary>
    public void Persist(IReadOnlyCollection<KnowledgeEntry> changed)
    {
        if (_store != null && changed.Count > 0)
        {
            _store.Append(changed);
        }
    }

    /// <summary>A teljes ismert tudást elküldi a megadott játékosnak.</summary>
    public void SendCatchUp(ZRoutedRpc rpc, long target)
    {
        // A catch-up is never flagged bulk, but the receiver treats it as CatchUp anyway, so the
        // popup cap still applies.
        foreach (ZPackage package in SyncProtocol.EncodeChunks(new List<KnowledgeEntry>(_ledger.Entries), false))
        {
            rpc.InvokeRoutedRPC(target, SyncProtocol.RpcCatchUp, package);
        }
    }
}
