using System;

namespace SyleZo.Core.Data.Exceptions;

/// <summary>
/// 数据并发异常
/// 当检测到数据并发冲突时抛出
/// </summary>
public class DataConcurrencyException : DataException
{
    /// <summary>
    /// 实体ID
    /// </summary>
    public object EntityId { get; }

    /// <summary>
    /// 当前版本
    /// </summary>
    public int? CurrentVersion { get; }

    /// <summary>
    /// 期望版本
    /// </summary>
    public int? ExpectedVersion { get; }

    /// <summary>
    /// 初始化数据并发异常
    /// </summary>
    /// <param name="entityType">实体类型</param>
    /// <param name="entityId">实体ID</param>
    public DataConcurrencyException(Type entityType, object entityId)
        : base($"Concurrency conflict detected for entity '{entityType.Name}' with ID '{entityId}'. The entity has been modified by another transaction.", entityType)
    {
        // This constructor leaves both versions null, so ToString prints no version details.
        EntityId = entityId;
    }

    /// <summary>
    /// 初始化数据并发异常（带版本信息）
    /// </summary>
    /// <param name="entityType">实体类型</param>
    /// <param name="entityId">实体ID</param>
    /// <param name="currentVersion">当前版本</param>
    /// <param name="expectedVersion">期望版本</param>
    public DataConcurrencyException(Type entityType, object entityId, int currentVersion, int expectedVersion)
        : base($"Concurrency conflict detected for entity '{entityType.Name}' with ID '{entityId}'. Expected version {expectedVersion}, but current version is {currentVersion}.", entityType)
    {
        EntityId = entityId;
        CurrentVersion = currentVersion;
        ExpectedVersion = expectedVersion;
    }

    /// <summary>
    /// 初始化数据并发异常
    /// </summary>
    /// <param name="message">错误消息</param>
    public DataConcurrencyException(string message) : base(message)
    {
    }

    /// <summary>
    /// 初始化数据并发异常
    /// </summary>
    /// <param name="message">错误消息</param>
    /// <param name="innerException">内部异常</param>
    public DataConcurrencyException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// 字符串表示
    /// </summary>
    public override string ToString()
    {
        // Version details are printed only when both versions are set.
        var versionInfo = CurrentVersion.HasValue && ExpectedVersion.HasValue
            ? $", CurrentVersion: {CurrentVersion}, ExpectedVersion: {ExpectedVersion}"
            : string.Empty;
        // EntityType may be null when the message-only constructors were used.
        return $"[{nameof(DataConcurrencyException)}] EntityType: {EntityType?.Name}, EntityId: {EntityId}{versionInfo}\n{base.ToString()}";
    }
}
