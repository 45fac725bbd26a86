/*
 * Covers repository writes beyond single inserts: batched bulk insert with progress reports,
 * rollback on failure and on cancellation, and bulk copy, merge and update. It checks that deletes
 * are soft or hard depending on the entity, and that an explicit soft delete on an entity without
 * soft delete raises a DataException. It also covers restore, transactions and parameterised raw
 * SQL, and the OrThrow extensions with EntityNotFoundException. Recorder keeps every progress
 * report in arrival order, so the batch numbering can be asserted.
 */
using Microsoft.Extensions.DependencyInjection;
using SyleZo.Core.Auth;
using SyleZo.Core.Data.Exceptions;
using SyleZo.Core.Data.Repositories;
using SyleZo.Core.Dtos;
using SyleZo.Core.Exceptions;
using static SyleZo.Core.Data.Tests.RepositoryReadTests;

namespace SyleZo.Core.Data.Tests;

public class RepositoryWriteOperationTests
{
    private sealed class Recorder : IProgress<ProgressInfo>
    {
        public List<ProgressInfo> Reports { get; } = [];

        public void Report(ProgressInfo value) => Reports.Add(value);
    }

    [Fact]
    public async Task Bulk_insert_runs_in_batches_reports_progress_and_rolls_back_a_failed_run()
    {
        using var db = new TestDatabase(tables: typeof(Tag));
        var repo = db.Repo<Tag>();
        var progress = new Recorder();

        // Five tags in batches of two make three batches, and each batch reports the running
        // count: (2,1,3), (4,2,3), (5,3,3).
        Assert.Equal(5, await repo.BulkInsertAsync(Tags(1, 5), new BulkOperationOptions { BatchSize = 2, Progress = progress }));
        Assert.Equal([(2, 1, 3), (4, 2, 3), (5, 3, 3)], progress.Reports.Select(p => (p.ProcessedCount, p.CurrentBatch, p.TotalBatches)));
        Assert.Equal(100, progress.Reports[^1].Percentage);

        // Repeating the first of three new tags puts a duplicate into the second batch; the count
        // stays 5, so the first batch of that run is rolled back too.
        var failing = Tags(6, 3);
        failing.Add(failing[0]);
        await Assert.ThrowsAnyAsync<System.Data.Common.DbException>(() => repo.BulkInsertAsync(failing, new BulkOperationOptions { BatchSize = 2 }));
        Assert.Equal(5, await repo.CountAsync());

        // A token cancelled in advance stops the bulk insert before anything is stored; bulk copy
        // then adds two rows, reaching 7.
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => repo.BulkInsertAsync(Tags(20, 2), new BulkOperationOptions { CancellationToken = cancelled.Token }));
        Assert.Equal(2, await repo.BulkCopyAsync(Tags(30, 2)));
        Assert.Equal(7, await repo.CountAsync());
    }

    [Fact]
    public async Task Bulk_merge_inserts_new_rows_and_updates_stored_ones()
    {
        using var db = new TestDatabase(tables: typeof(Tag));
        var repo = db.Repo<Tag>();
        var stored = Tags(1, 2);
        await repo.InsertBatchAsync(stored);

        stored[0].Name = "merged";
        // One renamed stored tag plus two new ones make three affected rows, and the table then
        // holds four.
        Assert.Equal(3, await repo.BulkMergeAsync([stored[0], .. Tags(10, 2)]));
        Assert.Equal(4, await repo.CountAsync());

        stored[1].Name = "bulk";
        Assert.Equal(1, await repo.BulkUpdateAsync([stored[1]]));
        stored[0].Name = "batched";
        // With a batch size of 1, both stored tags are still updated.
        Assert.Equal(2, await repo.BulkUpdateAsync(stored, new BulkOperationOptions { BatchSize = 1 }));
        Assert.Equal(["batched", "bulk", "t10", "t11"], (await repo.GetAllAsync()).Select(t => t.Name).Order());
    }

    [Fact]
    public async Task Deletes_are_soft_on_soft_delete_entities_and_hard_on_others()
    {
        var userId = Guid.NewGuid();
        // The current user supplies the id that is written to DeletedBy.
        using var db = new TestDatabase(services: s => s.AddSingleton<ICurrentUser>(new TestUser(userId, "bob", null)), tables: [typeof(Product), typeof(Tag)]);
        var products = db.Repo<Product>();
        var items = Enumerable.Range(1, 5).Select(i => new Product { Name = $"p{i}" }).ToList();
        await products.InsertBatchAsync(items);

        // Product supports soft delete, so every delete method here only marks rows; GetAllAsync
        // sees p5 alone.
        Assert.Equal(1, await products.DeleteByIdAsync(items[0].Id));
        Assert.Equal(2, await products.DeleteByIdsAsync([items[1].Id, items[2].Id]));
        Assert.Equal(1, await products.DeleteAsync(p => p.Name == "p4"));
        Assert.Equal(["p5"], (await products.GetAllAsync()).Select(p => p.Name));
        // Raw SQL is not filtered, so the four flagged rows are visible, each with DeletedBy and
        // DeletedAt filled.
        var deleted = await products.SqlQueryAsync("SELECT * FROM Product WHERE IsDeleted = @deleted", new { deleted = true });
        Assert.Equal(4, deleted.Count);
        Assert.All(deleted, p => Assert.Equal(userId, p.DeletedBy));
        Assert.All(deleted, p => Assert.NotNull(p.DeletedAt));

        // Tag has no soft delete, so the same calls remove rows and raw SQL finds none.
        var tags = db.Repo<Tag>();
        var tagList = Tags(1, 3);
        await tags.InsertBatchAsync(tagList);
        Assert.Equal(1, await tags.DeleteByIdAsync(tagList[0].Id));
        Assert.Equal(1, await tags.DeleteByIdsAsync([tagList[1].Id]));
        Assert.Equal(1, await tags.DeleteAsync(t => t.Seq == 3));
        Assert.Empty(await tags.SqlQueryAsync("SELECT * FROM Tag"));
        // An explicit soft delete on Tag fails with DeleteNotSupported.
        var error = await Assert.ThrowsAsync<DataException>(() => tags.SoftDeleteAsync(tagList[0].Id));
        Assert.Equal(DatabaseErrorCode.DeleteNotSupported, error.ErrorCode);
    }

    [Fact]
    public async Task Soft_deleted_rows_are_restored_by_id_or_condition()
    {
        using var db = new TestDatabase(tables: typeof(Product));
        var repo = db.Repo<Product>();
        var items = Enumerable.Range(1, 3).Select(i => new Product { Name = $"p{i}" }).ToList();
        await repo.InsertBatchAsync(items);

        Assert.Equal(1, await repo.SoftDeleteAsync(items[0].Id));
        // The condition form returns how many rows it marked.
        Assert.Equal(2, await repo.SoftDeleteAsync(p => p.Name != "p1"));
        Assert.Equal(0, await repo.CountAsync());

        Assert.Equal(1, await repo.RestoreAsync(items[0].Id));
        Assert.Equal(2, await repo.RestoreAsync(p => p.Name != "p1"));
        // Restoring an unknown id changes nothing and returns 0.
        Assert.Equal(0, await repo.RestoreAsync(Guid.NewGuid()));
        var restored = await repo.GetAllAsync();
        Assert.Equal(3, restored.Count);
        Assert.All(restored, p => Assert.Null(p.DeletedAt));
    }

    [Fact]
    public async Task Transactions_commit_or_roll_back_and_raw_sql_takes_parameters()
    {
        using var db = new TestDatabase(tables: [typeof(Tag), typeof(Product)]);
        var repo = db.Repo<Tag>();

        // The transaction returns the callback's result, here the two inserted rows.
        Assert.Equal(2, await repo.UseTransactionAsync(async () => await repo.InsertBatchAsync(Tags(1, 2))));
        // An exception inside the callback rolls back the insert and reaches the caller as the
        // same exception type.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.UseTransactionAsync(async () =>
        {
            await repo.InsertAsync(new Tag { Name = "lost", Seq = 9 });
            throw new InvalidOperationException();
        }));
        Assert.Equal(2, await repo.CountAsync());

        // Properties of the anonymous object bind to parameters of the same @ name.
        Assert.Equal(1, await repo.SqlExecuteAsync("UPDATE Tag SET Name = @name WHERE Seq = @seq", new { name = "renamed", seq = 2 }));
        Assert.Equal("renamed", Assert.Single(await repo.SqlQueryAsync("SELECT * FROM Tag WHERE Seq > @min", new { min = 1 })).Name);

        var products = db.Repo<Product>();
        // A fractional price checks that a decimal column compares and reads back through raw SQL:
        // only 27.5 and 41 exceed 20.
        await products.InsertBatchAsync([new Product { Price = 3 }, new Product { Price = 27.5m }, new Product { Price = 41 }]);
        Assert.Equal([27.5m, 41m], (await products.SqlQueryAsync("SELECT * FROM Product WHERE Price > @min", new { min = 20 })).Select(p => p.Price).Order());
    }

    [Fact]
    public async Task Repository_extensions_throw_when_nothing_is_found()
    {
        using var db = new TestDatabase(tables: typeof(Tag));
        var repo = db.Repo<Tag>();
        var tags = Tags(1, 3);
        await repo.InsertBatchAsync(tags);
        var missing = Guid.NewGuid();

        Assert.Equal("t1", (await repo.GetByIdOrThrowAsync<Tag, Guid>(tags[0].Id)).Name);
        Assert.Equal("t1", (await repo.GetByIdOrThrowAsync((object)tags[0].Id)).Name);
        // With an order given, the first row comes after sorting, so Seq descending gives 3.
        Assert.Equal(3, (await repo.FirstOrThrowAsync(t => t.Seq > 0, t => t.Seq, isDesc: true)).Seq);
        Assert.Equal(2, (await repo.FirstOrThrowAsync(t => t.Seq == 2)).Seq);
        Assert.Equal("t2", (await repo.EnsureExistsAsync((object)tags[1].Id)).Name);

        // The exception carries the id that was not found.
        Assert.Equal(missing, (await Assert.ThrowsAsync<EntityNotFoundException>(() => repo.GetByIdOrThrowAsync<Tag, Guid>(missing))).EntityId);
        await Assert.ThrowsAsync<EntityNotFoundException>(() => repo.FirstOrThrowAsync(t => t.Seq > 10, t => t.Seq));
        await Assert.ThrowsAsync<EntityNotFoundException>(() => repo.EnsureExistsAsync<Tag, Guid>(missing));
        // Passing a message yields a DataException of exactly that type, carrying the given text.
        Assert.Equal("gone", (await Assert.ThrowsAsync<DataException>(() => repo.EnsureExistsAsync((object)missing, "gone"))).Message);
    }
}
