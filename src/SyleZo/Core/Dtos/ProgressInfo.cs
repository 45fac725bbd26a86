/*
 * Holds a snapshot of batch progress set once through Create or an initializer. The percentage is
 * rounded to two decimals, and an empty total counts as complete: 3 of 8 gives 37.5, and 0 of 0
 * gives 100.
 */
namespace SyleZo.Core.Dtos;

/// <summary>
/// 批量操作进度
/// </summary>
public class ProgressInfo
{
    public int ProcessedCount { get; init; }

    public int TotalCount { get; init; }

    public int CurrentBatch { get; init; }

    public int TotalBatches { get; init; }

    /// <summary>
    /// 完成百分比（0-100）
    /// </summary>
    public double Percentage => TotalCount == 0 ? 100 : Math.Round(ProcessedCount * 100.0 / TotalCount, 2);

    /// <summary>
    /// 创建进度信息
    /// </summary>
    public static ProgressInfo Create(int processedCount, int totalCount, int currentBatch, int totalBatches) => new()
    {
        ProcessedCount = processedCount,
        TotalCount = totalCount,
        CurrentBatch = currentBatch,
        TotalBatches = totalBatches
    };
}
