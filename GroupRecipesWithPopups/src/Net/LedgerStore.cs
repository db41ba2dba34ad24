using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using GroupRecipesWithPopups.Core;

namespace GroupRecipesWithPopups.Net;

/// <summary>A hoston élő napló fájlja: a világ neve és UID-ja alapján a
/// <c>config/GroupRecipesWithPopups/</c> alatt.</summary>
internal sealed class LedgerStore
{
    private readonly LedgerFile _file;

    /// <summary>
    /// The file name comes from both the world name and its UID, so two worlds with the same name
    /// keep separate files.
    /// </summary>
    public LedgerStore(string worldName, long worldUid)
    {
        string directory = System.IO.Path.Combine(Paths.ConfigPath, "GroupRecipesWithPopups");
        string path = System.IO.Path.Combine(directory, GrwpPaths.LedgerFileName(worldName, worldUid));
        _file = new LedgerFile(path);
    }

    public string Path => _file.Path;

    /// <summary>Beolvassa a fájlt a ledgerbe; a memóriában már meglévő, de a fájlból hiányzó
    /// bejegyzéseket visszaírja.</summary>
    public void LoadInto(Ledger ledger)
    {
        try
        {
            // The file is read into a separate ledger first, so the entries held in memory can be
            // merged both ways.
            var fileLedger = new Ledger();
            LedgerParseResult result = _file.Load(fileLedger);
            foreach (string warning in result.Warnings)
            {
                Plugin.Log.LogWarning("Ledger file " + _file.Path + ": " + warning);
            }

            // When the version is unsupported, only this warning is logged: the merge below still
            // runs, but Load left the file read-only, so the append writes nothing to it.
            if (!result.IsSupported)
            {
                Plugin.Log.LogWarning("Ledger file " + _file.Path + " has an unsupported version; it is left untouched and not used for persistence.");
            }

            // Entries that exist in memory but are missing from the file are appended, for example
            // knowledge received before the world name was known.
            List<KnowledgeEntry> added = fileLedger.AddRange(ledger.Entries);
            ledger.AddRange(fileLedger.Entries);
            if (added.Count > 0)
            {
                Append(added);
            }

            Plugin.Log.LogInfo("Ledger " + _file.Path + " loaded: " + ledger.Count + " entries.");
        }
        catch (Exception ex)
        {
            // A read failure leaves the ledger as it is, and the session carries on without the
            // contents of the file.
            Plugin.Log.LogWarning("Could not read ledger file " + _file.Path + ": " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    public void Append(IReadOnlyCollection<KnowledgeEntry> entries)
    {
        // An empty batch returns early, so the file is not touched.
        if (entries.Count == 0)
        {
            return;
        }

        try
        {
            _file.Append(entries);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // IO and permission errors are logged once per exception type, so a locked file does
            // not fill the log.
            Plugin.WarnOnce("ledger-write-" + ex.GetType().Name,
                "Could not write ledger file " + _file.Path + ": " + ex.GetType().Name + ": " + ex.Message);
        }
        catch (Exception ex)
        {
            Plugin.WarnOnce("ledger-write-other",
                "Unexpected error while writing " + _file.Path + ": " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
