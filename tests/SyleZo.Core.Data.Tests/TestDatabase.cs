/*
 * Test fixtures for the data library: two entity types, a fake current user and client IP, an
 * audit logger that records entries in memory, a Mapster-backed mapper, and TestDatabase.
 * TestDatabase registers the library against a fresh SQLite file and lets a test adjust options
 * and add services. It then builds the provider, opens one scope and creates the requested tables
 * through that scope's client. Tests resolve services from that same scope, and disposing the
 * fixture releases the file and deletes it.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using SqlSugar;
using SyleZo.Core.Auth;
using SyleZo.Core.Data.Audit;
using SyleZo.Core.Data.Configuration;
using SyleZo.Core.Data.Entities;
using SyleZo.Core.Data.Extensions;
using SyleZo.Core.Data.Repositories;
using SyleZo.Core.Http;

namespace SyleZo.Core.Data.Tests;

public class Product : FullAuditEntity
{
    public string Name { get; set; } = string.Empty;

    public decimal Price { get; set; }

    public int Stock { get; set; }
}

public class Tag : BaseEntity
{
    public string Name { get; set; } = string.Empty;

    public int Seq { get; set; }
}

public record TestUser(Guid? UserId, string? UserName, Guid? TenantId) : ICurrentUser;

public record TestIp(string? Ip) : IClientIpProvider
{
    public string? GetClientIp() => Ip;
}

public class RecordingAuditLogger : IAuditLogger
{
    /// <summary>
    /// Entries collects every entry passed to LogAsync in call order, so tests can assert on what
    /// was written.
    /// </summary>
    public List<AuditLogEntry> Entries { get; } = [];

    public Task LogAsync(AuditLogEntry entry, CancellationToken cancellationToken = default)
    {
        Entries.Add(entry);
        return Task.CompletedTask;
    }
}

/// <summary>
/// A temp SQLite file wired the way a host wires the library: AddSyleZoDatabase, one DI scope.
/// </summary>
public sealed class TestDatabase : IDisposable
{
    /// <summary>
    /// The options callback runs after the SQLite defaults, so it can override the provider or
    /// connection string. The services callback runs after the library's registrations. Passing no
    /// table types creates no tables.
    /// </summary>
    public TestDatabase(Action<DatabaseOptions>? database = null, Action<IServiceCollection>? services = null, params Type[] tables)
    {
        var collection = new ServiceCollection();
        collection.AddSyleZoDatabase(o =>
        {
            o.DbType = ProviderType.SQLite;
            // ConnectionString reads File, which is set by its property initializer before this
            // constructor body runs.
            o.MainConnectionString = ConnectionString;
            database?.Invoke(o);
        });
        services?.Invoke(collection);
        Provider = collection.BuildServiceProvider();
        Scope = Provider.CreateScope();
        // Tables are created through the client of the fixture's own scope, against the same file
        // the tests use.
        foreach (var table in tables)
            Get<ISqlSugarClient>().CodeFirst.InitTables(table);
    }

    /// <summary>
    /// Each fixture gets its own temp file name, so tests never share a database.
    /// </summary>
    public string File { get; } = Path.Combine(Path.GetTempPath(), $"sylezo-{Guid.NewGuid():N}.db");

    public string ConnectionString => $"Data Source={File}";

    public ServiceProvider Provider { get; }

    public IServiceScope Scope { get; }

    public T Get<T>() where T : notnull => Scope.ServiceProvider.GetRequiredService<T>();

    public ISqlSugarRepository<T> Repo<T>() where T : class, new() => Get<ISqlSugarRepository<T>>();

    public void Dispose()
    {
        Scope.Dispose();
        Provider.Dispose();
        // Pooled SQLite connections can keep the file open, so the pools are cleared after the
        // scope and provider are disposed and before the delete.
        SqliteConnection.ClearAllPools();
        System.IO.File.Delete(File);
    }
}

public class MapsterObjectMapper : SyleZo.Core.Mapping.IObjectMapper
{
    public TDestination Map<TDestination>(object source) => Mapster.TypeAdapter.Adapt<TDestination>(source);

    /// <summary>
    /// The whole sequence is adapted in one call into a List of the destination type.
    /// </summary>
    public IEnumerable<TDestination> MapEnumerable<TSource, TDestination>(IEnumerable<TSource> source) =>
        Mapster.TypeAdapter.Adapt<List<TDestination>>(source);
}
