using SyleZo.Core.Dtos;

namespace SyleZo.Core.Data.Repositories;

/// <summary>
/// 批量操作配置选项
/// </summary>
public class BulkOperationOptions
{
    /// <summary>
    /// 分批操作批次大小
    /// 默认：1000
    /// </summary>
    public int BatchSize { get; set; } = 1000;

    /// <summary>
    /// 是否在事务中执行
    /// 默认：true
    /// </summary>
    public bool UseTransaction { get; set; } = true;

    /// <summary>
    /// 取消Token
    /// 支持操作取消
    /// </summary>
    public CancellationToken CancellationToken { get; set; } = CancellationToken.None;

    /// <summary>
    /// 进度回调
    /// 用于报告批量操作进度
    /// </summary>
    public IProgress<ProgressInfo>? Progress { get; set; }

    /// <summary>
    /// 最大并行度
    /// 默认：系统处理器数量
    /// </summary>
    public int MaxDegreeOfParallelism { get; set; } = Environment.ProcessorCount;

    /// <summary>
    /// 是否并行处理多个批次
    /// 默认：false
    /// </summary>
    public bool Parallel { get; set; } = false;

    /// <summary>
    /// 默认配置
    /// </summary>
    public static BulkOperationOptions Default => new();

    /// <summary>
    /// 不使用事务配置
    /// </summary>
    public static BulkOperationOptions NoTransaction => new() { UseTransaction = false };

    /// <summary>
    /// 指定批大小配置
    /// </summary>
    /// <param name="batchSize">批次大小</param>
    public static BulkOperationOptions WithBatchSize(int batchSize) => new() { BatchSize = batchSize };
}
