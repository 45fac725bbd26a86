namespace SyleZo.Core.Data.Configuration;

/// <summary>
/// 并发日志级别枚举
/// <para>用于控制并发相关的日志输出</para>
/// </summary>
public enum ConcurrencyLogLevel
{
    /// <summary>
    /// 不记录并发日志
    /// </summary>
    None = 0,

    /// <summary>
    /// 记录调试级别日志
    /// </summary>
    Debug = 1,

    /// <summary>
    /// 记录信息级别日志
    /// </summary>
    Information = 2,

    /// <summary>
    /// 记录警告级别日志
    /// </summary>
    Warning = 3,

    /// <summary>
    /// 记录错误级别日志
    /// </summary>
    Error = 4
}
