/*
 * Tests two repository behaviors on real tables. The first is MoveAsync on a tree of Node rows,
 * which rewrites parent, level and path for the moved node and its subtree. The second is the save
 * interceptor hooks that run around inserts, updates and deletes. RecordingSaveInterceptor,
 * registered as a singleton ISaveInterceptor, logs each Pre and Post call and the stored original
 * passed to update hooks. It can also throw on a chosen call, so ThrowOnInterceptorError can be
 * checked both ways.
 */
using Microsoft.Extensions.DependencyInjection;
using SqlSugar;
using SyleZo.Core.Data.Audit;
using SyleZo.Core.Data.Configuration;
using SyleZo.Core.Data.Interceptors;
using SyleZo.Core.Data.Repositories;

namespace SyleZo.Core.Data.Tests;

public class RecordingSaveInterceptor : NullSaveInterceptor, ISaveInterceptor
{
    public List<string> Calls { get; } = [];

    public string? FailOn { get; set; }

    public List<string?> UpdatedOriginals { get; } = [];

    /// <summary>
    /// Records the name of the original row handed to the update hook, which the test compares with
    /// the values written earlier.
    /// </summary>
    public Task OnUpdatedAsync<TEntity>(TEntity entity, TEntity original, CancellationToken cancellationToken = default) where TEntity : class
    {
        UpdatedOriginals.Add((original as Product)?.Name);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only Product is supported, so writes to Tag produce no calls.
    /// </summary>
    public bool SupportsEntity(Type entityType) => entityType == typeof(Product);

    public Task PreSaveChangesAsync(SaveChangesContext context, CancellationToken cancellationToken = default) => Record("Pre", context);

    public Task PostSaveChangesAsync(SaveChangesContext context, CancellationToken cancellationToken = default) => Record("Post", context);

    private Task Record(string phase, SaveChangesContext context)
    {
        // Each call is logged as phase, operation, entity type name and entity count, for example
        // "Pre Insert Product 2" for a batch of two.
        var call = $"{phase} {context.Operation} {context.EntityType.Name} {context.Entities.Count}";
        Calls.Add(call);
        // FailOn is matched as a prefix of the logged call. The "-" fallback matches no call,
        // since every call begins with Pre or Post, so nothing throws when FailOn is null.
        return call.StartsWith(FailOn ?? "-") ? throw new InvalidOperationException(call) : Task.CompletedTask;
    }
}

public class MoveAndSaveHookTests
{
    [Fact]
    public async Task Moving_a_node_rewrites_its_path_and_level_and_those_of_its_descendants()
    {
        using var db = new TestDatabase(tables: typeof(Node));
        var repo = db.Repo<Node>();
        // The tree is 1 with children 2 and 3, 2 with child 7, and 7 with child 8; levels are set
        // by hand to match.
        var n1 = new Node { Name = "1" };
        var n2 = new Node { Name = "2", ParentId = n1.Id, Level = 1 };
        var n3 = new Node { Name = "3", ParentId = n1.Id, Level = 1 };
        var n7 = new Node { Name = "7", ParentId = n2.Id, Level = 2 };
        var n8 = new Node { Name = "8", ParentId = n7.Id, Level = 3 };
        await repo.InsertBatchAsync([n1, n2, n3, n7, n8]);

        // Moving 7 under 3 sets its parent and rebuilds its path from the new parent's, and its
        // child 8 gets the new prefix and level 3.
        Assert.True(await repo.MoveAsync<Node, Guid>(n7.Id, n3.Id));

        var moved = (await repo.GetByIdAsync(n7.Id))!;
        var child = (await repo.GetByIdAsync(n8.Id))!;
        Assert.Equal((n3.Id, 2, $"/{n1.Id}/{n3.Id}/{n7.Id}"), (moved.ParentId!.Value, moved.Level, moved.Path));
        Assert.Equal((3, $"/{n1.Id}/{n3.Id}/{n7.Id}/{n8.Id}"), (child.Level, child.Path));

        // A null parent makes 3 a root at level 0, and 7 and 8 below it lose the /1 prefix.
        Assert.True(await repo.MoveAsync<Node, Guid>(n3.Id, null));
        Assert.Equal((0, $"/{n3.Id}"), ((await repo.GetByIdAsync(n3.Id))!.Level, (await repo.GetByIdAsync(n3.Id))!.Path));
        Assert.Equal($"/{n3.Id}/{n7.Id}/{n8.Id}", (await repo.GetByIdAsync(n8.Id))!.Path);

        // A move onto itself, a move under its own descendant (8 now lies below 3), and a move of
        // an unknown id each return false.
        Assert.False(await repo.MoveAsync<Node, Guid>(n2.Id, n2.Id));
        Assert.False(await repo.MoveAsync<Node, Guid>(n3.Id, n8.Id));
        Assert.False(await repo.MoveAsync<Node, Guid>(Guid.NewGuid(), n1.Id));
    }

    private static TestDatabase Create(RecordingSaveInterceptor hooks, bool throwOnError = false) => new(services: s =>
    {
        // The repositories use this same recorder instance, so the test can read its lists
        // afterwards.
        s.AddSingleton<ISaveInterceptor>(hooks);
        s.Configure<SaveInterceptorOptions>(o => o.ThrowOnInterceptorError = throwOnError);
    }, tables: [typeof(Product), typeof(Tag)]);

    [Fact]
    public async Task Save_hooks_run_around_each_write_for_the_entities_they_support()
    {
        var hooks = new RecordingSaveInterceptor();
        using var db = Create(hooks);
        var repo = db.Repo<Product>();
        var product = new Product { Name = "a" };

        await repo.InsertAsync(product);
        // A batch insert produces one Pre and one Post call covering both entities.
        await repo.InsertBatchAsync([new Product(), new Product()]);
        await repo.UpdateAsync(product);
        await repo.DeleteByIdAsync(product.Id);
        // Tag is not supported by the recorder, so this insert adds nothing to Calls.
        await db.Repo<Tag>().InsertAsync(new Tag());

        Assert.Equal(
        [
            "Pre Insert Product 1", "Post Insert Product 1", "Pre Insert Product 2", "Post Insert Product 2",
            "Pre Update Product 1", "Post Update Product 1", "Pre Delete Product 1", "Post Delete Product 1"
        ], hooks.Calls);
    }

    [Fact]
    public async Task Update_hooks_receive_the_stored_row_from_before_the_update()
    {
        var hooks = new RecordingSaveInterceptor();
        using var db = Create(hooks);
        var repo = db.Repo<Product>();
        var product = new Product { Name = "a" };
        await repo.InsertAsync(product);

        product.Name = "b";
        await repo.UpdateAsync(product);
        product.Name = "c";
        await repo.UpdateColumnsAsync(product, p => p.Name);
        product.Name = "d";
        await repo.UpdateIgnoreColumnsAsync(product, p => p.Stock);

        // Each hook gets the row as stored before that update, so the three updates see a, b and
        // c. This holds for full, column-limited and column-ignoring updates alike.
        Assert.Equal(["a", "b", "c"], hooks.UpdatedOriginals);
    }

    [Fact]
    public async Task A_failing_save_hook_stops_the_save_only_when_errors_are_thrown()
    {
        var strict = new RecordingSaveInterceptor { FailOn = "Pre" };
        using (var db = Create(strict, throwOnError: true))
        {
            // With throwing on, the failing pre-save hook aborts the insert and no row is written.
            await Assert.ThrowsAsync<InvalidOperationException>(() => db.Repo<Product>().InsertAsync(new Product()));
            Assert.Equal(0, await db.Repo<Product>().CountAsync());
        }

        var lenient = new RecordingSaveInterceptor { FailOn = "Pre" };
        using (var db = Create(lenient))
        {
            // With throwing off, the hook's exception does not stop the insert, which returns 1
            // and still runs the post-save hook.
            Assert.Equal(1, await db.Repo<Product>().InsertAsync(new Product()));
            Assert.Equal(["Pre Insert Product 1", "Post Insert Product 1"], lenient.Calls);
        }
    }
}
