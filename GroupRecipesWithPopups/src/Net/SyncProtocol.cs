/*
 * Serialises knowledge entries into ZPackages for the routed RPCs and reads them back.
 * EncodeChunks splits a list into packages of at most 500 entries and marks only the last one with
 * FlagFinal. TryDecode checks the version, the entry count and each entry. On any problem it
 * returns false with an error text and no entries.
 */
using System;
using System.Collections.Generic;
using GroupRecipesWithPopups.Core;

namespace GroupRecipesWithPopups.Net;

/// <summary>A ZRoutedRpc-protokoll: HELLO (kliens a szervernek), NEW (új tudás mindenkinek),
/// CATCHUP (a szerver pótlása egy játékosnak). Egy csomag: verzió, jelzők, darabszám, majd
/// bejegyzésenként fajta, kulcs és szint.</summary>
internal static class SyncProtocol
{
    public const string RpcHello = "GRWP_Hello";
    public const string RpcNew = "GRWP_New";
    public const string RpcCatchUp = "GRWP_CatchUp";

    /// <summary>A csomagformátum verziója.</summary>
    public const byte Version = 1;

    /// <summary>
    /// Bit flags combined with OR: a bulk final package carries 3.
    /// </summary>
    public const byte FlagBulk = 1;
    public const byte FlagFinal = 2;

    /// <summary>Ennyi bejegyzés kerül legfeljebb egy csomagba.</summary>
    public const int MaxEntriesPerPackage = 500;

    /// <summary>
    /// Upper bound accepted when decoding, separate from the 500 used when encoding, so a corrupt
    /// count is rejected before any entry is read.
    /// </summary>
    private const int MaxAcceptedCount = 100000;

    /// <summary>Csomagokra bontja a bejegyzéseket; az utolsó csomag kapja a FlagFinal jelzőt.</summary>
    public static List<ZPackage> EncodeChunks(IReadOnlyList<KnowledgeEntry> entries, bool bulk)
    {
        var packages = new List<ZPackage>();
        int index = 0;
        // A do-while loop, so an empty list still yields one package with count 0 and FlagFinal.
        // For 1200 entries the counts are 500, 500 and 200, and only the third has index + count
        // >= 1200, so only it is final.
        do
        {
            int count = Math.Min(MaxEntriesPerPackage, entries.Count - index);
            bool final = index + count >= entries.Count;
            byte flags = (byte)((bulk ? FlagBulk : 0) | (final ? FlagFinal : 0));
            packages.Add(Encode(entries, index, count, flags));
            index += count;
        } while (index < entries.Count);

        return packages;
    }

    /// <summary>
    /// Writes a version byte, a flags byte and the count, then the kind as a byte, the key and the
    /// level for each entry. TryDecode reads them in exactly this order.
    /// </summary>
    public static ZPackage Encode(IReadOnlyList<KnowledgeEntry> entries, int start, int count, byte flags)
    {
        var package = new ZPackage();
        package.Write(Version);
        package.Write(flags);
        package.Write(count);
        for (int i = start; i < start + count; i++)
        {
            KnowledgeEntry entry = entries[i];
            package.Write((byte)entry.Kind);
            package.Write(entry.Key);
            package.Write(entry.Level);
        }

        return package;
    }

    public static bool TryDecode(ZPackage package, out List<KnowledgeEntry> entries, out byte flags, out string error)
    {
        entries = new List<KnowledgeEntry>();
        flags = 0;
        error = null;
        if (package == null)
        {
            error = "package is null";
            return false;
        }

        try
        {
            byte version = package.ReadByte();
            if (version != Version)
            {
                error = "unsupported protocol version " + version;
                return false;
            }

            flags = package.ReadByte();
            int count = package.ReadInt();
            if (count < 0 || count > MaxAcceptedCount)
            {
                error = "implausible entry count " + count;
                return false;
            }

            for (int i = 0; i < count; i++)
            {
                byte kind = package.ReadByte();
                string key = package.ReadString();
                int level = package.ReadInt();
                // A kind outside 1..4 or an empty key rejects the whole package, not just that
                // entry.
                if (kind < 1 || kind > 4 || string.IsNullOrEmpty(key))
                {
                    error = "invalid entry #" + i;
                    entries.Clear();
                    return false;
                }

                entries.Add(new KnowledgeEntry((KnowledgeKind)kind, key, level));
            }

            return true;
        }
        catch (Exception ex)
        {
            entries.Clear();
            error = "malformed package: " + ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }
}
