using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using GroupRecipesWithPopups.Core;
using UnityEngine;

namespace GroupRecipesWithPopups.Example;

/// <summary>One game process in the world: its network instances, its player and HUD, and the loaded plug-in.</summary>
public sealed class Peer
{
    public string Name { get; internal set; }
    public ZNet Net { get; internal set; }
    public ZRoutedRpc Rpc { get; internal set; }
    /// <summary>Null on a dedicated server.</summary>
    public Player Player { get; internal set; }
    public Hud Hud { get; } = new Hud();
    public MessageHud MessageHud { get; } = new MessageHud();
    /// <summary>The GameObject that the loader created for the plug-in.</summary>
    public GameObject PluginObject { get; internal set; }
    internal List<KnowledgeEntry> Later { get; set; } = new List<KnowledgeEntry>();
}

/// <summary>
/// The host's part that the loader, the engine and the game play for the plug-in: the game's tables, the peers of
/// one world, and the frame loop that runs each peer's frame with the game's static instances set to that peer's.
/// Every line printed during a peer's frame names that peer.
/// </summary>
public sealed class Host
{
    public const long WorldUid = 20261214L;
    public const float FrameSeconds = 1f / 60f;
    /// <summary>The build HUD appears this long after the player, as after a spawn.</summary>
    public const float BuildHudDelaySeconds = 5f;
    /// <summary>When the "# later" entries of a player file are learned, as if picked up in play.</summary>
    public const float LaterSeconds = 30f;

    private static TextWriter _stdout;
    private static long _nextPeerUid = 1001L;

    private readonly List<ZRoutedRpc> _network = new List<ZRoutedRpc>();
    private readonly Dictionary<string, ItemDrop> _items = new Dictionary<string, ItemDrop>(StringComparer.Ordinal);
    private readonly Dictionary<string, Recipe> _recipes = new Dictionary<string, Recipe>(StringComparer.Ordinal);
    private readonly Dictionary<string, Piece> _pieces = new Dictionary<string, Piece>(StringComparer.Ordinal);
    private readonly ObjectDB _objectDb = new ObjectDB();
    private readonly ZNetScene _scene = new ZNetScene();
    private string _current = "host";

    /// <summary>Sets up the world <paramref name="worldName"/> with the game's things listed in ledger line form.</summary>
    public Host(string worldName, IEnumerable<string> gameLines)
    {
        WorldName = worldName;
        _stdout ??= Console.Out;
        Console.SetOut(new PeerWriter(this));
        foreach (KnowledgeEntry entry in Parse(gameLines, "game file"))
        {
            switch (entry.Kind)
            {
                case KnowledgeKind.Material:
                    Item(entry.Key);
                    break;
                case KnowledgeKind.Recipe:
                    _recipes[entry.Key] = new Recipe { name = entry.Key, m_item = Item(entry.Key) };
                    _objectDb.m_recipes.Add(_recipes[entry.Key]);
                    break;
                case KnowledgeKind.Piece:
                    var piece = new GameObject(entry.Key).AddComponent<Piece>();
                    piece.m_name = entry.Key;
                    piece.m_icon = new Sprite { name = entry.Key + " icon" };
                    _pieces[entry.Key] = piece;
                    _objectDb.m_items.Add(piece.gameObject);
                    break;
                case KnowledgeKind.Station:
                    var station = new GameObject(entry.Key).AddComponent<CraftingStation>();
                    station.m_name = entry.Key;
                    station.m_icon = new Sprite { name = entry.Key + " icon" };
                    _scene.m_prefabs.Add(station.gameObject);
                    break;
            }
        }

        ObjectDB.instance = _objectDb;
        ZNetScene.instance = _scene;
    }

    public string WorldName { get; }
    public List<Peer> Peers { get; } = new List<Peer>();
    /// <summary>Seconds run so far.</summary>
    public float Elapsed { get; private set; }
    /// <summary>Every line printed while this host was the newest, as it was printed.</summary>
    public List<string> Lines { get; } = new List<string>();

    /// <summary>The server's ledger file of this world.</summary>
    public string LedgerPath => Path.Combine(Paths.ConfigPath, "GroupRecipesWithPopups", GrwpPaths.LedgerFileName(WorldName, WorldUid));

    /// <summary>
    /// Starts a peer and loads the plug-in into it as the loader does. Its player knows what
    /// <paramref name="playerLines"/> lists before a "# later" line; without player lines the peer is a
    /// dedicated server.
    /// </summary>
    public Peer AddPeer(string name, bool server, string[] playerLines)
    {
        var peer = new Peer { Name = name };
        peer.Net = new ZNet(_nextPeerUid++, server, server && playerLines == null, WorldName, WorldUid);
        peer.Rpc = new ZRoutedRpc(peer.Net, _network);
        if (playerLines != null)
        {
            peer.Player = new Player();
            // The saved knowledge loads before the peer's HUD exists, so it shows no popups.
            MessageHud.instance = null;
            int later = Array.FindIndex(playerLines, line => line.Trim() == "# later");
            foreach (KnowledgeEntry entry in Parse(later < 0 ? playerLines : playerLines.Take(later), name + "'s player file"))
            {
                Learn(peer.Player, entry);
            }

            if (later >= 0)
            {
                peer.Later = Parse(playerLines.Skip(later + 1), name + "'s player file");
            }
        }

        Peers.Add(peer);
        Enter(peer);
        peer.PluginObject = new GameObject(nameof(Plugin));
        peer.PluginObject.AddComponent<Plugin>();
        return peer;
    }

    /// <summary>The peer leaves its world for this one, as a player joining another server with the same game running.</summary>
    public void Admit(Peer peer, Host from)
    {
        from.Peers.Remove(peer);
        peer.Net = new ZNet(peer.Net.Uid, false, false, WorldName, WorldUid);
        peer.Rpc = new ZRoutedRpc(peer.Net, _network);
        Peers.Add(peer);
    }

    /// <summary>Runs <paramref name="seconds"/> of frames; in each, every peer gets its packages and its components' Update.</summary>
    public void Run(float seconds)
    {
        for (int frame = (int)Math.Round(seconds / FrameSeconds); frame > 0; frame--)
        {
            Elapsed += FrameSeconds;
            UnityEngine.Time.unscaledDeltaTime = FrameSeconds;
            UnityEngine.Time.realtimeSinceStartup += FrameSeconds;
            foreach (Peer peer in Peers.ToArray())
            {
                Enter(peer);
                if (peer.Player != null && Elapsed >= BuildHudDelaySeconds && peer.Hud.m_buildUi == null)
                {
                    peer.Hud.m_buildUi = new GameObject("BuildHud");
                }

                if (Elapsed >= LaterSeconds && peer.Later.Count > 0)
                {
                    peer.Later.ForEach(entry => Learn(peer.Player, entry));
                    peer.Later.Clear();
                }

                peer.Rpc.Deliver();
                peer.PluginObject.SendMessage("Update");
            }
        }
    }

    /// <summary>What the peer's player knows, in ledger line form.</summary>
    public List<string> Known(Peer peer)
    {
        var lines = peer.Player.m_knownMaterial.Select(key => new KnowledgeEntry(KnowledgeKind.Material, key))
            .Concat(peer.Player.m_knownRecipes.Select(key => new KnowledgeEntry(_pieces.ContainsKey(key) ? KnowledgeKind.Piece : KnowledgeKind.Recipe, key)))
            .Concat(peer.Player.m_knownStations.Select(station => new KnowledgeEntry(KnowledgeKind.Station, station.Key, station.Value)))
            .Select(LedgerFileFormat.FormatLine).ToList();
        lines.Sort(StringComparer.Ordinal);
        return lines;
    }

    /// <summary>Prints a line that names <paramref name="peer"/>.</summary>
    public void Print(Peer peer, string text)
    {
        _current = peer.Name;
        Console.WriteLine(text);
    }

    private void Enter(Peer peer)
    {
        ZNet.instance = peer.Net;
        ZRoutedRpc.instance = peer.Rpc;
        Player.m_localPlayer = peer.Player;
        Hud.instance = peer.Hud;
        MessageHud.instance = peer.MessageHud;
        _current = peer.Name;
    }

    /// <summary>The player learns an entry through the game's own methods; a name the game lacks still counts.</summary>
    private void Learn(Player player, KnowledgeEntry entry)
    {
        switch (entry.Kind)
        {
            case KnowledgeKind.Material:
                player.AddKnownItem(_items.TryGetValue(entry.Key, out ItemDrop item) ? item.m_itemData : NewItem(entry.Key).m_itemData);
                break;
            case KnowledgeKind.Recipe:
                player.AddKnownRecipe(_recipes.TryGetValue(entry.Key, out Recipe recipe) ? recipe : new Recipe { m_item = NewItem(entry.Key) });
                break;
            case KnowledgeKind.Piece:
                player.AddKnownPiece(_pieces.TryGetValue(entry.Key, out Piece piece) ? piece : new Piece { m_name = entry.Key });
                break;
            case KnowledgeKind.Station:
                player.AddKnownStation(entry.Key, entry.Level);
                break;
        }
    }

    private ItemDrop Item(string key)
    {
        if (!_items.TryGetValue(key, out ItemDrop drop))
        {
            drop = NewItem(key);
            drop.m_itemData.m_shared.m_icon = new Sprite { name = key + " icon" };
            _items[key] = drop;
            _objectDb.m_items.Add(drop.gameObject);
        }

        return drop;
    }

    private static ItemDrop NewItem(string key)
    {
        var drop = new GameObject(key).AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = key;
        return drop;
    }

    private static List<KnowledgeEntry> Parse(IEnumerable<string> lines, string what)
    {
        LedgerParseResult result = LedgerFileFormat.Parse(lines);
        result.Warnings.ForEach(warning => Console.WriteLine(what + ": " + warning));
        return result.Entries;
    }

    /// <summary>Standard output, each line led by the host's clock and the name of the peer whose frame runs.</summary>
    private sealed class PeerWriter : TextWriter
    {
        private readonly Host _host;

        public PeerWriter(Host host)
        {
            _host = host;
        }

        public override Encoding Encoding => _stdout.Encoding;

        public override void WriteLine(string value)
        {
            string line = "[" + _host.Elapsed.ToString("00.000", System.Globalization.CultureInfo.InvariantCulture) + "s " + _host._current + "] " + value;
            _host.Lines.Add(line);
            _stdout.WriteLine(line);
        }
    }
}
