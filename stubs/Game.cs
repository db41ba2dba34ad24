// Stand-in for the game's own assembly, which no package registry here serves: its network (several peers
// in one process), the item, recipe, piece and station tables, the player's knowledge and the HUD, with only
// the members that the plug-in calls and the ones that the host program needs to set a world up.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public class ZNet
{
    public static ZNet instance;

    private readonly bool _server;
    private readonly bool _dedicated;
    private readonly string _worldName;
    private readonly long _worldUid;

    public ZNet(long uid, bool server, bool dedicated, string worldName, long worldUid)
    {
        Uid = uid;
        _server = server;
        _dedicated = dedicated;
        _worldName = worldName;
        _worldUid = worldUid;
    }

    internal long Uid { get; }

    public bool IsServer() => _server;
    public bool IsDedicated() => _dedicated;
    public string GetWorldName() => _worldName;
    public long GetWorldUID() => _worldUid;

    /// <summary>The UID of this process's peer.</summary>
    public static long GetUID() => instance?.Uid ?? 0L;
}

/// <summary>
/// Routed calls between the peers of one network. A package goes to its target peers and waits there until
/// the receiver's frame calls Deliver, which hands a fresh copy and the sender's UID to the registered handler.
/// </summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private readonly ZNet _net;
    private readonly List<ZRoutedRpc> _network;
    private readonly Dictionary<string, Action<long, ZPackage>> _handlers = new Dictionary<string, Action<long, ZPackage>>();
    private readonly Queue<(long Sender, string Method, byte[] Data)> _inbox = new Queue<(long, string, byte[])>();

    /// <summary>Joins the peer <paramref name="net"/> to <paramref name="network"/>, the peers of one world.</summary>
    public ZRoutedRpc(ZNet net, List<ZRoutedRpc> network)
    {
        _net = net;
        _network = network;
        network.Add(this);
    }

    public void Register<T>(string name, Action<long, T> handler) where T : ZPackage
    {
        _handlers[name] = (sender, package) => handler(sender, (T)package);
    }

    /// <summary>Sends to the server.</summary>
    public void InvokeRoutedRPC(string method, ZPackage package)
    {
        foreach (ZRoutedRpc peer in _network)
            if (peer._net.IsServer()) peer._inbox.Enqueue((_net.Uid, method, package.GetArray()));
    }

    /// <summary>Sends to the peer with UID <paramref name="target"/>; 0 sends to every peer, the sender included.</summary>
    public void InvokeRoutedRPC(long target, string method, ZPackage package)
    {
        foreach (ZRoutedRpc peer in _network)
            if (target == 0L || peer._net.Uid == target) peer._inbox.Enqueue((_net.Uid, method, package.GetArray()));
    }

    /// <summary>Hands every waiting package to its handler; packages for an unregistered name are dropped.</summary>
    public void Deliver()
    {
        while (_inbox.Count > 0)
        {
            var (sender, method, data) = _inbox.Dequeue();
            if (_handlers.TryGetValue(method, out Action<long, ZPackage> handler)) handler(sender, new ZPackage(data));
        }
    }
}

/// <summary>A binary package: values are read back in the order they were written; reading past the end throws.</summary>
public class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private BinaryReader _reader;

    public ZPackage()
    {
        _stream = new MemoryStream();
        _writer = new BinaryWriter(_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        _writer.Write(data);
    }

    public void Write(byte value) => _writer.Write(value);
    public void Write(int value) => _writer.Write(value);
    public void Write(string value) => _writer.Write(value);

    public byte ReadByte() => Reader.ReadByte();
    public int ReadInt() => Reader.ReadInt32();
    public string ReadString() => Reader.ReadString();

    public byte[] GetArray() => _stream.ToArray();

    private BinaryReader Reader => _reader ??= new BinaryReader(new MemoryStream(GetArray()), Encoding.UTF8);
}

public class ObjectDB
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    /// <summary>Every build piece among the item prefabs.</summary>
    public List<Piece> GetAllBuildPieces(bool includeAll)
    {
        var pieces = new List<Piece>();
        foreach (GameObject prefab in m_items)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null) pieces.Add(piece);
        }
        return pieces;
    }
}

public class ZNetScene
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public Sprite GetIcon() => m_shared.m_icon;

        public class SharedData
        {
            public string m_name;
            public Sprite m_icon;
        }
    }
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
}

public class Piece : MonoBehaviour
{
    public string m_name;
    public Sprite m_icon;
    public PieceCategory m_category;

    public enum PieceCategory
    {
        Misc,
        Food,
        Drink,
        Meads
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name;
    public Sprite m_icon;
}

public class Hud
{
    public static Hud instance;

    /// <summary>The build menu; null until the player has spawned.</summary>
    public GameObject m_buildUi;
}

public class MessageHud
{
    public static MessageHud instance;

    public enum MessageType
    {
        TopLeft
    }

    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        Console.WriteLine("Unlock popup: " + topic + " " + description + (icon == null ? " (no icon)" : " [" + icon.name + "]"));
    }
}

/// <summary>The local player's knowledge: materials, recipes and pieces, and the level of each crafting station.</summary>
public class Player
{
    public static Player m_localPlayer;

    internal readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    internal readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    internal readonly Dictionary<string, int> m_knownStations = new Dictionary<string, int>();

    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (m_knownMaterial.Add(item.m_shared.m_name)) ShowUnlock(item.GetIcon(), "$msg_newmaterial", item.m_shared.m_name);
    }

    internal void AddKnownRecipe(Recipe recipe)
    {
        ItemDrop.ItemData item = recipe.m_item.m_itemData;
        if (m_knownRecipes.Add(item.m_shared.m_name)) ShowUnlock(item.GetIcon(), "$msg_newrecipe", item.m_shared.m_name);
    }

    internal void AddKnownPiece(Piece piece)
    {
        if (m_knownRecipes.Add(piece.m_name)) ShowUnlock(piece.m_icon, "$msg_newpiece", piece.m_name);
    }

    /// <summary>Records a station used at <paramref name="level"/>; the known level only rises.</summary>
    internal void AddKnownStation(string station, int level)
    {
        if (!m_knownStations.TryGetValue(station, out int known) || known < level) m_knownStations[station] = level;
    }

    internal void UpdateKnownRecipesList() => Console.WriteLine("Known recipes list updated: " + m_knownRecipes.Count + " recipes and pieces.");
    internal void UpdateAvailablePiecesList() => Console.WriteLine("Available pieces list updated.");

    public void Message(MessageHud.MessageType type, string text) => Console.WriteLine("Message " + type + ": " + text);

    private static void ShowUnlock(Sprite icon, string topic, string description)
    {
        if (MessageHud.instance != null) MessageHud.instance.QueueUnlockMsg(icon, topic, description);
    }
}
