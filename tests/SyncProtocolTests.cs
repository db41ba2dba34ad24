/*
 * Tests SyncProtocol's package format directly, without a host. EncodeChunks splits entries into
 * packages, and TryDecode reads one back into entries, flags and an error message. Each decode
 * reads from a new ZPackage built from a package's bytes. A rejected package yields an empty entry
 * list, never a partial one.
 */
using System.Collections.Generic;
using System.Linq;
using GroupRecipesWithPopups.Core;
using GroupRecipesWithPopups.Net;
using Xunit;

namespace GroupRecipesWithPopups.Tests;

public sealed class SyncProtocolTests
{
    [Fact]
    public void EncodeChunks_SplitsInto500sAndOnlyTheLastIsFinal()
    {
        // Trace: 1200 entries split into chunks of 500, 500 and 200, and each entry keeps its
        // index as its level.
        List<KnowledgeEntry> entries = Enumerable.Range(0, 1200).Select(i => new KnowledgeEntry(KnowledgeKind.Station, "S" + i, i)).ToList();

        var decoded = SyncProtocol.EncodeChunks(entries, bulk: true).Select(package =>
        {
            Assert.True(SyncProtocol.TryDecode(new ZPackage(package.GetArray()), out List<KnowledgeEntry> chunk, out byte flags, out _));
            return (chunk, flags);
        }).ToList();

        Assert.Equal([500, 500, 200], decoded.Select(d => d.chunk.Count));
        // Every chunk carries the bulk flag, and the final flag is added only to the last.
        Assert.Equal([SyncProtocol.FlagBulk, SyncProtocol.FlagBulk, SyncProtocol.FlagBulk | SyncProtocol.FlagFinal], decoded.Select(d => (int)d.flags));
        Assert.Equal(entries, decoded.SelectMany(d => d.chunk));
    }

    [Fact]
    public void EncodeChunks_OfNothingIsOneEmptyFinalPackage()
    {
        // An empty list still yields exactly one package, flagged final.
        ZPackage package = Assert.Single(SyncProtocol.EncodeChunks([], bulk: false));

        Assert.True(SyncProtocol.TryDecode(package, out List<KnowledgeEntry> entries, out byte flags, out _));
        Assert.Empty(entries);
        Assert.Equal(SyncProtocol.FlagFinal, flags);
    }

    [Theory]
    [InlineData(2, 0, 0, null, "unsupported protocol version 2")]
    [InlineData(1, 100001, 0, null, "implausible entry count 100001")]
    [InlineData(1, 1, 5, "Wood", "invalid entry #0")]
    [InlineData(1, 1, 1, "", "invalid entry #0")]
    [InlineData(1, 2, 1, "Wood", "malformed package: EndOfStreamException")]
    public void TryDecode_RejectsABadPackageWhole(byte version, int count, byte kind, string key, string error)
    {
        // Layout: version byte, flags byte, entry count, then per entry a kind byte, key string
        // and level int.
        var package = new ZPackage();
        package.Write(version);
        package.Write((byte)0);
        package.Write(count);
        // With count 2 but one entry, the second read runs off the end and raises
        // EndOfStreamException.
        if (key != null)
        {
            // A single entry, whatever the count promised.
            package.Write(kind);
            package.Write(key);
            package.Write(0);
        }

        Assert.False(SyncProtocol.TryDecode(package, out List<KnowledgeEntry> entries, out _, out string message));
        // StartsWith is used because the message may carry more after the given prefix.
        Assert.StartsWith(error, message);
        Assert.Empty(entries);
    }
}
