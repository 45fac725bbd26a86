using System.Collections.Concurrent;
using System.Text.Json;
using SyleZo.Core.Data.Entities;

namespace SyleZo.Core.Data.Audit;

/// <summary>
/// 审计日志记录器接口
/// <para>负责将审计日志持久化到数据库或输出到日志系统</para>
/// </summary>
public interface IAuditLogger
{
    /// <summary>
    /// 记录审计日志
    /// </summary>
    /// <param name="entry">审计日志条目</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task LogAsync(AuditLogEntry entry, CancellationToken cancellationToken = default);
}
