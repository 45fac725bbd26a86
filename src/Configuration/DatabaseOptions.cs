/*
 * Holds the database settings bound from the "Database" section, plus a list of named connections.
 * Data annotations enforce the required and range rules on single properties. The validator named
 * by ValidatorType adds the check that spans fields, the ordering of the pool sizes.
 */
using System.ComponentModel.DataAnnotations;
using SyleZo.Core.Configuration;

namespace SyleZo.Core.Data.Configuration;

/// <summary>
/// 数据库配置选项
/// </summary>
public class DatabaseOptions : IConfigurableOptions, IConfigurableOptions<DatabaseOptions>
{
    public const string SectionName = "Database";

    #region 配置属性

    [Required(ErrorMessage = "数据库连接字符串不能为空")]
    public string MainConnectionString { get; set; } = string.Empty;

    public string SlaveConnectionString { get; set; }
    public ProviderType DbType { get; set; }

    [Range(1, 300, ErrorMessage = "命令超时时间必须在 1-300 秒之间")]
    public int CommandTimeout { get; set; } = SqlSugarConst.DefaultCommandTimeout;

    [Range(1, 60, ErrorMessage = "连接超时时间必须在 1-60 秒之间")]
    public int ConnectionTimeout { get; set; } = 30;

    [Range(1, 1000, ErrorMessage = "最大连接池大小必须在 1-1000 之间")]
    public int MaxPoolSize { get; set; } = 200;

    [Range(0, 100, ErrorMessage = "最小连接池大小必须在 0-100 之间")]
    public int MinPoolSize { get; set; } = 5;

    public bool EnableSqlLog { get; set; } = false;
    public bool EnableAudit { get; set; } = true;
    public bool EnableCodeFirst { get; set; } = false;
    public bool EnableSoftDeleteFilter { get; set; } = true;
    public bool EnableTenantFilter { get; set; } = false;

    public List<DatabaseConnection> Connections { get; set; } = new();
    #endregion

    /// <summary>
    /// The explicit implementation exposes the validator type only through the generic options
    /// interface.
    /// </summary>
    Type IConfigurableOptions<DatabaseOptions>.ValidatorType => typeof(DatabaseOptionsValidator);
}

/// <summary>
/// 数据库连接配置（主从）
/// </summary>
public class DatabaseConnection
{
    public string Name { get; set; } = string.Empty;
    public string ConnectionString { get; set; } = string.Empty;
    public ProviderType DbType { get; set; }
    public bool IsReadOnly { get; set; } = false;
    public int Weight { get; set; } = 1;
    public int? CommandTimeout { get; set; }
}
/// <summary>
/// 数据库选项验证器
/// </summary>
public class DatabaseOptionsValidator : OptionsValidator<DatabaseOptions>
{
    protected override void ValidateCore(DatabaseOptions options, List<string> errors)
    {
        if (string.IsNullOrWhiteSpace(options.MainConnectionString))
        {
            errors.Add("MainConnectionString 不能为空");
        }

        // Each pool size can be within its own range while the pair is still invalid. For example,
        // MinPoolSize 50 with MaxPoolSize 20 passes both range checks but is rejected here. Equal
        // values pass.
        if (options.MinPoolSize > options.MaxPoolSize)
        {
            errors.Add($"MinPoolSize ({options.MinPoolSize}) 不能大于 MaxPoolSize ({options.MaxPoolSize})");
        }

        // The range attributes already require at least 1. These checks report the current value
        // in the error text.
        if (options.ConnectionTimeout <= 0)
        {
            errors.Add($"ConnectionTimeout 必须大于 0，当前值: {options.ConnectionTimeout}");
        }

        if (options.CommandTimeout <= 0)
        {
            errors.Add($"CommandTimeout 必须大于 0，当前值: {options.CommandTimeout}");
        }
    }
}
