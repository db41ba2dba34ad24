/*
 * Checks the Core rules the plug-in's jobs depend on. Each test builds its inputs, calls one Core
 * type and compares the result with a traced expectation. The types tested are the file-name
 * sanitizer, the line format and parser, the deduplicating Ledger and KnowledgeSnapshot, the popup
 * planner and pump, and the ledger file on disk. Only the last test touches the file system, in
 * its own temporary directory.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GroupRecipesWithPopups.Core;
using Xunit;

namespace GroupRecipesWithPopups.Tests;

/// <summary>The rules of GroupRecipesWithPopups.Core that the jobs rest on.</summary>
public sealed class CoreRulesTests
{
    /// <summary>
    /// Helpers that keep the expected lists short; a station's level is the only field that varies
    /// within a kind.
    /// </summary>
    private static KnowledgeEntry Material(string key) => new KnowledgeEntry(KnowledgeKind.Material, key);
    private static KnowledgeEntry Recipe(string key) => new KnowledgeEntry(KnowledgeKind.Recipe, key);
    private static KnowledgeEntry Piece(string key) => new KnowledgeEntry(KnowledgeKind.Piece, key);
    private static KnowledgeEntry Station(string key, int level) => new KnowledgeEntry(KnowledgeKind.Station, key, level);

    /// <summary>
    /// Separators, reserved characters and the control character each become '_'; leading and
    /// trailing spaces and dots are trimmed; a name with nothing left falls back to "world".
    /// </summary>
    [Theory]
    [InlineData("My World", "My World")]
    [InlineData("a/b\\c:d*e?f\"g<h>i|j\u0001", "a_b_c_d_e_f_g_h_i_j_")]
    [InlineData("  name. . ", "name")]
    [InlineData("..hidden", "hidden")]
    [InlineData("   ", "world")]
    [InlineData("...", "world")]
    public void SanitizeFileComponent_MakesOneSafePathComponent(string name, string expected)
    {
        Assert.Equal(expected, GrwpPaths.SanitizeFileComponent(name));
    }

    [Fact]
    public void SanitizeFileComponent_CutsAt64WithoutASplitSurrogateOrTrailingDot()
    {
        // 63 'a's plus ".bbb" is 67 characters; cutting to 64 leaves a trailing '.', which is
        // dropped, giving 63 'a's.
        Assert.Equal(new string('a', 63), GrwpPaths.SanitizeFileComponent(new string('a', 63) + ".bbb"));
        // The emoji is a surrogate pair at positions 64 and 65, so a cut at 64 would split it; the
        // lone high surrogate is dropped as well.
        Assert.Equal(new string('a', 63), GrwpPaths.SanitizeFileComponent(new string('a', 63) + "\U0001F600" + "zz"));
        // The world name is sanitized, then joined to the world UID with '_' and given ".txt".
        Assert.Equal("My_World_42.txt", GrwpPaths.LedgerFileName("My/World", 42));
    }

    [Fact]
    public void FormatLine_EscapesTheKeyAndTryParseLineReadsItBack()
    {
        KnowledgeEntry entry = Station("a\\b\tc\nd\re", 7);
        string line = LedgerFileFormat.FormatLine(entry);

        // Backslash, tab, newline and carriage return in the key are escaped, so the three
        // tab-separated fields survive; the added "\r" stands for a CRLF line ending, which must
        // still parse.
        Assert.Equal("Station\ta\\\\b\\tc\\nd\\re\t7", line);
        Assert.True(LedgerFileFormat.TryParseLine(line + "\r", out KnowledgeEntry parsed, out _));
        Assert.Equal(entry, parsed);
    }

    /// <summary>
    /// The kind is case sensitive, a lone or trailing backslash is an invalid escape, and a
    /// negative level is rejected; each message is the exact text later shown in warnings.
    /// </summary>
    [Theory]
    [InlineData("Material\tWood", "expected 3 tab separated fields but found 2")]
    [InlineData("material\tWood\t0", "unknown kind 'material'")]
    [InlineData("Material\tWo\\od\t0", "invalid escape sequence in key")]
    [InlineData("Material\tWood\\\t0", "invalid escape sequence in key")]
    [InlineData("Material\t\t0", "empty key")]
    [InlineData("Station\tForge\t-1", "invalid level '-1'")]
    public void TryParseLine_RejectsABadLine(string line, string error)
    {
        Assert.False(LedgerFileFormat.TryParseLine(line, out _, out string message));
        Assert.Equal(error, message);
    }

    [Fact]
    public void Parse_SkipsCommentsBlanksAndBadLinesAndStopsAtAnotherVersion()
    {
        LedgerParseResult result = LedgerFileFormat.Parse(["\uFEFF#grwp-ledger v1 ", "", "# note", "Material\tWood\t0", "Bad", "Recipe\tClub\t0"]);
        Assert.True(result.IsSupported);
        Assert.Equal([Material("Wood"), Recipe("Club")], result.Entries);
        Assert.Equal(["line 5: expected 3 tab separated fields but found 1"], result.Warnings);

        // A header of another version stops parsing: entries above it are kept and everything
        // below it is ignored.
        LedgerParseResult newer = LedgerFileFormat.Parse(["Material\tWood\t0", "#grwp-ledger v2", "Recipe\tClub\t0"]);
        Assert.False(newer.IsSupported);
        Assert.Equal([Material("Wood")], newer.Entries);
        Assert.Equal(["line 2: unsupported ledger header '#grwp-ledger v2'"], newer.Warnings);
    }

    [Fact]
    public void Ledger_DeduplicatesAndKeepsTheHighestStationLevelInPlace()
    {
        var ledger = new Ledger();
        List<KnowledgeEntry> changed = ledger.AddRange([Station("Forge", 1), Material("Wood"), Material("Wood"), Station("Forge", 3), Station("Forge", 2),
            Material(""), default]);

        // The changed list holds new entries and level raises in input order; the repeated Wood,
        // the lower Forge 2, the empty key and the default entry change nothing.
        Assert.Equal([Station("Forge", 1), Material("Wood"), Station("Forge", 3)], changed);
        // A station keeps the position it was first added at even when its level later rises.
        Assert.Equal([Station("Forge", 3), Material("Wood")], ledger.Entries);
        // A lower level counts as known, a higher one does not, and the kind is part of an entry's
        // identity, so Piece "Wood" is not Material "Wood".
        Assert.True(ledger.Contains(Station("Forge", 2)));
        Assert.False(ledger.Contains(Station("Forge", 4)));
        Assert.False(ledger.Contains(Piece("Wood")));
    }

    [Fact]
    public void Diff_ReportsWhatIsNotKnownOnceWithItsHighestLevel()
    {
        var snapshot = new KnowledgeSnapshot();
        snapshot.RecordRange([Material("Wood"), Station("Forge", 2), Station("Forge", 1)]);

        // Bench 1 and Bench 3 merge into one Bench 3 at Bench's first position; Forge 3 is
        // reported because only level 2 was recorded, even though Forge 1 came later.
        List<KnowledgeEntry> missing = snapshot.Diff([Material("Wood"), Station("Forge", 2), Station("Bench", 1), Recipe("Club"), Station("Bench", 3), Station("Forge", 3)]);

        Assert.Equal([Station("Bench", 3), Recipe("Club"), Station("Forge", 3)], missing);
    }

    [Fact]
    public void BuildPlan_OrdersByKindDeduplicatesAndCapsThePopups()
    {
        // Steps are ordered Material, Recipe, Piece, Station, keeping first appearance within a
        // kind; duplicates merge, Forge keeps level 2, and the default entry is dropped.
        PopupPlan plan = PopupPlanner.BuildPlan([Station("Forge", 1), Recipe("Club"), Material("Wood"), Piece("Wall"), Material("Stone"), Station("Forge", 2), Material("Wood"), default], 2);

        Assert.Equal([Material("Wood"), Material("Stone"), Recipe("Club"), Piece("Wall"), Station("Forge", 2)], plan.Steps.Select(s => s.Entry));
        // With a cap of 2, only the first two steps show a popup; the other three are applied
        // silently.
        Assert.Equal([true, true, false, false, false], plan.Steps.Select(s => s.ShowPopup));
        Assert.Equal((2, 3), (plan.PopupCount, plan.HiddenCount));
        // A negative cap shows no popups at all.
        Assert.Equal(0, PopupPlanner.BuildPlan([Material("Wood")], -1).PopupCount);
    }

    [Fact]
    public void PopupPump_ReleasesOnePopupPerIntervalAndSilentOnesAtOnce()
    {
        // Three popups, A, B and C, one interval apart; D is silent because of the cap of 3.
        var pump = new PopupPump(PopupPlanner.BuildPlan([Material("A"), Material("B"), Material("C"), Recipe("D")], 3), 1.0);

        pump.Tick(0.5);
        Assert.False(pump.TryDequeue(out _, out _));
        // Silent steps wait behind the popups queued ahead of them: D is not released here, but
        // only once C is out.
        Assert.False(pump.TryDequeueSilent(out _));
        pump.Tick(3.0);
        Assert.True(pump.TryDequeue(out KnowledgeEntry first, out bool popup));
        Assert.Equal((Material("A"), true), (first, popup));
        // After a stall the carried time is capped at one interval: one more now, then a full wait.
        Assert.True(pump.TryDequeue(out _, out _));
        Assert.False(pump.TryDequeue(out _, out _));
        pump.Tick(1.0);
        Assert.True(pump.TryDequeue(out _, out _));
        Assert.True(pump.TryDequeueSilent(out KnowledgeEntry silent));
        Assert.Equal(Recipe("D"), silent);
        Assert.True(pump.IsEmpty);
    }

    [Fact]
    public void LedgerFile_AppendsUnderTheHeaderAndLeavesAnotherVersionAlone()
    {
        string directory = Directory.CreateTempSubdirectory("grwp-").FullName;
        string path = Path.Combine(directory, "sub", "w_1.txt");
        var file = new LedgerFile(path);
        // The first append creates the missing "sub" directory and writes the v1 header with '\n'
        // line endings.
        Assert.True(file.Append([Material("Wood")]));
        // Text appended elsewhere without a final newline must not run into the next append's
        // first line.
        File.AppendAllText(path, "Recipe\tClub\t0");
        Assert.True(file.Append([Station("Forge", 2)]));
        Assert.Equal("#grwp-ledger v1\nMaterial\tWood\t0\nRecipe\tClub\t0\nStation\tForge\t2\n", File.ReadAllText(path));

        var ledger = new Ledger();
        file.Load(ledger);
        Assert.Equal(3, ledger.Count);

        File.WriteAllText(path, "#grwp-ledger v9\n");
        var newer = new LedgerFile(path);
        newer.Load(ledger);
        // A file with another version's header is read without being changed, and Append refuses
        // it and returns false.
        Assert.False(newer.Append([Material("Stone")]));
        Assert.Equal("#grwp-ledger v9\n", File.ReadAllText(path));
        Directory.Delete(directory, true);
    }
}
