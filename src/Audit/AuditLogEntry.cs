namespace SyleZo.Core.Data.Audit;

/// <summary>
/// 审计操作类型
/// </summary>
public enum AuditOperation
{
    /// <summary>插入</summary>
    Insert = 1,

    /// <summary>更新</summary>
    Update = 2,

    /// <summary>删除</summary>
    Delete = 3
}

/// <summary>
/// 字段变更详情
/// </summary>
public record AuditFieldChange(
    string FieldName,
    string? OldValue,
    string? NewValue);

/// <summary>
/// 审计日志条目
/// </summary>
public record AuditLogEntry(
    string EntityType,
    string EntityId,
    AuditOperation Operation,
    IReadOnlyList<AuditFieldChange> Changes,
    string? UserId,
    string? UserName,
    string? TenantId,
    string? ClientIp,
    DateTime Timestamp);
