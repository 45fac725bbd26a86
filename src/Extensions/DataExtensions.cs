/*
 * Registers the data-access services for dependency injection. A scoped SqlSugarScope is built per
 * DI scope from DatabaseOptions, with the main connection first and each named extra connection
 * after it. It also gets optional SQL logging, slow-query warnings and the soft-delete and tenant
 * query filters. The client factory, generic repository, unit of work, save interceptor, audit
 * logger and fingerprint cache all use TryAdd, so a registration made earlier by the application
 * takes precedence. A separate method adds the Code First entity list, its initializer and the
 * hosted service that runs it at startup.
 */
using SyleZo.Core.Auth;
using SyleZo.Core.Configuration.Extensions;
using SyleZo.Core.Data.Audit;
using SyleZo.Core.Data.CodeFirst;
using SyleZo.Core.Data.Configuration;
using SyleZo.Core.Data.Entities;
using SyleZo.Core.Data.Exceptions;
using SyleZo.Core.Data.Interceptors;
using SyleZo.Core.Data.Repositories;
using SyleZo.Core.Data.UnitOfWork;
using SyleZo.Core.Exceptions;
using SyleZo.Core.Logging;
using SyleZo.Core.MultiTenancy;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using SqlSugar;

namespace SyleZo.Core.Data.Extensions;

/// <summary>
/// 数据访问扩展方法
/// 提供 SqlSugar 服务注册和配置的快捷方式
/// </summary>
public static class DataExtensions
{
    /// <summary>
    /// 慢查询阈值（毫秒）
    /// </summary>
    private const int SlowQueryThresholdMs = SqlSugarConst.DefaultSlowQueryThreshold;

    /// <summary>
    /// 添加 SyleZo 数据库服务
    /// 注册 SqlSugar + Repository + UnitOfWork
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="configure">数据库配置委托</param>
    /// <returns>服务集合</returns>
    public static IServiceCollection AddSyleZoDatabase(
        this IServiceCollection services,
        Action<DatabaseOptions>? configure = null)
    {
        // 注册配置选项（带验证）
        services.AddConfigurableOptions<DatabaseOptions>();

        // Configure actions run in registration order, so this delegate sees and can override
        // values set by actions registered before it.
        if (configure != null)
        {
            services.Configure(configure);
        }

        // 注册 SqlSugar 客户端（Scoped）
        services.TryAddScoped<ISqlSugarClient>(provider =>
        {
            // The options value is read each time a scope creates its client, so the connection
            // list and flags are taken from the options at that moment.
            var options = provider.GetRequiredService<IOptions<DatabaseOptions>>().Value;
            // GetService returns null when no ICurrentUser is registered, so the filters must cope
            // with a null user.
            var currentUser = provider.GetService<ICurrentUser>();

            // A new SqlSugarScope is created for every DI scope, and the filters and AOP hooks
            // below are attached to that instance only.
            // The main connection comes first (the scope acts as its client); each of
            // DatabaseOptions.Connections follows under its Name as ConfigId.
            var db = new SqlSugarScope(
                new[] { new ConnectionConfig
                {
                    // The main connection is keyed by SqlSugarConst.MainConfigId;
                    // IsAutoCloseConnection opens and closes the connection around each command,
                    // and InitKeyType.Attribute takes keys from entity attributes.
                    ConfigId = SqlSugarConst.MainConfigId,
                    ConnectionString = options.MainConnectionString,
                    DbType = ConvertDbType(options.DbType),
                    IsAutoCloseConnection = true,
                    InitKeyType = InitKeyType.Attribute,
                    ConfigureExternalServices = new ConfigureExternalServices
                    {
                        EntityService = (property, column) =>
                        {
                        }
                    }
                } }.Concat(options.Connections.Select(c => new ConnectionConfig
                {
                    ConfigId = c.Name,
                    ConnectionString = c.ConnectionString,
                    DbType = ConvertDbType(c.DbType),
                    IsAutoCloseConnection = true,
                    InitKeyType = InitKeyType.Attribute
                })).ToList(),
                config =>
                {
                    // 配置日志（如果启用）
                    if (options.EnableSqlLog)
                    {
                        // Registered only when EnableSqlLog is set, so with logging off no
                        // parameter strings are built.
                        config.Aop.OnLogExecuting = (sql, pars) =>
                        {
                            // Parameters are flattened as "name=value" pairs, for example "@id=5,
                            // @name=a"; a null parameter array logs as an empty string.
                            var paramsStr = pars == null
                                ? ""
                                : string.Join(", ", pars.Select(p => $"{p.ParameterName}={p.Value}"));
                            Log.Debug("SQL: {Sql} | Params: {Params}", sql, paramsStr);
                        };
                    }

                    // 执行后检测慢查询
                    config.Aop.OnLogExecuted = (sql, pars) =>
                    {
                        try
                        {
                            // SqlExecutionTime is read from this client's Ado object after the
                            // statement completes.
                            var elapsedMs = config.Ado.SqlExecutionTime.TotalMilliseconds;
                            // The threshold comparison is strict: a query taking exactly the
                            // threshold is not reported.
                            if (elapsedMs > SlowQueryThresholdMs)
                            {
                                // Long SQL is cut to its first 200 characters plus "...", so a
                                // 350-character statement logs 203 characters; parameters are not
                                // included.
                                Log.Warning(
                                    "[Database] 慢查询告警: {ElapsedMs:F0}ms (阈值 {Threshold}ms) | SQL: {Sql}",
                                    elapsedMs,
                                    SlowQueryThresholdMs,
                                    sql.Length > 200 ? sql[..200] + "..." : sql);
                            }
                        }
                        catch { /* 慢查询检测不应阻断正常业务 */ }
                    };
                });

                // 配置查询过滤器
                ConfigureFilters(db, options, currentUser);

                // The configured scope becomes the single ISqlSugarClient for this DI scope,
                // shared by everything resolved within it.
                return db;
            });

        // 注册多租户数据库客户端工厂（Scoped，与客户端复用同一 SqlSugarScope）
        services.TryAddScoped<ISqlSugarClientFactory>(provider =>
        {
            // Resolving the scoped client here means the factory works on the same instance,
            // connections and filters as the repositories in this scope.
            var client = provider.GetRequiredService<ISqlSugarClient>();
            // A SqlSugarScope built above implements ITenant; any other ISqlSugarClient registered
            // before this one that lacks it makes resolving the factory throw a DataException.
            var tenant = client as SqlSugar.ITenant;
            return new SqlSugarClientFactory(tenant
                ?? throw new DataException(
                    DatabaseErrorCode.UnsupportedDatabaseType,
                    "ISqlSugarClient 必须实现 ITenant"));
        });

        // 注册仓储（泛型支持）
        services.TryAddScoped(
            typeof(ISqlSugarRepository<>),
            typeof(SqlSugarRepositoryBase<>));

        // 注册工作单元
        services.TryAddScoped<IUnitOfWork, Core.Data.UnitOfWork.UnitOfWork>();

        // 注册保存拦截器（可配置）
        services.AddConfigurableOptions<SaveInterceptorOptions>();
        // The options for the interceptor are registered just before it so the interceptor can
        // read them when constructed.
        services.TryAddScoped<ISaveInterceptor, EntitySaveInterceptor>();

        // 注册审计日志（默认 NullAuditLogger，业务模块可替换）
        services.TryAddSingleton<IAuditLogger, NullAuditLogger>();

        // 注册 Code First 指纹缓存
        services.TryAddSingleton<ICodeFirstFingerprint, CodeFirstFingerprint>();

        // Returning the collection lets registration calls be chained.
        return services;
    }

    /// <summary>
    /// 添加 Code First 自动建表服务
    /// 在 SyleZo.Core.Data 中注册需要自动建表的实体类型
    /// 服务启动时会自动创建不存在的表
    /// </summary>
    public static IServiceCollection AddSyleZoCodeFirst(
        this IServiceCollection services,
        params Type[] entityTypes)
    {
        // Binds the Code First settings the initializer and hosted service read.
        services.AddConfigurableOptions<CodeFirstOptions>();
        // AddSingleton is not a TryAdd, so calling this method twice registers two entity lists; a
        // single resolution returns the last one.
        services.AddSingleton(new CodeFirst.CodeFirstEntityTypes(entityTypes));
        // The initializer uses the scoped client, so each one gets a scope of its own: the hosted
        // service (a singleton) can then take it where the container validates scopes.
        services.TryAddTransient(provider => ActivatorUtilities.CreateInstance<CodeFirstInitializer>(provider.CreateScope().ServiceProvider));
        // AddHostedService registers through TryAddEnumerable, so repeated calls still yield one
        // hosted service.
        services.AddHostedService<CodeFirstHostedService>();
        // Returns the collection for chaining.
        return services;
    }

    // =====================================================================
    // 查询过滤器配置
    // 软删除和多租户过滤器由 ISqlSugarClient 自动应用
    // =====================================================================

    private static void ConfigureFilters(
        ISqlSugarClient db,
        DatabaseOptions options,
        ICurrentUser? currentUser)
    {
        // Each filter is attached to the client instance of the current scope only, and is
        // controlled by its own option flag.
        if (options.EnableSoftDeleteFilter)
        {
            // 软删除过滤器：查询时自动排除已删除数据
            // 实体必须实现 ISoftDelete 接口
            db.QueryFilter.AddTableFilter<ISoftDelete>(
                entity => !entity.IsDeleted);
        }

        // Host context sees all tenants; otherwise rows must match TenantAccessor.TenantGuid,
        // which the filter reads from the static accessor, not from the user passed in.
        if (options.EnableTenantFilter)
        {
            // 多租户过滤器：查询时自动添加租户条件
            // 使用 TenantAccessor 获取静态租户上下文
            // 实体必须实现 ITenant 接口
            db.QueryFilter.AddTableFilter<Entities.ITenant>(
                entity => TenantAccessor.IsHost || entity.TenantId == TenantAccessor.TenantGuid);
        }
    }

    /// <summary>
    /// Maps the configuration's provider enum to SqlSugar's DbType.
    /// </summary>
    private static DbType ConvertDbType(ProviderType dbType)
    {
        // An unmapped value throws DatabaseError; because this runs inside the client
        // registration, the error surfaces when a scope first resolves ISqlSugarClient, not at
        // registration.
        return dbType switch
        {
            ProviderType.PostgreSQL => DbType.PostgreSQL,
            ProviderType.MySQL => DbType.MySql,
            ProviderType.SqlServer => DbType.SqlServer,
            ProviderType.SQLite => DbType.Sqlite,
            ProviderType.Oracle => DbType.Oracle,
            _ => throw new DataException(
                DatabaseErrorCode.DatabaseError,
                $"不支持的数据库类型: {dbType}")
        };
    }
}
