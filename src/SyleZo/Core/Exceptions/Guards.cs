using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace SyleZo.Core.Exceptions;

/// <summary>
/// 参数校验
/// </summary>
public static class Ensure
{
    /// <summary>
    /// 确保参数不为 null，并返回该参数
    /// </summary>
    public static T NotNull<T>([NotNull] T? value, [CallerArgumentExpression(nameof(value))] string? paramName = null) where T : class
        => value ?? throw new ArgumentNullException(paramName);
}

/// <summary>
/// 异常抛出辅助
/// </summary>
public static class Throw
{
    /// <summary>
    /// 参数为 null 时抛出 ArgumentNullException
    /// </summary>
    public static void IfNull([NotNull] object? value, [CallerArgumentExpression(nameof(value))] string? paramName = null)
    {
        if (value is null) throw new ArgumentNullException(paramName);
    }
}
