/*
 * Runs repository updates against real tables to check optimistic concurrency in three forms.
 * These are a Version column from BaseEntityWithVersion, a [ConcurrencyToken] string renewed on
 * each write, and a [ConcurrencyToken] int that counts up. ConfiguredRepository lets a test swap
 * the ConcurrencyOptions a repository uses, to show the DataConcurrencyException variant and the
 * disabled mode. RetryDoc reports each conflict through static state so the retry test can count
 * them.
 */
using SqlSugar;
using SyleZo.Core.Data.Configuration;
using SyleZo.Core.Data.Entities;
using SyleZo.Core.Data.Exceptions;
using SyleZo.Core.Data.Repositories;

namespace SyleZo.Core.Data.Tests;

public class Doc : BaseEntityWithVersion
{
    public string Title { get; set; } = string.Empty;
}

public class StampedDoc : BaseEntity
{
    public string Title { get; set; } = string.Empty;

    [ConcurrencyToken]
    public string? Stamp { get; set; }
}

public class RevisedDoc : BaseEntity
{
    public string Title { get; set; } = string.Empty;

    [ConcurrencyToken(Strategy = ConcurrencyTokenGenerationStrategy.Version)]
    public int Revision { get; set; }
}

/// <summary>
/// MaxRetryCount 2 allows two retries after the first conflict, so up to three conflicts reach
/// OnConcurrencyConflict before the update gives up.
/// </summary>
public class RetryDoc : BaseEntityWithVersion, IConcurrencyAware
{
    /// <summary>
    /// Static so the test can read what the repository's callbacks recorded; it must be cleared
    /// between scenarios.
    /// </summary>
    public static readonly List<int> Conflicts = [];

    public static Action? OnConflict { get; set; }

    public string Title { get; set; } = string.Empty;

    public string? ConcurrencyToken { get; set; }

    public int MaxRetryCount => 2;

    public int RetryDelayMs => 1;

    public void OnConcurrencyConflict(ConcurrencyConflictContext context)
    {
        Conflicts.Add(context.RetryCount);
        // Asking for a retry is what makes the repository attempt the update again.
        context.ShouldRetry = true;
        OnConflict?.Invoke();
    }
}

public class ConfiguredRepository<T>(ISqlSugarClientFactory factory, ConcurrencyOptions options)
    : SqlSugarRepositoryBase<T>(factory) where T : class, new()
{
    /// <summary>
    /// Returning the injected options replaces whatever the base class would use, letting each test
    /// choose throwing or disabled behavior.
    /// </summary>
    protected override ConcurrencyOptions GetConcurrencyOptions() => options;
}

public class ConcurrencyTests
{
    private static ConfiguredRepository<T> With<T>(TestDatabase db, ConcurrencyOptions options) where T : class, new() =>
        new(db.Get<ISqlSugarClientFactory>(), options);

    [Fact]
    public async Task Version_updates_write_the_next_version_and_refuse_stale_copies()
    {
        using var db = new TestDatabase(tables: typeof(Doc));
        var repo = db.Repo<Doc>();
        var doc = new Doc { Title = "a" };
        await repo.InsertAsync(doc);
        // stale is a separate copy holding version 1, read before any update.
        var stale = (await repo.GetByIdAsync(doc.Id))!;

        // Each successful update writes the next version, 1 to 2 to 3. The column-limited,
        // column-ignoring and batch updates then take it to 6, and the entity in memory is kept in
        // step.
        Assert.Equal(1, await repo.UpdateAsync(doc));
        Assert.Equal(1, await repo.UpdateAsync(doc));
        Assert.Equal(3, (await repo.GetByIdAsync(doc.Id))!.Version);
        doc.Title = "b";
        Assert.Equal(1, await repo.UpdateColumnsAsync(doc, d => d.Title));
        Assert.Equal(1, await repo.UpdateIgnoreColumnsAsync(doc, d => d.CreatedAt));
        Assert.Equal(1, await repo.UpdateBatchAsync([doc]));
        Assert.Equal((6, "b"), ((await repo.GetByIdAsync(doc.Id))!.Version, doc.Title));
        Assert.Equal(6, doc.Version);

        stale.Title = "stale";
        // The stored row is at 6 and the copy at 1, so the update is refused and the exception
        // reports both values, while the copy's version stays at 1.
        var conflict = await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() => repo.UpdateAsync(stale));
        Assert.Equal((6, 1), (conflict.Entries[0].DatabaseValue, conflict.Entries[0].OriginalValue));
        Assert.Equal(1, stale.Version);
        // With ThrowDbUpdateConcurrencyException off, the same conflict surfaces as
        // DataConcurrencyException instead.
        await Assert.ThrowsAsync<DataConcurrencyException>(() => With<Doc>(db, new() { ThrowDbUpdateConcurrencyException = false }).UpdateAsync(stale));
        // Disabled skips the check, so the stale copy overwrites the row.
        Assert.Equal(1, await With<Doc>(db, ConcurrencyOptions.Disabled).UpdateAsync(stale));
        Assert.Equal("stale", (await repo.GetByIdAsync(doc.Id))!.Title);
    }

    [Fact]
    public async Task Token_updates_write_a_new_token_and_refuse_stale_copies()
    {
        using var db = new TestDatabase(tables: typeof(StampedDoc));
        var repo = db.Repo<StampedDoc>();
        var doc = new StampedDoc { Title = "a", Stamp = "first" };
        await repo.InsertAsync(doc);
        var stale = (await repo.GetByIdAsync(doc.Id))!;

        // Each update stores a freshly generated stamp and writes it back to the entity, so
        // consecutive stamps differ and match the stored one.
        Assert.Equal(1, await repo.UpdateAsync(doc));
        var second = doc.Stamp;
        Assert.Equal(1, await repo.UpdateAsync(doc));
        Assert.NotEqual(second, doc.Stamp);
        Assert.Equal(doc.Stamp, (await repo.GetByIdAsync(doc.Id))!.Stamp);

        await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() => repo.UpdateAsync(stale));
        // The refused copy keeps its original stamp.
        Assert.Equal("first", stale.Stamp);
        await Assert.ThrowsAsync<DataConcurrencyException>(() => With<StampedDoc>(db, new() { ThrowDbUpdateConcurrencyException = false }).UpdateAsync(stale));
        Assert.Equal(1, await With<StampedDoc>(db, ConcurrencyOptions.Disabled).UpdateAsync(stale));
    }

    [Fact]
    public async Task A_version_token_counts_up_and_refuses_stale_copies()
    {
        using var db = new TestDatabase(tables: typeof(RevisedDoc));
        var repo = db.Repo<RevisedDoc>();
        var doc = new RevisedDoc { Title = "a", Revision = 5 };
        await repo.InsertAsync(doc);
        var stale = (await repo.GetByIdAsync(doc.Id))!;

        doc.Title = "newer";
        // The revision goes from 5 to 6 on a successful update.
        Assert.Equal(1, await repo.UpdateAsync(doc));
        Assert.Equal(6, (await repo.GetByIdAsync(doc.Id))!.Revision);

        stale.Title = "stale";
        await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() => repo.UpdateAsync(stale));
        // The refused update leaves both title and revision as the newer write set them.
        var stored = (await repo.GetByIdAsync(doc.Id))!;
        Assert.Equal(("newer", 6), (stored.Title, stored.Revision));
    }

    [Fact]
    public async Task Concurrency_aware_entities_are_refreshed_and_retried_up_to_their_limit()
    {
        using var db = new TestDatabase(tables: typeof(RetryDoc));
        var repo = db.Repo<RetryDoc>();
        var doc = new RetryDoc { Title = "stored" };
        await repo.InsertAsync(doc);
        var stale = (await repo.GetByIdAsync(doc.Id))!;
        // Updating doc raises the stored version to 2 while stale still holds 1.
        await repo.UpdateAsync(doc);

        stale.Title = "mine";
        // The first attempt conflicts with retry count 0. The repository then refreshes the copy
        // and retries, so the write succeeds and the version reaches 3.
        Assert.Equal(1, await repo.UpdateAsync(stale));
        Assert.Equal([0], RetryDoc.Conflicts);
        Assert.Equal((3, "mine"), (stale.Version, (await repo.GetByIdAsync(doc.Id))!.Title));

        RetryDoc.Conflicts.Clear();
        // Bumping the stored version on every conflict makes each retry fail again, so the
        // callback sees counts 0, 1 and 2 before the exception is thrown.
        RetryDoc.OnConflict = () => db.Get<ISqlSugarClient>().Ado.ExecuteCommand("UPDATE RetryDoc SET Version = Version + 1");
        doc.Version = 1;
        await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() => repo.UpdateAsync(doc));
        Assert.Equal([0, 1, 2], RetryDoc.Conflicts);
    }
}
