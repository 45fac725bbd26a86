using System;
using System.Collections.Generic;
using SyleZo.Core.Exceptions;

namespace SyleZo.Core.Data.Exceptions;

/// <summary>
/// 数据访问异常基类
/// 三级目录编码规范：Code 字段 = 3（代表数据层）+ <see cref="DatabaseErrorCode"/> 的数字值
/// </summary>
public class DataException : AppFriendlyException
{
    /// <summary>
    /// 实体类型（如果相关）
    /// </summary>
    public Type? EntityType { get; }

    /// <summary>
    /// 具体的数据库错误码（可为null）
    /// </summary>
    public DatabaseErrorCode? ErrorCode { get; }

    /// <summary>
    /// 初始化数据访问异常
    /// </summary>
    public DataException()
    {
    }

    /// <summary>
    /// 初始化数据访问异常
    /// </summary>
    /// <param name="message">错误消息</param>
    public DataException(string message) : base(message)
    {
    }

    /// <summary>
    /// 初始化数据访问异常
    /// </summary>
    /// <param name="message">错误消息</param>
    /// <param name="innerException">内部异常</param>
    public DataException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// 初始化数据访问异常（兼容旧代码；不设置 ErrorCode，默认 3000）
    /// </summary>
    /// <param name="message">错误消息</param>
    /// <param name="entityType">实体类型</param>
    public DataException(string message, Type? entityType) : base(message)
    {
        // ErrorCode stays null here, so ToString prints no error code.
        EntityType = entityType;
    }

    /// <summary>
    /// 初始化数据访问异常（兼容旧代码；不设置 ErrorCode，默认 3000）
    /// </summary>
    /// <param name="message">错误消息</param>
    /// <param name="entityType">实体类型</param>
    /// <param name="innerException">内部异常</param>
    public DataException(string message, Type? entityType, Exception innerException) : base(message, innerException)
    {
        EntityType = entityType;
    }

    /// <summary>
    /// 初始化数据访问异常（带错误码）
    /// </summary>
    /// <param name="errorCode">数据库错误码</param>
    /// <param name="message">错误消息</param>
    public DataException(DatabaseErrorCode errorCode, string message) : base(errorCode, message)
    {
        // The error code is also passed to the base constructor.
        ErrorCode = errorCode;
    }

    /// <summary>
    /// 初始化数据访问异常（带错误码和内部异常）
    /// </summary>
    /// <param name="errorCode">数据库错误码</param>
    /// <param name="message">错误消息</param>
    /// <param name="innerException">内部异常</param>
    public DataException(DatabaseErrorCode errorCode, string message, Exception innerException) : base(message, innerException)
    {
        ErrorCode = errorCode;
        // This overload passes no code to the base constructor, so the code is assigned to the
        // base property separately.
        base.ErrorCode = errorCode;
    }

    /// <summary>
    /// 初始化数据访问异常（带错误码、实体类型和内部异常）
    /// </summary>
    /// <param name="errorCode">数据库错误码</param>
    /// <param name="message">错误消息</param>
    /// <param name="entityType">实体类型</param>
    /// <param name="innerException">内部异常</param>
    public DataException(DatabaseErrorCode errorCode, string message, Type? entityType, Exception? innerException) : base(message, innerException)
    {
        ErrorCode = errorCode;
        // Both the typed code and the base code are set explicitly, as the base constructor here
        // takes only the message and inner exception.
        base.ErrorCode = errorCode;
        EntityType = entityType;
    }

    /// <summary>
    /// 从错误码创建异常
    /// </summary>
    /// <param name="errorCode">数据库错误码</param>
    /// <param name="args">格式化参数</param>
    /// <returns>数据访问异常</returns>
    public static DataException FromErrorCode(DatabaseErrorCode errorCode, params object[] args)
    {
        // The message text comes from the error code, formatted with args.
        var message = errorCode.GetMessage(args);
        return new DataException(errorCode, message);
    }

    /// <summary>
    /// 从错误码创建异常（带实体类型）
    /// </summary>
    /// <param name="errorCode">数据库错误码</param>
    /// <param name="entityType">实体类型</param>
    /// <param name="args">格式化参数</param>
    /// <returns>数据访问异常</returns>
    public static DataException FromErrorCode(DatabaseErrorCode errorCode, Type entityType, params object[] args)
    {
        var message = errorCode.GetMessage(args);
        // The inner exception is null because this path wraps no other exception.
        return new DataException(errorCode, message, entityType, null);
    }

    /// <summary>
    /// 字符串表示
    /// </summary>
    /// <returns>字符串表示</returns>
    public override string ToString()
    {
        var details = new List<string>();

        // Each detail is printed only when set, and the numeric value follows the enum name.
        if (ErrorCode.HasValue)
            details.Add($"ErrorCode: {ErrorCode.Value} ({(int)ErrorCode.Value})");
        if (EntityType != null)
            details.Add($"EntityType: {EntityType.FullName}");
        // With no details, only the type tag is printed, on the same line as the base text.
        var detailsStr = details.Count > 0 ? $"[{nameof(DataException)}] {string.Join(", ", details)}\n" : $"[{nameof(DataException)}] ";
        return detailsStr + base.ToString();
    }
}
