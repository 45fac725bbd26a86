/*
 * Implements IAuditLogger by writing each entry's operation, entity type, id and change count to
 * the debug log, and stores nothing.
 */
using System.Text.Json;
using SyleZo.Core.Data.Interceptors;
using SyleZo.Core.Logging;

namespace SyleZo.Core.Data.Audit;

/// <summary>
/// 空审计日志记录器
/// <para>仅输出调试日志，不持久化审计记录</para>
/// <para>如果项目需要将审计日志持久化到数据库，可实现 IAuditLogger 接口</para>
/// </summary>
internal sealed class NullAuditLogger : IAuditLogger
{
    public Task LogAsync(AuditLogEntry entry, CancellationToken cancellationToken = default)
    {
        Log.Debug("[Audit] {Operation} {EntityType} Id={EntityId} Changes={ChangeCount}（NullAuditLogger 未持久化）",
            entry.Operation, entry.EntityType, entry.EntityId, entry.Changes.Count);
        // Returns an already completed task, so no I/O takes place.
        return Task.CompletedTask;
    }
}
