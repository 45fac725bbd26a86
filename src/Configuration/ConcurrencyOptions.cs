/*
 * Holds the retry and conflict-handling settings for optimistic concurrency, along with preset
 * instances and a delay calculator. Default, Disabled and WithRetry each build a new instance on
 * every call, so a caller can change the result without affecting anyone else. MaxRetryCount
 * starts at 0, so retries are only enabled through WithRetry (which defaults to 3) or by setting
 * the count explicitly. CalculateRetryDelay reads RetryDelayMs, MaxRetryDelayMs and
 * UseExponentialBackoff from the same instance.
 */
using System;

namespace SyleZo.Core.Data.Configuration
{
    /// <summary>
    /// 并发控制配置
    /// </summary>
    public class ConcurrencyOptions
    {
        /// <summary>
        /// 是否启用乐观锁
        /// </summary>
        public bool EnableOptimisticLock { get; set; } = true;
        
        /// <summary>
        /// 重试延迟（毫秒）
        /// </summary>
        public int RetryDelayMs { get; set; } = 100;
        
        /// <summary>
        /// 最大重试延迟（毫秒）
        /// </summary>
        public int MaxRetryDelayMs { get; set; } = 5000;
        
        /// <summary>
        /// 是否使用指数退避
        /// </summary>
        public bool UseExponentialBackoff { get; set; } = true;
        
        /// <summary>
        /// 冲突时是否刷新实体后重试
        /// </summary>
        public bool RefreshEntityOnRetry { get; set; } = true;
        
        /// <summary>
        /// 冲突异常抛出方式
        /// </summary>
        public bool ThrowDbUpdateConcurrencyException { get; set; } = true;
        
        /// <summary>
        /// 冲突日志级别
        /// </summary>
        public ConcurrencyLogLevel ConflictLogLevel { get; set; } = ConcurrencyLogLevel.Warning;
        
        /// <summary>
        /// 默认配置
        /// </summary>
        public static ConcurrencyOptions Default => new();
        
        /// <summary>
        /// 无并发控制的配置
        /// </summary>
        public static ConcurrencyOptions Disabled => new() { EnableOptimisticLock = false };
        
        /// <summary>
        /// 带重试的配置
        /// </summary>
        public static ConcurrencyOptions WithRetry(int maxRetryCount = 3) => new()
        {
            MaxRetryCount = maxRetryCount,
            UseExponentialBackoff = true
        };
        
        /// <summary>
        /// 最大重试次数
        /// </summary>
        public int MaxRetryCount { get; set; } = 0;
        
        /// <summary>
        /// 计算重试延迟时间
        /// </summary>
        public int CalculateRetryDelay(int retryCount)
        {
            // With backoff off, every attempt waits the same RetryDelayMs, and MaxRetryDelayMs is
            // not applied.
            if (!UseExponentialBackoff)
            {
                return RetryDelayMs;
            }
            
            // The delay doubles on each attempt, starting from RetryDelayMs: with 100 ms,
            // retryCount 0 gives 100, 3 gives 800 and 6 gives 6400. The power is computed as a
            // double, so a large count cannot overflow int before the cap is applied.
            var delay = RetryDelayMs * Math.Pow(2, retryCount);
            // The cap is applied before the cast, so 6400 becomes 5000 with the defaults. A
            // negative retryCount gives a fraction that the cast truncates: -1 gives 50.
            return (int)Math.Min(delay, MaxRetryDelayMs);
        }
    }
}
