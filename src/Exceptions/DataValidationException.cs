/*
 * Exception for failed data validation that carries every validation message as a read-only list
 * next to the entity type inherited from DataException. Each of the five constructors assigns
 * ValidationErrors, using an empty array when no messages are given, so the property is not left
 * null. ToString puts the entity type and the joined messages ahead of the base class's own text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyleZo.Core.Data.Exceptions;

/// <summary>
/// 数据验证异常
/// 当数据验证失败时抛出
/// </summary>
public class DataValidationException : DataException
{
    /// <summary>
    /// 验证错误列表
    /// </summary>
    public IReadOnlyList<string> ValidationErrors { get; }

    /// <summary>
    /// 初始化数据验证异常
    /// </summary>
    /// <param name="message">错误消息</param>
    public DataValidationException(string message) : base(message)
    {
        ValidationErrors = Array.Empty<string>();
    }

    /// <summary>
    /// 初始化数据验证异常
    /// </summary>
    /// <param name="entityType">实体类型</param>
    /// <param name="validationErrors">验证错误列表</param>
    public DataValidationException(Type entityType, IEnumerable<string> validationErrors)
        : base($"Data validation failed for entity '{entityType.Name}'.", entityType)
    {
        // ToList copies the sequence once, so later changes to the caller's collection do not
        // alter the exception. A null sequence makes ToList throw ArgumentNullException.
        ValidationErrors = validationErrors.ToList().AsReadOnly();
    }

    /// <summary>
    /// 初始化数据验证异常
    /// </summary>
    /// <param name="entityType">实体类型</param>
    /// <param name="validationError">验证错误</param>
    public DataValidationException(Type entityType, string validationError)
        : base($"Data validation failed for entity '{entityType.Name}': {validationError}", entityType)
    {
        // A single message appears both in the exception message and as a one-item list.
        ValidationErrors = new List<string> { validationError }.AsReadOnly();
    }

    /// <summary>
    /// 初始化数据验证异常
    /// </summary>
    /// <param name="message">错误消息</param>
    /// <param name="validationErrors">验证错误列表</param>
    public DataValidationException(string message, IEnumerable<string> validationErrors) : base(message)
    {
        ValidationErrors = validationErrors.ToList().AsReadOnly();
    }

    /// <summary>
    /// 初始化数据验证异常
    /// </summary>
    /// <param name="message">错误消息</param>
    /// <param name="innerException">内部异常</param>
    public DataValidationException(string message, Exception innerException) : base(message, innerException)
    {
        ValidationErrors = Array.Empty<string>();
    }

    /// <summary>
    /// 字符串表示
    /// </summary>
    public override string ToString()
    {
        // With no messages the Errors part is dropped entirely; with ["Name required", "Age < 0"]
        // it reads ", Errors: [Name required, Age < 0]".
        var errors = ValidationErrors.Count > 0
            ? $", Errors: [{string.Join(", ", ValidationErrors)}]"
            : string.Empty;
        // EntityType is null for the message-only constructors and prints as empty; base.ToString
        // adds DataException's own prefix and the standard exception text.
        return $"[{nameof(DataValidationException)}] EntityType: {EntityType?.Name}{errors}\n{base.ToString()}";
    }
}
