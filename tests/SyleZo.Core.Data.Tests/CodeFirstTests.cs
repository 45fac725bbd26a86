/*
 * Checks the code-first initializer on a small set of entity types. It covers ordering by
 * CodeFirstOrder, exclusion by IgnoreCodeFirst, the environment, OnlyTables and IgnoreTables
 * filters, the fingerprint cache, backups, disabling and an unreachable database. Create builds a
 * TestDatabase whose container has a Development host environment and the code-first services. Run
 * resolves the options and the initializer from that container and returns the CodeFirstResult.
 * StartHost instead goes through a full host, so the hosted service runs at start.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SqlSugar;
using SyleZo.Core.Data.CodeFirst;
using SyleZo.Core.Data.Configuration;
using SyleZo.Core.Data.Entities;
using SyleZo.Core.Data.Extensions;
using SyleZo.Core.Data.Repositories;

namespace SyleZo.Core.Data.Tests;

/// <summary>
/// The order attribute is 2 here and 1 on CfBeta, so the tests expect cf_beta to be created first
/// even though CfAlpha comes first in All.
/// </summary>
[SugarTable("cf_alpha"), CodeFirstOrder(2)]
public class CfAlpha : BaseEntity
{
    public string Name { get; set; } = string.Empty;
}

[SugarTable("cf_beta"), CodeFirstOrder(1)]
public class CfBeta : BaseEntity
{
}

[SugarTable("cf_skipped"), IgnoreCodeFirst("kept out")]
public class CfSkipped : BaseEntity
{
}

[SugarTable("cf_production"), CodeFirstEnvironment("Production")]
public class CfProductionOnly : BaseEntity
{
}

/// <summary>
/// CfWidgetV1 and CfWidget map to the same table, and only the second has Color, which lets the
/// cache test show a changed shape reaching a table that already exists.
/// </summary>
[SugarTable("cf_widget")]
public class CfWidgetV1 : BaseEntity
{
    public string Name { get; set; } = string.Empty;
}

[SugarTable("cf_widget")]
public class CfWidget : BaseEntity
{
    public string Name { get; set; } = string.Empty;

    public string? Color { get; set; }
}

public class CodeFirstTests
{
    /// <summary>
    /// Every type the ordering test passes in; two of them must be filtered out before any table is
    /// made.
    /// </summary>
    private static readonly Type[] All = [typeof(CfAlpha), typeof(CfBeta), typeof(CfSkipped), typeof(CfProductionOnly)];

    private static TestDatabase Create(Action<CodeFirstOptions>? configure = null, Action<DatabaseOptions>? database = null) => new(database, s =>
    {
        // A Development environment means the entity marked for Production is left out.
        s.AddSingleton<IHostEnvironment>(new Microsoft.Extensions.Hosting.Internal.HostingEnvironment { EnvironmentName = Environments.Development });
        s.AddSyleZoCodeFirst();
        s.Configure(configure ?? (_ => { }));
    });

    private static CodeFirstResult Run(TestDatabase db, Action<CodeFirstOptions>? configure, params Type[] types)
    {
        // IOptions<T>.Value gives the container's single cached instance, so edits made by
        // configure here are seen by the initializer resolved on the next line.
        var options = db.Provider.GetRequiredService<Microsoft.Extensions.Options.IOptions<CodeFirstOptions>>().Value;
        configure?.Invoke(options);
        return db.Provider.GetRequiredService<CodeFirstInitializer>().Initialize(types);
    }

    private static bool Exists(TestDatabase db, string table) => db.Get<ISqlSugarClient>().DbMaintenance.IsAnyTable(table);

    [Fact]
    public void Initialization_makes_the_given_tables_in_order_and_respects_the_filters()
    {
        using var db = Create();

        var result = Run(db, null, All);

        Assert.True(result.Success);
        Assert.Equal(["cf_beta", "cf_alpha"], result.InitializedTables);
        Assert.False(Exists(db, "cf_skipped"));
        Assert.False(Exists(db, "cf_production"));

        // OnlyTables keeps just the named table, and IgnoreTables is matched without regard to
        // case, since CF_ALPHA still removes cf_alpha.
        using var only = Create(o => o.OnlyTables = ["cf_alpha"]);
        Assert.Equal(["cf_alpha"], Run(only, null, All).InitializedTables);
        using var ignored = Create(o => o.IgnoreTables = ["CF_ALPHA"]);
        Assert.Equal(["cf_beta"], Run(ignored, null, All).InitializedTables);
    }

    [Fact]
    public async Task The_fingerprint_cache_skips_unchanged_entities_and_syncs_changed_ones()
    {
        using var db = Create();
        Assert.True(Run(db, null, typeof(CfWidgetV1)).Success);
        // The second run with an unchanged type finds its cached fingerprint and reports Skipped
        // instead of syncing.
        Assert.True(Run(db, null, typeof(CfWidgetV1)).Skipped);

        // Storing a fingerprint that cannot match under CfWidget's key forces a sync of cf_widget,
        // which adds the Color column that the next insert and read depend on.
        await db.Get<ISqlSugarClient>().Insertable(new CodeFirstCacheEntry { EntityKey = typeof(CfWidget).FullName!, Fingerprint = "stale" }).ExecuteCommandAsync();
        Assert.Equal(["cf_widget"], Run(db, null, typeof(CfWidget)).InitializedTables);
        await db.Repo<CfWidget>().InsertAsync(new CfWidget { Name = "w", Color = "red" });
        Assert.Equal("red", (await db.Repo<CfWidget>().GetFirstAsync(w => w.Name == "w"))!.Color);

        // Once synced, the new fingerprint is cached, so only ForceFullSync gets the table synced
        // again.
        Assert.True(Run(db, null, typeof(CfWidget)).Skipped);
        Assert.Equal(["cf_widget"], Run(db, o => o.ForceFullSync = true, typeof(CfWidget)).InitializedTables);
    }

    [Fact]
    public async Task Backup_disabled_and_unreachable_runs_behave_as_configured()
    {
        // With BackupTable on, a forced sync of a table holding a row copies it to a table whose
        // name starts with cf_alpha_bak_.
        using var db = Create(o => o.BackupTable = true);
        Run(db, null, typeof(CfAlpha));
        await db.Repo<CfAlpha>().InsertAsync(new CfAlpha { Name = "saved" });
        Run(db, o => o.ForceFullSync = true, typeof(CfAlpha));
        // Rows of sqlite_master are mapped onto CfAlpha so that its Name property receives the
        // backup table's name, which the next query then reads from.
        var backup = Assert.Single(await db.Get<ISqlSugarClient>().Ado.SqlQueryAsync<CfAlpha>(
            "SELECT * FROM sqlite_master WHERE type = 'table' AND name LIKE 'cf_alpha_bak_%'"));
        Assert.Equal("saved", Assert.Single(await db.Get<ISqlSugarClient>().Ado.SqlQueryAsync<CfAlpha>($"SELECT * FROM \"{backup.Name}\"")).Name);

        // When Enabled is false the run is reported as Skipped and no table is created.
        using var disabled = Create(o => o.Enabled = false);
        Assert.True(Run(disabled, null, typeof(CfAlpha)).Skipped);
        Assert.False(Exists(disabled, "cf_alpha"));

        // A database file in a missing directory makes the run report failure through Success
        // rather than throw out of Run.
        using var unreachable = Create(database: o => o.MainConnectionString = "Data Source=/nonexistent-dir/x.db");
        Assert.False(Run(unreachable, null, typeof(CfAlpha)).Success);
    }

    private static async Task<bool> StartHost(TestDatabase db, string environment)
    {
        // Unlike Create, the environment here comes from the host builder, so the hosted service
        // sees the name passed in.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { EnvironmentName = environment });
        builder.Services.AddSyleZoDatabase(o =>
        {
            o.DbType = ProviderType.SQLite;
            o.MainConnectionString = db.ConnectionString;
        });
        // Only CfAlpha is registered, and AutoInitialize makes the hosted service create it during
        // StartAsync.
        builder.Services.AddSyleZoCodeFirst(typeof(CfAlpha));
        builder.Services.Configure<CodeFirstOptions>(o => o.AutoInitialize = true);
        using var host = builder.Build();
        await host.StartAsync();
        await host.StopAsync();
        return Exists(db, "cf_alpha");
    }

    [Fact]
    public async Task The_hosted_service_makes_the_registered_tables_at_start_except_in_production()
    {
        using var development = new TestDatabase();
        Assert.True(await StartHost(development, Environments.Development));
        // Types not passed to AddSyleZoCodeFirst, such as CfBeta, get no table.
        Assert.False(Exists(development, "cf_beta"));
        Assert.False(Exists(development, "Tag"));

        using var production = new TestDatabase();
        // In Production the hosted service creates nothing, so cf_alpha is absent.
        Assert.False(await StartHost(production, Environments.Production));
    }
}
