/*
 * Covers repository reads: lookup by key and by list, conditions, ordering, existence and counts.
 * It shows how soft-deleted rows relate to AsQueryable, AsQueryableNoFilter and the
 * EnableSoftDeleteFilter switch. It also covers offset paging, with arguments corrected and mapped
 * into output DTOs, and cursor paging over int, string and DateTime keys in both directions. Tags
 * is the seed helper that the write tests reuse as well.
 */
using System.Linq.Expressions;
using SyleZo.Core.Data.Entities;
using SyleZo.Core.Data.Repositories;
using SyleZo.Core.Dtos;

namespace SyleZo.Core.Data.Tests;

/// <summary>
/// Entity with a DateTime column whose values differ by fractions of a second, used to test cursors
/// on timestamps.
/// </summary>
public class Shipment : BaseEntity
{
    public int Number { get; set; }

    public DateTime ShippedAt { get; set; }
}

public class RepositoryReadTests
{
    /// <summary>
    /// Builds count tags named t{i} with Seq i starting at from; Tags(1, 3) gives t1 to t3 with Seq
    /// 1 to 3.
    /// </summary>
    internal static List<Tag> Tags(int from, int count) =>
        Enumerable.Range(from, count).Select(i => new Tag { Name = $"t{i}", Seq = i }).ToList();

    [Fact]
    public async Task Reads_find_rows_by_key_condition_and_order()
    {
        using var db = new TestDatabase(tables: typeof(Product));
        var repo = db.Repo<Product>();
        var products = Enumerable.Range(1, 5).Select(i => new Product { Name = $"p{i}", Price = i, Stock = i % 2 }).ToList();
        await repo.InsertBatchAsync(products);
        // p5 is soft-deleted, so the reads below see four products.
        await repo.SoftDeleteAsync(products[4].Id);

        // The object overload and the typed overload of GetByIdAsync both find rows.
        Assert.Equal("p2", (await repo.GetByIdAsync((object)products[1].Id))!.Name);
        Assert.Equal("p3", (await repo.GetByIdAsync(products[2].Id))!.Name);
        Assert.Equal(["p1", "p2"], (await repo.GetByIdsAsync([products[0].Id, products[1].Id])).Select(p => p.Name).Order());
        Assert.Equal(4, (await repo.GetAllAsync()).Count);
        Assert.Equal(["p1", "p3"], (await repo.GetListAsync(p => p.Stock == 1)).Select(p => p.Name).Order());
        // Descending by price over the four remaining rows, with p5 still hidden.
        Assert.Equal(["p4", "p3", "p2", "p1"], (await repo.GetListAsync(p => true, p => p.Price, isDesc: true)).Select(p => p.Name));
        Assert.Equal("p4", (await repo.GetFirstAsync(p => p.Price > 3))!.Name);
        Assert.True(await repo.ExistsAsync(p => p.Name == "p1"));
        // p5 still exists as a row but is soft-deleted, so ExistsAsync reports false.
        Assert.False(await repo.ExistsAsync(p => p.Name == "p5"));
        Assert.Equal(4, await repo.CountAsync());
        Assert.Equal(2, await repo.CountAsync(p => p.Price >= 3));
    }

    [Fact]
    public async Task AsQueryable_leaves_out_soft_deleted_rows_that_the_switched_off_filter_shows()
    {
        // With the soft-delete filter switched off, GetAllAsync returns deleted rows, yet
        // AsQueryable still excludes them by itself.
        using var db = new TestDatabase(o => o.EnableSoftDeleteFilter = false, tables: typeof(Product));
        var repo = (SqlSugarRepositoryBase<Product>)db.Repo<Product>();
        await repo.InsertBatchAsync([new Product { Name = "kept" }, new Product { Name = "gone" }]);
        await repo.SoftDeleteAsync(p => p.Name == "gone");

        Assert.Equal(["kept"], (await repo.AsQueryable().ToListAsync()).Select(p => p.Name));
        // AsQueryableNoFilter leaves out neither, so it counts both rows.
        Assert.Equal(2, await repo.AsQueryableNoFilter().CountAsync());
        Assert.Equal(2, (await repo.GetAllAsync()).Count);
    }

    [Fact]
    public async Task AsQueryableNoFilter_shows_soft_deleted_rows_under_the_default_filter()
    {
        using var db = new TestDatabase(tables: typeof(Product));
        var repo = (SqlSugarRepositoryBase<Product>)db.Repo<Product>();
        await repo.InsertBatchAsync([new Product { Name = "kept" }, new Product { Name = "gone" }]);
        await repo.SoftDeleteAsync(p => p.Name == "gone");

        Assert.Equal(["kept"], (await repo.AsQueryable().ToListAsync()).Select(p => p.Name));
        Assert.Equal(["gone", "kept"], (await repo.AsQueryableNoFilter().ToListAsync()).Select(p => p.Name).Order());
    }

    [Fact]
    public async Task Offset_paging_corrects_bad_arguments_and_maps_pages()
    {
        using var db = new TestDatabase(tables: typeof(Tag));
        var repo = db.Repo<Tag>();
        await repo.InsertBatchAsync(Tags(1, 25));

        // Page index 0 and size 0 are corrected to 1 and 10; Seq > 5 leaves 20 rows (6 to 25),
        // which makes two pages, the first holding 6 to 15.
        var first = await repo.GetPagedListAsync(0, 0, t => t.Seq > 5, t => t.Seq);
        Assert.Equal((1, 10, 20, 2), (first.PageIndex, first.PageSize, first.TotalCount, first.TotalPages));
        Assert.Equal(Enumerable.Range(6, 10), first.Items.Select(t => t.Seq));
        // A page size of 5000 is capped at 1000.
        Assert.Equal(1000, (await repo.GetPagedListAsync(1, 5000)).PageSize);
        // Page 3 of size 10 in descending order over 25 tags holds Seq 5 down to 1.
        Assert.Equal([5, 4, 3, 2, 1], (await repo.GetPagedListAsync(3, 10, orderBy: t => t.Seq, isDesc: true)).Items.Select(t => t.Seq));

        // Page 2 of size 20 over 25 rows holds the last five, starting at t21; Map projects the
        // items to names and keeps the paging figures.
        var second = await repo.AsQueryable().OrderBy(t => t.Seq).ToPagedListAsync(2, 20);
        Assert.Equal(5, second.Items.Count);
        var output = second.Map(t => t.Name).ToPagedOutput();
        Assert.Equal((25, 2, 2, "t21"), (output.TotalCount, output.PageIndex, output.TotalPages, output.Items[0]));
    }

    [Fact]
    public async Task Cursor_paging_walks_a_table_to_its_end_in_both_directions()
    {
        using var db = new TestDatabase(tables: [typeof(Tag), typeof(Shipment)]);
        var repo = db.Repo<Tag>();
        await repo.InsertBatchAsync(Tags(1, 7));
        Expression<Func<Tag, object>> bySeq = t => t.Seq;

        // Follows NextCursor until it is null, collecting keys, and on every page checks that
        // HasMore is true exactly when a cursor comes back.
        async Task<List<int>> Walk<T>(Func<string?, Task<CursorPagedOutput<T>>> page, Func<T, int> key)
        {
            var seen = new List<int>();
            string? cursor = null;
            do
            {
                var result = await page(cursor);
                seen.AddRange(result.Items.Select(key));
                Assert.Equal(result.HasMore, result.NextCursor != null);
                cursor = result.NextCursor;
            } while (cursor != null);
            return seen;
        }

        // Seven rows in pages of three come back as 3 + 3 + 1.
        Assert.Equal(Enumerable.Range(1, 7), await Walk(c => repo.GetCursorPagedListAsync(c, 3, bySeq), t => t.Seq));
        Assert.Equal([7, 6, 5, 4, 3, 2, 1], await Walk(c => repo.GetCursorPagedListAsync(c, 3, bySeq, ascending: false), t => t.Seq));
        Assert.Equal(Enumerable.Range(1, 7), await Walk(c => repo.GetCursorPagedListAsync<int>(c, 3, t => t.Seq), t => t.Seq));
        // The predicate Seq > 2 holds on every page, so descending pages of two give 7,6 then 5,4
        // then 3.
        Assert.Equal([7, 6, 5, 4, 3], await Walk(c => repo.GetCursorPagedListAsync<int>(c, 2, t => t.Seq, t => t.Seq > 2, ascending: false), t => t.Seq));
        Expression<Func<Tag, object>> byName = t => t.Name;
        // Name order t1 to t7 matches Seq order because every name has one digit, so the second
        // page by name is Seq 4 to 6.
        var firstByName = await repo.GetCursorPagedListAsync(null, 3, byName);
        Assert.Equal([4, 5, 6], (await repo.GetCursorPagedListAsync(firstByName.NextCursor, 3, byName)).Items.Select(t => t.Seq));

        var shipments = db.Repo<Shipment>();
        var start = new DateTime(2026, 12, 14, 9, 0, 0);
        int[] tenths = [3, 8, 12, 21, 26, 30, 35];
        // ShippedAt is start plus t × 100 ms (300 ms, 800 ms, 1200 ms, and so on), with some pairs
        // inside the same second, so the walks pass only if the cursor keeps sub-second precision.
        await shipments.InsertBatchAsync(tenths.Select((t, i) => new Shipment { Number = 10 * (i + 1), ShippedAt = start.AddMilliseconds(100 * t) }).ToList());
        Assert.Equal([10, 20, 30, 40, 50, 60, 70], await Walk(c => shipments.GetCursorPagedListAsync<DateTime>(c, 3, s => s.ShippedAt), s => s.Number));
        Assert.Equal([70, 60, 50, 40, 30, 20, 10], await Walk(c => shipments.GetCursorPagedListAsync<DateTime>(c, 3, s => s.ShippedAt, ascending: false), s => s.Number));

        // A cursor string that cannot be parsed is treated as no cursor and returns the first
        // page.
        Assert.Equal([1, 2, 3], (await repo.GetCursorPagedListAsync("not a cursor!", 3, bySeq)).Items.Select(t => t.Seq));
        Assert.Equal([1, 2, 3], (await repo.GetCursorPagedListAsync<int>("not a cursor!", 3, t => t.Seq)).Items.Select(t => t.Seq));
    }
}
