using SyleZo.Core.Configuration;

namespace SyleZo.Core.Data.CodeFirst;

/// <summary>
/// CodeFirst 配置选项
/// </summary>
public class CodeFirstOptions : IConfigurableOptions<CodeFirstOptions>
{
    /// <summary>
    /// 配置节路径
    /// </summary>
    public const string ConfigSection = "Database:CodeFirst";

    /// <inheritdoc />
    Type? IConfigurableOptions<CodeFirstOptions>.ValidatorType => typeof(CodeFirstOptionsValidator);

    /// <summary>是否启用 CodeFirst 自动初始化</summary>
    public bool AutoInitialize { get; set; } = false;

    /// <summary>是否启用 CodeFirst 功能</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>是否创建数据库（如果不存在）</summary>
    public bool CreateDatabase { get; set; }

    /// <summary>是否启用差异化更新（只更新变化的表）</summary>
    public bool DiffUpdate { get; set; } = true;

    /// <summary>是否备份表结构变更</summary>
    public bool BackupTable { get; set; } = false;

    /// <summary>要忽略的表名列表</summary>
    public List<string> IgnoreTables { get; set; } = new();

    /// <summary>只处理的表名列表（为空时处理所有表）</summary>
    public List<string> OnlyTables { get; set; } = new();

    /// <summary>是否启用实体特性忽略</summary>
    public bool RespectIgnoreAttribute { get; set; } = true;

    /// <summary>DDL 操作超时时间（秒）</summary>
    public int TimeoutSeconds { get; set; } = 60;

    /// <summary>遇到错误时是否停止处理</summary>
    public bool StopOnError { get; set; } = false;

    /// <summary>是否启用实体指纹缓存（用于加速重复初始化）</summary>
    public bool EnableFingerprintCache { get; set; } = true;

    /// <summary>强制全量同步模式（忽略指纹缓存）</summary>
    public bool ForceFullSync { get; set; } = false;

    /// <summary>
    /// 生产环境是否禁止 CodeFirst 自动建表/字段变更
    /// <para>默认 true，生产环境仅校验结构，禁止自动改表</para>
    /// </summary>
    public bool BlockInProduction { get; set; } = true;
}
