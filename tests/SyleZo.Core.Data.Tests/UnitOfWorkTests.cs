/*
 * Tests the unit of work both when driven by hand and through the MVC filter. Each test works on
 * its own TestDatabase file. Names reads through a fresh scope, so the assertions only see what
 * was actually stored. Write begins a unit in its own scope, inserts one tag, then commits, rolls
 * back or just lets the scope end. StartApp hosts the test controllers on a TestServer whose
 * database options point at that same file.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using SqlSugar;
using SyleZo.Core.Data.Configuration;
using SyleZo.Core.Data.Extensions;
using SyleZo.Core.Data.Repositories;
using SyleZo.Core.Data.UnitOfWork;

namespace SyleZo.Core.Data.Tests;

[ApiController]
[Route("tags")]
public class TagsController(ISqlSugarRepository<Tag> repository, ISqlSugarClient client) : ControllerBase
{
    [HttpPost("{name}")]
    [UnitOfWork]
    public async Task<bool> Create(string name, [FromQuery] bool fail = false)
    {
        await repository.InsertAsync(new Tag { Name = name });
        return fail ? throw new InvalidOperationException("rolled back") : client.Ado.Transaction != null;
    }

    [HttpPost("typed/{name}")]
    [UnitOfWork(RollbackExceptionTypes = new[] { typeof(ArgumentException) }, TimeoutSeconds = 30)]
    public async Task CreateTyped(string name, [FromQuery] bool argument = false)
    {
        await repository.InsertAsync(new Tag { Name = name });
        throw argument ? new ArgumentNullException(nameof(name)) : new InvalidOperationException("kept");
    }

    [HttpPost("plain/{name}")]
    public async Task<bool> CreatePlain(string name)
    {
        await repository.InsertAsync(new Tag { Name = name });
        return client.Ado.Transaction != null;
    }
}

[ApiController]
[Route("labels")]
[UnitOfWork]
public class LabelsController(ISqlSugarRepository<Tag> repository) : ControllerBase
{
    [HttpPost("{name}")]
    [UnitOfWork(Enabled = false)]
    public async Task Create(string name)
    {
        await repository.InsertAsync(new Tag { Name = name });
        throw new InvalidOperationException("no unit of work");
    }
}

public class UnitOfWorkTests
{
    private static async Task<List<string>> Names(TestDatabase db)
    {
        // A separate scope gives the read its own client, apart from any scope used for writing.
        // The names are sorted so comparisons are stable.
        using var scope = db.Provider.CreateScope();
        return (await scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<Tag>>().GetAllAsync()).Select(t => t.Name).Order().ToList();
    }

    /// <summary>
    /// The unit is disposed with the scope when the method returns, after end has run.
    /// </summary>
    private static async Task Write(TestDatabase db, string name, Func<IUnitOfWork, Task> end, UnitOfWorkAttribute? attribute = null, bool beginAsync = false)
    {
        using var scope = db.Provider.CreateScope();
        var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
        if (beginAsync)
            await unitOfWork.BeginTransactionAsync(null!, attribute);
        else
            unitOfWork.BeginTransaction(null!, attribute);
        await scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<Tag>>().InsertAsync(new Tag { Name = name });
        await end(unitOfWork);
    }

    [Fact]
    public async Task A_unit_of_work_commits_the_repository_writes_or_undoes_them()
    {
        using var db = new TestDatabase(tables: typeof(Tag));
        var ambient = new UnitOfWorkAttribute { UseAmbientTransaction = true };

        await Write(db, "committed", u => u.CommitAsync());
        await Write(db, "rolled back", u => u.RollbackAsync());
        // No commit before the scope ends, and the expected names show this row is not kept.
        await Write(db, "disposed", _ => Task.CompletedTask);
        await Write(db, "ambient committed", u => u.CommitAsync(), ambient);
        // The ambient path behaves the same: disposing without commit drops the row.
        await Write(db, "ambient disposed", _ => Task.CompletedTask, ambient);

        Assert.Equal(["ambient committed", "committed"], await Names(db));
    }

    [Fact]
    public async Task An_ambient_unit_begun_asynchronously_holds_the_callers_writes()
    {
        using var db = new TestDatabase(tables: typeof(Tag));
        var ambient = new UnitOfWorkAttribute { UseAmbientTransaction = true };

        // Beginning asynchronously must still enlist the repository's insert in the unit's
        // transaction.
        await Write(db, "committed", u => u.CommitAsync(), ambient, beginAsync: true);
        await Write(db, "rolled back", u => u.RollbackAsync(), ambient, beginAsync: true);

        Assert.Equal(["committed"], await Names(db));
    }

    private static async Task<WebApplication> StartApp(TestDatabase db)
    {
        // In Development the host adds the developer exception page, so a throwing action answers
        // with status 500, which the later status checks rely on.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = "Development" });
        builder.WebHost.UseTestServer();
        builder.Services.AddSyleZoDatabase(o =>
        {
            o.DbType = ProviderType.SQLite;
            o.MainConnectionString = db.ConnectionString;
        });
        builder.Services.AddUnitOfWork();
        // The controllers live in the test assembly rather than the entry assembly, so they are
        // added as an application part.
        builder.Services.AddControllers().UseUnitOfWork().AddApplicationPart(typeof(TagsController).Assembly);
        var app = builder.Build();
        app.MapControllers();
        await app.StartAsync();
        return app;
    }

    [Fact]
    public async Task The_mvc_filter_wraps_marked_actions_in_a_unit_of_work()
    {
        using var db = new TestDatabase(tables: typeof(Tag));
        await using var app = await StartApp(db);
        var client = app.GetTestClient();

        // The body is the bool serialized as JSON, so "true" means a transaction was open inside
        // the action.
        Assert.Equal("true", await (await client.PostAsync("/tags/kept", null)).Content.ReadAsStringAsync());
        // Any exception from the failing request is swallowed, so the test goes on to check the
        // stored names.
        await Record.ExceptionAsync(() => client.PostAsync("/tags/lost?fail=true", null));
        // The unmarked action sees no transaction, yet its row is stored.
        Assert.Equal("false", await (await client.PostAsync("/tags/plain/plain", null)).Content.ReadAsStringAsync());

        Assert.Equal(["kept", "plain"], await Names(db));
    }

    [Fact]
    public async Task The_mvc_filter_keeps_the_work_when_the_exception_is_not_one_to_roll_back()
    {
        using var db = new TestDatabase(tables: typeof(Tag));
        await using var app = await StartApp(db);
        var client = app.GetTestClient();

        Assert.Equal(500, (int)(await client.PostAsync("/tags/typed/kept", null)).StatusCode);
        // Both requests fail with 500, but only the ArgumentNullException one is rolled back,
        // leaving just "kept".
        Assert.Equal(500, (int)(await client.PostAsync("/tags/typed/lost?argument=true", null)).StatusCode);

        Assert.Equal(["kept"], await Names(db));
    }

    [Fact]
    public async Task An_action_can_turn_off_its_controllers_unit_of_work()
    {
        using var db = new TestDatabase(tables: typeof(Tag));
        await using var app = await StartApp(db);

        // The request fails, but with the unit turned off the insert is not undone.
        Assert.Equal(500, (int)(await app.GetTestClient().PostAsync("/labels/kept", null)).StatusCode);

        Assert.Equal(["kept"], await Names(db));
    }
}
