/*
 * Tests CodeFirstFingerprint, which turns an entity type's structure into a hash string. It also
 * compares that string with cached values to decide which types need a schema sync.
 */
using SqlSugar;
using SyleZo.Core.Data.CodeFirst;

namespace SyleZo.Core.Data.Tests;

public class FingerprintTests
{
    private sealed class Shape
    {
        [SugarColumn(Length = 50)]
        public string Name { get; set; } = string.Empty;
    }

    private sealed class WiderShape
    {
        [SugarColumn(Length = 100)]
        public string Name { get; set; } = string.Empty;
    }

    [SplitTable(SplitType.Month)]
    private sealed class SplitShape
    {
        public string Name { get; set; } = string.Empty;
    }

    [Fact]
    public void Fingerprints_are_stable_and_follow_the_structure()
    {
        var fingerprint = new CodeFirstFingerprint();
        var first = fingerprint.ComputeFingerprint(typeof(Shape));

        Assert.Equal(first, fingerprint.ComputeFingerprint(typeof(Shape)));
        // The result is 64 uppercase hex characters, and changing the column length from 50 to 100
        // changes it.
        Assert.Matches("^[0-9A-F]{64}$", first);
        Assert.NotEqual(first, fingerprint.ComputeFingerprint(typeof(WiderShape)));
    }

    [Fact]
    public void Only_new_changed_and_split_entities_need_a_sync()
    {
        var fingerprint = new CodeFirstFingerprint();
        // Keys are full type names. Shape matches, WiderShape is stale, SplitShape matches, and
        // Node has no entry.
        var cached = new Dictionary<string, string>
        {
            [typeof(Shape).FullName!] = fingerprint.ComputeFingerprint(typeof(Shape)),
            [typeof(WiderShape).FullName!] = "stale",
            [typeof(SplitShape).FullName!] = fingerprint.ComputeFingerprint(typeof(SplitShape)),
        };

        var (changed, toUpdate) = fingerprint.FilterChangedEntities([typeof(Shape), typeof(WiderShape), typeof(SplitShape), typeof(Node)], cached);

        // SplitShape, marked with SplitTable, is returned as changed despite a matching
        // fingerprint. Only the new or changed fingerprints, those of WiderShape and Node, are
        // given back for caching.
        Assert.Equal([typeof(WiderShape), typeof(SplitShape), typeof(Node)], changed);
        Assert.Equal(new[] { typeof(WiderShape).FullName!, typeof(Node).FullName! }.Order(), toUpdate.Keys.Order());
    }
}
