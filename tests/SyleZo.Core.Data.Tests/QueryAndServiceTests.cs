/*
 * Exercises the query helpers and services built on the repositories. It covers the tenant filter
 * driven by TenantAccessor, how BaseFilter and BasePageFilter become query conditions through
 * ApplyFilter, specifications through Apply, the client factory's named connections and connection
 * checks, and ChangeDatabase. It also covers BaseService CRUD with DTO mapping, and tree reads by
 * ParentId and Path. Each test builds its own TestDatabase with only the tables it needs and seeds
 * rows through the repository. Fruit seeds the shared three-product set for filter and paging
 * checks, and Group turns tuples into a FilterGroup.
 */
using Microsoft.Data.Sqlite;
using SqlSugar;
using SyleZo.Core.Data.Configuration;
using SyleZo.Core.Data.Extensions;
using SyleZo.Core.Data.Repositories;
using SyleZo.Core.Data.Services;
using SyleZo.Core.Data.Specifications;
using SyleZo.Core.Dtos.Inputs;
using SyleZo.Core.Mapping;
using SyleZo.Core.MultiTenancy;
using static SyleZo.Core.Data.Tests.RepositoryReadTests;

namespace SyleZo.Core.Data.Tests;

/// <summary>
/// Target of the Mapster mapping in ProductDtoService; it carries only Id and Name.
/// </summary>
public class ProductDto
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// Concrete subclasses with no members of their own, so the tests get BaseService behaviour
/// unchanged.
/// </summary>
public class ProductService(ISqlSugarRepository<Product> repository) : BaseService<Product>(repository);

public class ProductDtoService(ISqlSugarRepository<Product> repository, IObjectMapper mapper)
    : BaseService<Product, ProductDto>(repository, mapper);

public class QueryAndServiceTests
{
    /// <summary>
    /// Three products with distinct prices (3, 1, 8) and stocks (10, 0, 5), so each filter below
    /// picks a different subset.
    /// </summary>
    private static async Task<ISqlSugarRepository<Product>> Fruit(TestDatabase db)
    {
        var repo = db.Repo<Product>();
        await repo.InsertBatchAsync([
            new Product { Name = "apple", Price = 3, Stock = 10 },
            new Product { Name = "banana", Price = 1, Stock = 0 },
            new Product { Name = "cherry", Price = 8, Stock = 5 }]);
        return repo;
    }

    [Fact]
    public async Task Tenant_filter_shows_the_host_every_row_and_a_tenant_its_own()
    {
        // The tenant filter is switched on explicitly, and the rows get explicit TenantIds instead
        // of one taken from a current user.
        using var db = new TestDatabase(o => { o.EnableTenantFilter = true; o.EnableSqlLog = true; }, tables: typeof(Product));
        var repo = db.Repo<Product>();
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        await repo.InsertBatchAsync([new Product { Name = "a1", TenantId = a }, new Product { Name = "a2", TenantId = a }, new Product { Name = "b1", TenantId = b }]);

        // Before any tenant is set, the count is 3, because the host sees every tenant's rows.
        Assert.Equal(3, await repo.CountAsync());
        TenantAccessor.TenantGuid = b;
        Assert.Equal(["b1"], (await repo.GetAllAsync()).Select(p => p.Name));
        TenantAccessor.TenantGuid = a;
        Assert.Equal(2, await repo.CountAsync());
        // Clearing the tenant brings back the host view of all three rows and leaves
        // TenantAccessor unset for later reads.
        TenantAccessor.TenantGuid = null;
        Assert.Equal(3, await repo.CountAsync());
    }

    /// <summary>
    /// Builds a FilterGroup from (Field, Operator, Value) tuples; a null logic leaves the combining
    /// to ApplyFilter, which the AND-style case below shows.
    /// </summary>
    private static BaseFilter.FilterGroup Group(string? logic, params (string Field, string Operator, string Value)[] rules) => new()
    {
        Logic = logic,
        Filters = rules.Select(r => new BaseFilter.FilterRule { Field = r.Field, Operator = r.Operator, Value = r.Value }).ToList()
    };

    /// <summary>
    /// Keeps Price &lt; 5 (apple 3, banana 1), orders by price ascending (banana, apple), then
    /// skips one and takes one, leaving apple.
    /// </summary>
    private sealed class CheapestButOne : Specification<Product>
    {
        public CheapestButOne()
        {
            Query(p => p.Price < 5);
            Order(p => p.Price);
            SetSkip(1);
            SetTake(1);
        }
    }

    [Fact]
    public async Task Input_filters_apply_keyword_fields_groups_dates_and_order()
    {
        using var db = new TestDatabase(tables: typeof(Product));
        var repo = await Fruit(db);
        // Runs a filter on a fresh queryable and returns names in the order the database gives
        // them.
        async Task<List<string>> Names(BaseFilter filter) =>
            (await repo.AsQueryable().ApplyFilter(filter).ToListAsync()).Select(p => p.Name).ToList();

        // The keyword "e" over name and Price matches apple and cherry but not banana, and the
        // lower-case field name "name" still resolves; the result is sorted because no order is
        // set.
        Assert.Equal(["apple", "cherry"], (await Names(new BaseFilter { Keyword = "e", Search = [new() { Field = "name" }, new() { Field = "Price" }] })).Order());
        // A Search entry with a Value matches that field exactly, so stock 0 gives banana; the
        // Name entry has no Value and does not widen the result.
        Assert.Equal(["banana"], await Names(new BaseFilter { Search = [new() { Field = "stock", Value = "0" }, new() { Field = "Name" }] }));
        // With null logic, every rule must hold: Price ≥ 3 keeps apple and cherry, Stock ≤ 5 drops
        // apple (10), and Name ≠ x keeps cherry.
        Assert.Equal(["cherry"], await Names(new BaseFilter { Filter = Group(null, ("Price", "GTE", "3"), ("Stock", "LTE", "5"), ("Name", "NEQ", "x")) }));
        // Lower-case "or" still combines the rules with OR: Price < 2 gives banana and Name
        // contains "ppl" gives apple.
        Assert.Equal(["apple", "banana"], (await Names(new BaseFilter { Filter = Group("or", ("Price", "LT", "2"), ("Name", "CONTAINS", "ppl")) })).Order());
        Assert.Equal(["banana", "cherry"], (await Names(new BaseFilter { Filter = Group("OR", ("Price", "GT", "5"), ("Stock", "EQ", "0")) })).Order());
        // None of the seeded rows has been deleted, so an equality test of DeletedAt against a
        // date matches nothing.
        Assert.Empty(await Names(new BaseFilter { Search = [new() { Field = "DeletedAt", Value = "2000-01-01" }] }));
        // NEQ against the same date still returns all three rows, so a row with no DeletedAt
        // counts as not equal.
        Assert.Equal(3, (await Names(new BaseFilter { Filter = Group(null, ("DeletedAt", "NEQ", "2000-01-01")) })).Count);

        var now = DateTime.UtcNow;
        // The ten-minute window around now brackets the rows' creation time, and OrderBy "price"
        // with IsDescending gives 8, 3, 1.
        Assert.Equal(["cherry", "apple", "banana"], await Names(new BasePageFilter { StartTime = now.AddMinutes(-5), EndTime = now.AddMinutes(5), OrderBy = "price", IsDescending = true }));
        // A window that starts after now, or ends before it, leaves out every seeded row.
        Assert.Empty(await Names(new BasePageFilter { StartTime = now.AddMinutes(5) }));
        Assert.Empty(await Names(new BasePageFilter { EndTime = now.AddMinutes(-5) }));

        // Ordered by name (apple, banana, cherry), page 2 of size 2 holds only cherry, while Total
        // still counts all three.
        var page = await repo.AsQueryable().ApplyFilter(new BasePageFilter { OrderBy = "Name" }).ToPagedResultAsync(2, 2);
        Assert.Equal((3, "cherry"), (page.Total, Assert.Single(page.Items).Name));
        Assert.Equal("apple", Assert.Single(await repo.AsQueryable().Apply(new CheapestButOne()).ToListAsync()).Name);
    }

    [Fact]
    public async Task Client_factory_reaches_the_main_connection_and_checks_it()
    {
        using var db = new TestDatabase();
        var factory = db.Get<ISqlSugarClientFactory>();

        Assert.True(factory.HasConnection("Main"));
        Assert.False(factory.HasConnection("Other"));
        // With no name, the factory returns the Main client, and repeated calls give the same
        // instance.
        Assert.Same(factory.CreateClient(), factory.CreateClient("Main"));
        Assert.True(await factory.CheckConnectionAsync());
        // An unknown connection name yields false instead of an exception.
        Assert.False(await factory.CheckConnectionAsync("Other"));

        // A path inside a missing directory makes the open fail, and CheckConnectionAsync reports
        // that as false.
        using var broken = new TestDatabase(o => o.MainConnectionString = "Data Source=/nonexistent-dir/x.db");
        Assert.False(await broken.Get<ISqlSugarClientFactory>().CheckConnectionAsync());
    }

    [Fact]
    public async Task A_named_connection_is_reachable_and_ChangeDatabase_writes_to_it()
    {
        // The archive database is a uniquely named file in the temp folder, so separate runs never
        // share it.
        var archive = Path.Combine(Path.GetTempPath(), $"sylezo-{Guid.NewGuid():N}.db");
        try
        {
            using var db = new TestDatabase(o => o.Connections = [new DatabaseConnection { Name = "Archive", ConnectionString = $"Data Source={archive}", DbType = ProviderType.SQLite }], tables: typeof(Tag));
            var factory = db.Get<ISqlSugarClientFactory>();
            Assert.True(factory.HasConnection("Archive"));
            // The Tag table is created on the archive connection before the repository writes
            // there.
            factory.CreateClient("Archive").CodeFirst.InitTables<Tag>();

            var repo = (SqlSugarRepositoryBase<Tag>)db.Repo<Tag>();
            // After ChangeDatabase, the repository's insert and count both go to Archive, while
            // the Main client still counts zero tags.
            repo.ChangeDatabase("Archive");
            await repo.InsertAsync(new Tag { Name = "archived" });

            Assert.Equal(1, await repo.CountAsync());
            Assert.Equal(0, await factory.CreateClient().Queryable<Tag>().CountAsync());
        }
        finally
        {
            // Connection pooling can keep the SQLite file open after disposal, so the pools are
            // cleared before File.Delete.
            SqliteConnection.ClearAllPools();
            File.Delete(archive);
        }
    }

    [Fact]
    public async Task Base_services_run_crud_paging_and_mapping_through_the_repository()
    {
        using var db = new TestDatabase(tables: typeof(Product));
        var service = new ProductService(db.Repo<Product>());
        var a = await service.InsertAsync(new Product { Name = "a", Price = 2 });
        var b = new Product { Name = "b", Price = 4 };
        var c = new Product { Name = "c", Price = 6 };
        // InsertRangeAsync returns the number of rows written.
        Assert.Equal(2, await service.InsertRangeAsync([b, c]));

        a.Name = "a2";
        Assert.Equal(1, await service.UpdateAsync(a));
        Assert.Equal("a2", (await service.GetByIdAsync(a.Id))!.Name);
        Assert.Equal(["b", "c"], (await service.GetListAsync(p => p.Price > 3)).Select(p => p.Name).Order());
        // Page 2 of size 2 over three products holds one item.
        var page = await service.GetPagedAsync(2, 2);
        Assert.Equal((3, 1), (page.Total, page.Items.Count));
        // The filter overload takes the page size from the filter and orders by Price descending,
        // giving c (6) then b (4).
        Assert.Equal(["c", "b"], (await service.GetPagedAsync(new BasePageFilter { OrderBy = "Price", IsDescending = true, PageSize = 2 })).Items.Select(p => p.Name));

        // a is soft-deleted and b is hard-deleted by id, and both disappear from GetListAsync,
        // leaving c.
        Assert.Equal(1, await service.SoftDeleteAsync(a.Id));
        Assert.Equal(1, await service.DeleteByIdAsync(b.Id));
        Assert.Equal(["c"], (await service.GetListAsync()).Select(p => p.Name));

        var dtos = new ProductDtoService(db.Repo<Product>(), new MapsterObjectMapper());
        Assert.Equal((c.Id, "c"), ((await dtos.GetDtoByIdAsync(c.Id))!.Id, "c"));
        // The soft-deleted product is filtered out, so its DTO lookup returns null.
        Assert.Null(await dtos.GetDtoByIdAsync(a.Id));
        Assert.Equal(["c"], (await dtos.GetDtoListAsync()).Select(d => d.Name));
        var dtoPage = await dtos.GetPagedDtoAsync(1, 10);
        Assert.Equal((1, "c"), (dtoPage.Total, Assert.Single(dtoPage.Items).Name));
    }

    [Fact]
    public async Task Tree_reads_walk_children_ancestors_and_paths()
    {
        using var db = new TestDatabase(tables: typeof(Node));
        var repo = db.Repo<Node>();
        // Node ids exist from construction, because a and b take root.Id, and a1 takes a.Id,
        // before anything is inserted.
        var root = new Node { Name = "root" };
        var a = new Node { Name = "a", ParentId = root.Id, Sort = 1, Level = 1 };
        var b = new Node { Name = "b", ParentId = root.Id, Sort = 2, Level = 1 };
        var a1 = new Node { Name = "a1", ParentId = a.Id, Level = 2 };
        // Only root and a1 are given a Path, and a and b keep the default.
        root.Path = $"/{root.Id}";
        a1.Path = $"/{root.Id}/{a.Id}/{a1.Id}";
        // Rows are inserted child-first, so the order asserted below cannot come from insertion
        // order.
        await repo.InsertBatchAsync([a1, b, a, root]);
        static List<string> Names(IEnumerable<Node> nodes) => nodes.Select(n => n.Name).ToList();

        // The expected order puts a before its child a1 and a's whole subtree before b (Sort 2).
        Assert.Equal(["a", "a1", "b"], Names(await repo.GetChildrenAsync<Node, Guid>(root.Id)));
        Assert.Equal(["root", "a", "a1", "b"], Names(await repo.GetChildrenAsync<Node, Guid>(root.Id, includeSelf: true)));
        // A null parent means the whole tree, root included.
        Assert.Equal(["root", "a", "a1", "b"], Names(await repo.GetChildrenAsync<Node, Guid>(null)));
        Assert.Equal(["a", "b"], Names(await repo.GetDirectChildrenAsync<Node, Guid>(root.Id)).Order());
        // With null, only the node without a ParentId is returned.
        Assert.Equal(["root"], Names(await repo.GetDirectChildrenAsync<Node, Guid>(null)));
        // Ancestors run from the root down and leave out the node itself.
        Assert.Equal(["root", "a"], Names(await repo.GetAncestorsAsync<Node, Guid>(a1.Id)));
        // The count covers every level below root: a, b and a1.
        Assert.Equal(3, await repo.GetDescendantCountAsync<Node, Guid>(root.Id));
        Assert.True(await repo.IsLeafAsync<Node, Guid>(a1.Id));
        Assert.False(await repo.IsLeafAsync<Node, Guid>(a.Id));

        Assert.Equal(a1.Path, await repo.CalculatePathAsync<Node, Guid>(a1));
        Assert.Equal("a1", (await repo.GetByPathAsync<Node, Guid>(a1.Path))!.Name);
        // b has no stored path, yet "/elsewhere/{b.Id}" finds it, so the lookup resolves the last
        // segment as an id.
        Assert.Equal("b", (await repo.GetByPathAsync<Node, Guid>($"/elsewhere/{b.Id}"))!.Name);
        // A last segment that matches no node gives null.
        Assert.Null(await repo.GetByPathAsync<Node, Guid>("/nothing"));
    }
}
