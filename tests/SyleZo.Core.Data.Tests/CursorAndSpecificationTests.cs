/*
 * Checks cursor encoding and the combining and paging rules of Specification<T>, both without a
 * database.
 */
using SyleZo.Core.Data.Repositories;
using SyleZo.Core.Data.Specifications;

namespace SyleZo.Core.Data.Tests;

public class CursorAndSpecificationTests
{
    [Fact]
    public void Cursor_round_trips_each_key_type_and_bad_text_decodes_to_null()
    {
        var id = Guid.NewGuid();
        Assert.Equal(id, CursorPaginationHelper.DecodeCursor<Guid>(CursorPaginationHelper.EncodeCursor(id)));
        Assert.Equal(1234567890123L, CursorPaginationHelper.DecodeCursor<long>(CursorPaginationHelper.EncodeCursor(1234567890123L)));
        Assert.Equal(42, CursorPaginationHelper.DecodeCursor<int>(CursorPaginationHelper.EncodeCursor(42)));

        var encoded = CursorPaginationHelper.EncodeCursor(id)!;
        // The encoded form avoids '=' and '+', characters that would need escaping in a URL.
        Assert.DoesNotContain('=', encoded);
        Assert.DoesNotContain('+', encoded);

        // Null in gives null out. Text that cannot be decoded, or that decodes to a value not of
        // the requested type, also gives null instead of throwing.
        Assert.Null(CursorPaginationHelper.EncodeCursor(null));
        Assert.Null(CursorPaginationHelper.DecodeCursor<int>(null));
        Assert.Null(CursorPaginationHelper.DecodeCursor<int>("%%%"));
        Assert.Null(CursorPaginationHelper.DecodeCursor<int>(CursorPaginationHelper.EncodeCursor("not a number")));
    }

    private sealed class Item
    {
        public int Value { get; set; }

        public int[] Parts { get; set; } = [];
    }

    private sealed class PagedSpec : Specification<Item>
    {
        /// <summary>
        /// Page is called from the constructor, so invalid arguments throw while the spec is being
        /// built.
        /// </summary>
        public PagedSpec(int pageIndex, int pageSize) => Page(pageIndex, pageSize);
    }

    [Fact]
    public void Specifications_combine_with_and_or_and_page()
    {
        var big = Specification<Item>.Create(i => i.Value > 10);
        var even = Specification<Item>.Create(i => i.Value % 2 == 0);

        var and = big.And(even).Criteria!.Compile();
        var or = big.Or(even).Criteria!.Compile();
        Assert.True(and(new Item { Value = 12 }));
        Assert.False(and(new Item { Value = 13 }));
        Assert.False(and(new Item { Value = 4 }));
        Assert.True(or(new Item { Value = 4 }));
        Assert.True(or(new Item { Value = 13 }));
        Assert.False(or(new Item { Value = 3 }));
        // The added criterion nests a lambda over p inside one over i, so the combined expression
        // must still bind i correctly.
        var bigWithLargerPart = big.And(Specification<Item>.Create(i => i.Parts.Any(p => p > i.Value))).Criteria!.Compile();
        Assert.True(bigWithLargerPart(new Item { Value = 12, Parts = [1, 13] }));
        Assert.False(bigWithLargerPart(new Item { Value = 12, Parts = [12] }));

        var paged = new PagedSpec(3, 20);
        // PagedSpec has no criteria, so And hands back the other spec itself.
        Assert.Same(big, paged.And(big));
        // The page index is one-based: page 3 of size 20 skips (3 − 1) × 20 = 40 rows.
        Assert.Equal(40, paged.Skip);
        Assert.Equal(20, paged.Take);
        // A page index of 0 or a page size of 0 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => new PagedSpec(0, 20));
        Assert.Throws<ArgumentOutOfRangeException>(() => new PagedSpec(1, 0));
    }
}
