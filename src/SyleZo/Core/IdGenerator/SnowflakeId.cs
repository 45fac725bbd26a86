/*
 * Builds 64-bit ids from milliseconds since 2020 UTC, a fixed worker number and a per-millisecond
 * counter, all under one process-wide lock.
 */
namespace SyleZo.Core.IdGenerator;

/// <summary>
/// 雪花ID生成器（41 位毫秒时间戳 + 10 位机器号 + 12 位序列号）
/// </summary>
public static class SnowflakeId
{
    private const int WorkerId = 1;
    private static readonly DateTime Epoch = new(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly object Gate = new();
    private static long _lastTimestamp = -1;
    private static long _sequence;

    /// <summary>
    /// 生成下一个ID（唯一且递增）
    /// </summary>
    public static long NextId()
    {
        lock (Gate)
        {
            // Math.Max reuses the last timestamp if the clock moves back, so ids never go down.
            var timestamp = Math.Max((long)(DateTime.UtcNow - Epoch).TotalMilliseconds, _lastTimestamp);
            if (timestamp == _lastTimestamp)
            {
                _sequence = (_sequence + 1) & 0xFFF;
                // 同一毫秒内序列号用尽时借用下一毫秒
                if (_sequence == 0) timestamp++;
            }
            else
            {
                _sequence = 0;
            }

            _lastTimestamp = timestamp;
            // For example, timestamp 5 and sequence 3 give 5<<22 | 1<<12 | 3 = 20975619.
            return (timestamp << 22) | ((long)WorkerId << 12) | _sequence;
        }
    }
}
