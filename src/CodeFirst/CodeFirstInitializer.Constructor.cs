/*
 * Constructor part of CodeFirstInitializer. It captures the client factory, one SqlSugar client
 * created up front, the CodeFirst options, the host environment, the fingerprint cache service and
 * the configured database type.
 */
using SyleZo.Core.Data.Configuration;
using Microsoft.Extensions.Hosting;

namespace SyleZo.Core.Data.CodeFirst;

/// <summary>
/// CodeFirst 数据库初始化器
/// <para>自动创建和同步数据库表结构</para>
/// </summary>
public partial class CodeFirstInitializer
{
    private readonly ISqlSugarClientFactory _dbFactory;
    private readonly ProviderType _providerType;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="dbFactory">SqlSugar 客户端工厂</param>
    /// <param name="options">配置选项</param>
    /// <param name="dbOptions">数据库配置选项</param>
    /// <param name="environment">宿主环境</param>
    /// <param name="fingerprint">指纹缓存服务</param>
    public CodeFirstInitializer(
        ISqlSugarClientFactory dbFactory,
        Microsoft.Extensions.Options.IOptions<CodeFirstOptions> options,
        Microsoft.Extensions.Options.IOptions<Configuration.DatabaseOptions> dbOptions,
        IHostEnvironment environment,
        ICodeFirstFingerprint fingerprint)
    {
        _dbFactory = dbFactory;
        // A single client is created here and kept for the initializer's lifetime, not once per
        // Initialize call.
        _db = dbFactory.CreateClient();
        _options = options.Value;
        _environment = environment;
        _fingerprint = fingerprint;
        // The database type is read once at construction, so ProviderType does not reflect later
        // changes to DatabaseOptions.
        _providerType = dbOptions.Value.DbType;
    }

    /// <summary>
    /// 获取当前数据库类型
    /// </summary>
    public ProviderType ProviderType => _providerType;
}
