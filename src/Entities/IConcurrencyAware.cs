using System;

namespace SyleZo.Core.Data.Entities
{
    /// <summary>
    /// 并发感知接口 - 标记实体支持并发控制
    /// </summary>
    public interface IConcurrencyAware
    {
        /// <summary>
        /// 并发令牌
        /// 使用字符串类型存储，兼容所有数据库
        /// </summary>
        string? ConcurrencyToken { get; set; }

        /// <summary>
        /// 最大重试次数
        /// 0 表示不重试
        /// </summary>
        int MaxRetryCount => 0;

        /// <summary>
        /// 重试延迟（毫秒）
        /// </summary>
        int RetryDelayMs => 100;

        /// <summary>
        /// 冲突时的处理回调
        /// </summary>
        void OnConcurrencyConflict(ConcurrencyConflictContext context)
        {
            // 默认实现：不处理
        }
    }

    /// <summary>
    /// 并发冲突上下文
    /// </summary>
    public class ConcurrencyConflictContext
    {
        /// <summary>
        /// 实体类型
        /// </summary>
        public Type EntityType { get; }

        /// <summary>
        /// 实体ID
        /// </summary>
        public object? EntityId { get; }

        /// <summary>
        /// 冲突时的版本号
        /// </summary>
        public int CurrentVersion { get; }

        /// <summary>
        /// 期望的版本号
        /// </summary>
        public int ExpectedVersion { get; }

        /// <summary>
        /// 当前并发令牌（字符串格式）
        /// </summary>
        public string? CurrentToken { get; }

        /// <summary>
        /// 期望的并发令牌
        /// </summary>
        public string? ExpectedToken { get; }

        /// <summary>
        /// 重试计数
        /// </summary>
        public int RetryCount { get; }

        /// <summary>
        /// 是否应该重试
        /// </summary>
        public bool ShouldRetry { get; set; }

        public ConcurrencyConflictContext(
            Type entityType,
            object? entityId,
            int currentVersion,
            int expectedVersion,
            string? currentToken = null,
            string? expectedToken = null,
            int retryCount = 0)
        {
            EntityType = entityType;
            EntityId = entityId;
            CurrentVersion = currentVersion;
            ExpectedVersion = expectedVersion;
            CurrentToken = currentToken;
            ExpectedToken = expectedToken;
            RetryCount = retryCount;
            // Retry is opt-in: a conflict handler has to set ShouldRetry to true explicitly.
            ShouldRetry = false;
        }
    }

    /// <summary>
    /// 可锁定实体 - 支持标记需要锁定的操作
    /// </summary>
    public interface ILockableEntity
    {
        /// <summary>
        /// 获取锁定键
        /// 用于分布式锁
        /// </summary>
        string GetLockKey();

        /// <summary>
        /// 锁定超时时间（秒）
        /// </summary>
        int LockExpirySeconds => 30;

        /// <summary>
        /// 锁定等待超时时间（秒）
        /// </summary>
        int LockWaitTimeoutSeconds => 10;
    }
}
