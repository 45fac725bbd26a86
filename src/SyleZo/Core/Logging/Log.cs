/*
 * Offers static logging shortcuts over one process-wide logger factory that writes single-line
 * console output at Information level and above. Methods without a type log under the fixed
 * category "SyleZo", the generic ones under T, and the Type overloads under the given type. Each
 * call requests its logger from the factory instead of keeping one. Because the minimum level is
 * Information, the Debug methods write nothing.
 */
using Microsoft.Extensions.Logging;

namespace SyleZo.Core.Logging;

/// <summary>
/// 静态日志入口
/// <para>消息为结构化模板（如 {Count}），输出到控制台</para>
/// </summary>
public static class Log
{
    /// <summary>
    /// This factory is separate from any logging configured in the host's service container, so
    /// host settings do not reach it, and it is never disposed.
    /// </summary>
    private static readonly ILoggerFactory Factory = LoggerFactory.Create(builder => builder
        .AddSimpleConsole(options => options.SingleLine = true)
        .SetMinimumLevel(LogLevel.Information));

    /// <summary>
    /// 获取指定类型的日志记录器
    /// </summary>
    public static ILogger ForContext<T>() => Factory.CreateLogger<T>();

    /// <summary>
    /// 获取指定类型的日志记录器
    /// </summary>
    public static ILogger ForContext(Type type) => Factory.CreateLogger(type);

    public static void Debug(string message, params object?[] args) => Factory.CreateLogger("SyleZo").LogDebug(message, args);

    public static void Warning(string message, params object?[] args) => Factory.CreateLogger("SyleZo").LogWarning(message, args);

    public static void Debug<T>(string message, params object?[] args) => ForContext<T>().LogDebug(message, args);

    public static void Information<T>(string message, params object?[] args) => ForContext<T>().LogInformation(message, args);

    public static void Warning<T>(string message, params object?[] args) => ForContext<T>().LogWarning(message, args);

    public static void Warning<T>(Exception exception, string message, params object?[] args) => ForContext<T>().LogWarning(exception, message, args);

    public static void Error<T>(string message, params object?[] args) => ForContext<T>().LogError(message, args);

    public static void Error<T>(Exception exception, string message, params object?[] args) => ForContext<T>().LogError(exception, message, args);
}

/// <summary>
/// 日志扩展方法
/// </summary>
public static class LogExtensions
{
    public static void Debug(this ILogger logger, string message, params object?[] args) => logger.LogDebug(message, args);

    public static void Information(this ILogger logger, string message, params object?[] args) => logger.LogInformation(message, args);

    public static void Warning(this ILogger logger, string message, params object?[] args) => logger.LogWarning(message, args);

    /// <summary>
    /// These take the type as an ordinary first parameter, not as an extension target, so they are
    /// called as LogExtensions.Debug(typeof(X), ...).
    /// </summary>
    public static void Debug(Type type, string message, params object?[] args) => Log.ForContext(type).LogDebug(message, args);

    public static void Information(Type type, string message, params object?[] args) => Log.ForContext(type).LogInformation(message, args);

    public static void Warning(Type type, string message, params object?[] args) => Log.ForContext(type).LogWarning(message, args);
}
