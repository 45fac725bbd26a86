using SyleZo.Core.Data.Audit;

namespace SyleZo.Core.Data.Interceptors;

/// <summary>
/// 保存上下文
/// <para>PreSaveChanges / PostSaveChanges 阶段描述本次保存的实体与操作</para>
/// </summary>
public class SaveChangesContext
{
    /// <summary>
    /// 逻辑实体类型
    /// </summary>
    public required Type EntityType { get; init; }

    /// <summary>
    /// 本次保存的实体
    /// </summary>
    public required IReadOnlyList<object> Entities { get; init; }

    /// <summary>
    /// 操作类型（插入、更新或删除）
    /// </summary>
    public required AuditOperation Operation { get; init; }
}
