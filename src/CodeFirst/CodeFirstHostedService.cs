/*
 * Runs CodeFirst table creation and sync once at host startup. StartAsync checks the Enabled,
 * AutoInitialize and BlockInProduction options and then chooses the entity types. Registered
 * CodeFirstEntityTypes come first; otherwise it scans loaded assemblies for concrete classes
 * implementing IEntity<T>. It hands the types to CodeFirstInitializer.Initialize and logs success,
 * skip or failure. StopAsync does nothing.
 */
using System.Reflection;
using SyleZo.Core.Logging;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace SyleZo.Core.Data.CodeFirst;

/// <summary>
/// CodeFirst 数据库初始化后台服务
/// <para>在应用启动时自动创建和同步数据库表结构</para>
/// </summary>
public class CodeFirstHostedService : IHostedService
{
    private readonly CodeFirstInitializer _initializer;
    private readonly IServiceProvider _serviceProvider;
    private readonly CodeFirstOptions _options;
    /// <summary>
    /// Optional. When it is absent or empty, GetEntityTypes falls back to reflection scanning.
    /// </summary>
    private readonly CodeFirstEntityTypes? _registeredEntityTypes;
    private readonly IHostEnvironment? _environment;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="initializer">CodeFirst 初始化器</param>
    /// <param name="serviceProvider">服务提供者</param>
    /// <param name="options">配置选项</param>
    /// <param name="environment">宿主环境</param>
    /// <param name="registeredEntityTypes">注册的实体类型（可选）</param>
    public CodeFirstHostedService(
        CodeFirstInitializer initializer,
        IServiceProvider serviceProvider,
        IOptions<CodeFirstOptions> options,
        IHostEnvironment? environment = null,
        CodeFirstEntityTypes? registeredEntityTypes = null)
    {
        _initializer = initializer;
        _serviceProvider = serviceProvider;
        _options = options.Value;
        _environment = environment;
        _registeredEntityTypes = registeredEntityTypes;
    }

    /// <inheritdoc />
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (!_options.Enabled || !_options.AutoInitialize)
        {
            Log.Debug<CodeFirstHostedService>("CodeFirst 自动初始化已禁用");
            return;
        }

        // 生产环境验证
        if (_options.BlockInProduction && _environment?.IsProduction() == true)
        {
            // Reached only when BlockInProduction is set and an injected environment reports
            // Production. Without an IHostEnvironment this check passes and initialization
            // proceeds.
            Log.Warning<CodeFirstHostedService>(
                "CodeFirst 自动初始化在生产环境被阻止（BlockInProduction=true）。" +
                "如需在生产环境启用，请显式设置 Database:CodeFirst:BlockInProduction=false（不推荐）。");
            return;
        }

        Log.Information<CodeFirstHostedService>("开始 CodeFirst 自动初始化...");

        try
        {
            var entityTypes = GetEntityTypes();
            // Initialize returns its result directly, so host startup waits here until all DDL
            // work is done.
            var result = _initializer.Initialize(entityTypes);

            if (result.Success)
            {
                Log.Information<CodeFirstHostedService>(
                    "CodeFirst 自动初始化完成: {Message}", result.Message);
            }
            else if (result.Skipped)
            {
                Log.Information<CodeFirstHostedService>(
                    "CodeFirst 自动初始化已跳过: {Message}", result.Message);
            }
            else
            {
                // A failed result is only logged and startup continues, unlike an exception, which
                // is rethrown below.
                Log.Error<CodeFirstHostedService>(
                    "CodeFirst 自动初始化失败: {Message}", result.Message);
            }
        }
        catch (Exception ex)
        {
            Log.Error<CodeFirstHostedService>(ex, "CodeFirst 自动初始化异常");
            // Rethrowing lets the exception escape StartAsync, which makes the generic host abort
            // application startup.
            throw;
        }

        // The method contains no real awaits; this line only gives the async method something to
        // await.
        await Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// 获取要初始化的实体类型
    /// </summary>
    /// <returns>实体类型数组</returns>
    private Type[] GetEntityTypes()
    {
        // 优先使用注册的实体类型
        if (_registeredEntityTypes != null && _registeredEntityTypes.Types.Length > 0)
        {
            Log.Debug<CodeFirstHostedService>(
                "使用注册的实体类型: {Count} 个",
                _registeredEntityTypes.Types.Length);
            // The registered array is returned as is, without the IEntity filter that scanned
            // types pass through.
            return _registeredEntityTypes.Types;
        }

        // 回退到程序集扫描
        var entityTypes = new List<Type>();

        // 获取所有已加载的程序集
        var assemblies = AppDomain.CurrentDomain.GetAssemblies();

        // Unlike ScanFromAppDomain, this scan does not skip dynamic assemblies, and it matches the
        // generic IEntity<> interface rather than TableAttribute. For example, a class
        // implementing IBaseEntity (that is, IEntity<Guid>) without TableAttribute is found here.
        foreach (var assembly in assemblies)
        {
            // 查找实现 IEntity 接口的类型（无法加载的类型被跳过，其余类型保留）
            var types = CodeFirstEntityTypes.SafeGetTypes(assembly)
                .Where(t => t is { IsClass: true, IsAbstract: false })
                .Where(t => t.GetInterfaces().Any(i =>
                    i.IsGenericType &&
                    i.GetGenericTypeDefinition() == typeof(Entities.IEntity<>)))
                .ToArray();

            entityTypes.AddRange(types);
        }

        Log.Debug<CodeFirstHostedService>("扫描发现实体类型: {Count} 个", entityTypes.Count);

        return entityTypes.ToArray();
    }
}
