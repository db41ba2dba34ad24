/*
 * Drives the plug-in end to end through the example's Host. Each test builds one or more hosts
 * over the shared Game list and adds peers with starting knowledge lines. It then advances the
 * host's clock a number of seconds and checks what each peer printed (Said, TimesOf), what it
 * knows (Known) and the ledger file on disk. Settings are written before the first AddPeer,
 * because the plug-in reads its settings file when it loads.
 */
using System.IO;
using System.Linq;
using BepInEx;
using GroupRecipesWithPopups.Core;
using GroupRecipesWithPopups.Example;
using GroupRecipesWithPopups.Net;
using Xunit;

namespace GroupRecipesWithPopups.Tests;

/// <summary>One test a job of the plug-in, with the peers run by the example's host.</summary>
public sealed class JobTests : WorldTest
{
    [Fact]
    public void Load_BindsTheSettingsFileAddsTheDriverAndLogs()
    {
        // A peer added with null knowledge rather than a list runs without a local player, as the
        // dedicated server's log line later shows.
        var host = new Host("Load", Game);
        Peer server = host.AddPeer("server", true, null);

        // The level is padded to seven characters ("Info   "), so the exact text is matched, not
        // only the message.
        Assert.Contains("[Info   :GroupRecipes with Popups] GroupRecipes with Popups 1.0.2 loaded.", Said(host, server));
        Assert.NotNull(server.PluginObject.GetComponent<SyncDriver>());
        // WorldTest points Paths.ConfigPath at a fresh temporary folder, so this file can hold
        // only what the plug-in wrote on load.
        string settings = File.ReadAllText(Path.Combine(Paths.ConfigPath, "renratra.GroupRecipesWithPopups.cfg"));
        // These are the defaults the later tests override; MaxPopupsOnJoin = 25 is the cap CatchUp
        // relies on.
        foreach (string line in new[] { "ShowNotifications = True", "Items = True", "RecipesAndPieces = True", "CraftingStations = True",
                     "EnablePopups = True", "MaxPopupsOnJoin = 25", "PopupIntervalSeconds = 0.3" })
        {
            Assert.Contains(line, settings);
        }
    }

    [Fact]
    public void Session_StartsInEachRoleAndANewWorldStartsWithNoKnowledgeOfTheOld()
    {
        var first = new Host("First", Game);
        Peer server = first.AddPeer("server", true, [Line("Material", "Wood")]);
        Peer client = first.AddPeer("client", false, [Line("Material", "Stone")]);
        first.Run(5f);
        Assert.Contains(Said(first, server), line => line.EndsWith("Sync session started (server role)."));
        Assert.Contains(Said(first, client), line => line.EndsWith("Sync session started (client role)."));

        // The second world gets a new name, so it opens a ledger of its own rather than the first
        // world's.
        var second = new Host("Second", Game);
        Peer dedicated = second.AddPeer("dedicated", true, null);
        // The client moves from the first host into the second, carrying Stone and the Wood it
        // learned from the first server.
        second.Admit(client, first);
        second.Run(5f);

        Assert.Contains(Said(second, dedicated), line => line.EndsWith("Sync session started (server role, no local player)."));
        Assert.Contains(Said(second, client), line => line.EndsWith("Sync session started (client role)."));
        // The new ledger holds only the two entries the client brought; nothing from the first
        // server's ledger leaks in.
        Assert.Equal(["#grwp-ledger v1", Line("Material", "Stone"), Line("Material", "Wood")], File.ReadAllLines(second.LedgerPath));
    }

    [Fact]
    public void Share_TheFirstUploadIsBulkAndALaterDiscoveryGoesOutAloneLive()
    {
        // With a cap of 2, a bulk of four unknown entries yields two popups and one summary
        // message.
        Settings("[Display]\nMaxPopupsOnJoin = 2\n");
        var host = new Host("Share", Game);
        // Stone follows the '# later' line, and the expected output pops it up on its own after
        // the capped batch.
        host.AddPeer("server", true, [Line("Material", "Wood"), Line("Recipe", "Club"), Line("Piece", "Wall"), Line("Station", "Forge", 2), "# later", Line("Material", "Stone")]);
        Peer client = host.AddPeer("client", false, []);
        host.Run(32f);

        // Known returns entries ordered by kind and then key, so Stone comes before Wood
        // regardless of arrival order.
        Assert.Equal([Line("Material", "Stone"), Line("Material", "Wood"), Line("Piece", "Wall"), Line("Recipe", "Club"), Line("Station", "Forge", 2)], host.Known(client));
        // Trace: the bulk carries Wood, Club, Wall and Forge. Wood and Club use up the cap of 2,
        // and Wall and Forge become "2 more". Stone then arrives later with its own popup, not
        // counted against the cap.
        Assert.Equal(["Unlock popup: $msg_newmaterial Wood [Wood icon]", "Unlock popup: $msg_newrecipe Club [Club icon]",
            "Message TopLeft: GroupRecipes: 2 more unlocks were synchronised without popup", "Unlock popup: $msg_newmaterial Stone [Stone icon]"],
            Said(host, client).Where(line => line.StartsWith("Message") || line.StartsWith("Unlock")));
    }

    [Fact]
    public void Ledger_TheServerAppendsEveryNewEntryAndTheNextStartLoadsIt()
    {
        var first = new Host("Ledger", Game);
        first.AddPeer("server", true, [Line("Material", "Wood"), Line("Recipe", "Club"), Line("Piece", "Wall"), Line("Station", "Forge", 2)]);
        first.AddPeer("client", false, [Line("Material", "Stone")]);
        first.Run(5f);
        // The ledger keeps arrival order: the server's four entries as listed, then the Stone
        // uploaded by the client.
        Assert.Equal(["#grwp-ledger v1", Line("Material", "Wood"), Line("Recipe", "Club"), Line("Piece", "Wall"), Line("Station", "Forge", 2), Line("Material", "Stone")],
            File.ReadAllLines(first.LedgerPath));
        File.AppendAllText(first.LedgerPath, "Bogus\tWood\t0\n");

        // The same host name as the first world means this start reads the ledger written above.
        var second = new Host("Ledger", Game);
        Peer server = second.AddPeer("server", true, null);
        second.Run(1f);

        Assert.Contains("[Warning:GroupRecipes with Popups] Ledger file " + second.LedgerPath + ": line 7: unknown kind 'Bogus'", Said(second, server));
        // The bad line is skipped with a warning and the other five entries still load.
        Assert.Contains("[Info   :GroupRecipes with Popups] Ledger " + second.LedgerPath + " loaded: 5 entries.", Said(second, server));
    }

    [Fact]
    public void Ledger_AFileOfAnotherVersionIsLeftUntouched()
    {
        var host = new Host("Newer", Game);
        // The folder and file must exist before AddPeer so the server finds them when it starts.
        Directory.CreateDirectory(Path.GetDirectoryName(host.LedgerPath));
        File.WriteAllText(host.LedgerPath, "#grwp-ledger v2\nMaterial\tStone\t0\n");
        host.AddPeer("server", true, [Line("Material", "Wood")]);
        host.Run(5f);

        // After five seconds with Wood to record, the v2 file is unchanged: not rewritten, and
        // Wood is not appended.
        Assert.Equal("#grwp-ledger v2\nMaterial\tStone\t0\n", File.ReadAllText(host.LedgerPath));
    }

    [Fact]
    public void CatchUp_TheWholeLedgerReachesTheServersPlayerAndAJoiningClientWithTheCapPerSender()
    {
        string[] materials = Enumerable.Range(1, 600).Select(i => Line("Material", "Ore " + i)).ToArray();
        // The 600 ores are added to the game's list, so every ledger entry names something that
        // exists.
        var host = new Host("CatchUp", [.. Game, .. materials]);
        Directory.CreateDirectory(Path.GetDirectoryName(host.LedgerPath));
        File.WriteAllLines(host.LedgerPath, ["#grwp-ledger v1", .. materials]);
        Peer server = host.AddPeer("server", true, []);
        Peer client = host.AddPeer("client", false, []);
        host.Run(15f);

        foreach (Peer peer in new[] { server, client })
        {
            Assert.Equal(600, host.Known(peer).Count);
            // 25 is the default MaxPopupsOnJoin, and 600 - 25 = 575 entries arrive without a
            // popup.
            Assert.Equal(25, Said(host, peer).Count(line => line.StartsWith("Unlock popup")));
            Assert.Contains("Message TopLeft: GroupRecipes: 575 more unlocks were synchronised without popup", Said(host, peer));
        }
    }

    [Fact]
    public void Apply_PopupsComeInOrderOnePerIntervalAndStationsOnlyRise()
    {
        // A one-second interval makes the spacing between popups measurable.
        Settings("[Display]\nPopupIntervalSeconds = 1\n");
        var host = new Host("Order", Game);
        // The server lists Station first, yet the expected popups run Material, Piece, Recipe,
        // Station.
        Peer server = host.AddPeer("server", true, [Line("Station", "Forge", 2), Line("Piece", "Wall"), Line("Recipe", "Club"), Line("Material", "Wood")]);
        Peer client = host.AddPeer("client", false, [Line("Station", "Forge", 1)]);
        host.Run(10f);

        string[] popups = Said(host, client).Where(line => line.StartsWith("Unlock popup")).ToArray();
        Assert.Equal(["Unlock popup: $msg_newmaterial Wood [Wood icon]", "Unlock popup: $msg_newpiece Wall [Wall icon]",
            "Unlock popup: $msg_newrecipe Club [Club icon]", "Unlock popup: $msg_newstation_level Forge $msg_level 2 [Forge icon]"], popups);
        float[] times = TimesOf(host, client, "Unlock popup");
        // Each gap between consecutive popups must lie within 0.99 to 1.02 seconds of the host's
        // clock.
        Assert.All(times.Zip(times.Skip(1)), pair => Assert.InRange(pair.Second - pair.First, 0.99f, 1.02f));
        // The client's Forge at level 1 does not lower the server's level 2.
        Assert.Contains(Line("Station", "Forge", 2), host.Known(server));
    }

    [Fact]
    public void Apply_PiecesWaitForTheBuildHud()
    {
        // With no popup interval, only the build HUD delay decides when the piece is applied.
        Settings("[Display]\nPopupIntervalSeconds = 0\n");
        var host = new Host("Hud", Game);
        host.AddPeer("server", true, [Line("Piece", "Wall")]);
        Peer client = host.AddPeer("client", false, []);
        host.Run(4.5f);
        // The two runs, 4.5 and then 5.5 seconds in, bracket the moment the piece is applied.
        Assert.DoesNotContain(Line("Piece", "Wall"), host.Known(client));

        host.Run(1f);
        Assert.Contains(Line("Piece", "Wall"), host.Known(client));
        Assert.InRange(TimesOf(host, client, "Unlock popup: $msg_newpiece Wall").Single(), Host.BuildHudDelaySeconds, Host.BuildHudDelaySeconds + 0.02f);
    }

    [Fact]
    public void Apply_WithoutPopupsEverythingIsSilentAndAMissingNameIsWrittenWithOneWarning()
    {
        Settings("[Display]\nEnablePopups = false\n");
        var host = new Host("Silent", Game);
        // Unobtainium is not in the Game list, so the client cannot resolve it.
        host.AddPeer("server", true, [Line("Material", "Wood"), Line("Material", "Unobtainium"), Line("Recipe", "Club"), Line("Station", "Forge", 1)]);
        Peer client = host.AddPeer("client", false, []);
        host.Run(5f);

        // All four entries are recorded, including the unresolved one.
        Assert.Equal(4, host.Known(client).Count);
        string[] said = Said(host, client);
        Assert.DoesNotContain(said, line => line.StartsWith("Unlock popup"));
        Assert.Single(said, line => line.Contains("Item 'Unobtainium' does not exist in this game"));
        Assert.Single(said, line => line == "Available pieces list updated.");
        // With popups off, every synced unlock counts toward the summary: 4 of 4.
        Assert.Contains("Message TopLeft: GroupRecipes: 4 more unlocks were synchronised without popup", said);
    }

    [Fact]
    public void Settings_AKindSwitchedOffIsNeitherSentNorReceived()
    {
        Settings("[Sync]\nItems = false\n");
        var host = new Host("Switch", Game);
        host.AddPeer("server", true, [Line("Material", "Wood"), Line("Recipe", "Club")]);
        Peer client = host.AddPeer("client", false, [Line("Material", "Stone")]);
        host.Run(5f);

        // The client keeps its own Stone but does not receive Wood, since Material lines fall
        // under Items.
        Assert.Equal([Line("Material", "Stone"), Line("Recipe", "Club")], host.Known(client));
        // Neither the server's Wood nor the client's Stone reaches the ledger; only Club is
        // recorded.
        Assert.Equal(["#grwp-ledger v1", Line("Recipe", "Club")], File.ReadAllLines(host.LedgerPath));
    }

    [Fact]
    public void BadPackages_AreIgnoredWithOneWarningAndGoodOnesStillApply()
    {
        var host = new Host("Bad", Game);
        Peer server = host.AddPeer("server", true, []);
        Peer client = host.AddPeer("client", false, []);
        host.Run(4f);

        var bad = new ZPackage();
        // The first byte is the protocol version, so 7 is rejected before anything else is read.
        bad.Write((byte)7);
        server.Rpc.InvokeRoutedRPC(0L, SyncProtocol.RpcNew, bad);
        // The same bad package is sent twice, yet the client warns only once for that sender.
        server.Rpc.InvokeRoutedRPC(0L, SyncProtocol.RpcNew, bad);
        server.Rpc.InvokeRoutedRPC(0L, SyncProtocol.RpcNew, SyncProtocol.Encode([new KnowledgeEntry(KnowledgeKind.Material, "Stone")], 0, 1, SyncProtocol.FlagFinal));
        // A valid package sent after the bad ones must still apply.
        host.Run(1f);

        Assert.Single(Said(host, client), line => line.Contains("NEW handler: ignoring bad package from ") && line.EndsWith("(unsupported protocol version 7)"));
        Assert.Equal([Line("Material", "Stone")], host.Known(client));
    }
}
