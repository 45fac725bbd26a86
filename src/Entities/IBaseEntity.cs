/*
 * Guid-keyed entity contract with creator and updater stamps; only CreatedAt cannot be null.
 */
using SqlSugar;

namespace SyleZo.Core.Data.Entities;

/// <summary>
/// 基础实体接口（Guid主键）
/// </summary>
public interface IBaseEntity : IEntity<Guid>
{
    DateTime CreatedAt { get; set; }
    Guid? CreatedBy { get; set; }
    DateTime? UpdatedAt { get; set; }
    Guid? UpdatedBy { get; set; }
}
