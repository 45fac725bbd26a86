namespace SyleZo.Core.Data;

/// <summary>
/// SqlSugar 数据库常量
/// </summary>
public static class SqlSugarConst
{
    /// <summary>
    /// 默认配置ID（主库）
    /// </summary>
    public const string MainConfigId = "Main";

    /// <summary>
    /// 日志配置ID
    /// </summary>
    public const string LogConfigId = "Log";

    /// <summary>
    /// 默认命令超时时间（秒）
    /// </summary>
    public const int DefaultCommandTimeout = 30;

    /// <summary>
    /// 默认慢查询阈值（毫秒）
    /// </summary>
    public const int DefaultSlowQueryThreshold = 500;

    /// <summary>
    /// 缓存键前缀
    /// </summary>
    public const string CachePrefix = "sylezo:db:";

    /// <summary>
    /// CodeFirst 指纹缓存表名
    /// </summary>
    public const string CodeFirstCacheTable = "Sys_CodeFirst_Cache";
}
