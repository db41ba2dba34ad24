using System;
using System.IO;
using GroupRecipesWithPopups.Example;

// The host's part for the plug-in: one world with a server and its clients, each a peer with the plug-in loaded,
// run for 60 simulated seconds.
if (args.Length < 3)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <world name> <game file> <server player file | --dedicated> [<client player file> ...]");
    return 2;
}

var host = new Host(args[0], File.ReadAllLines(args[1]));
Peer server = host.AddPeer("server", true, args[2] == "--dedicated" ? null : File.ReadAllLines(args[2]));
for (int i = 3; i < args.Length; i++)
{
    host.AddPeer("client" + (i - 2), false, File.ReadAllLines(args[i]));
}

host.Run(60f);
foreach (Peer peer in host.Peers)
{
    if (peer.Player != null)
    {
        host.Known(peer).ForEach(line => host.Print(peer, "knows " + line.Replace('\t', ' ')));
    }
}

host.Print(server, "ledger file: " + host.LedgerPath);
return 0;
