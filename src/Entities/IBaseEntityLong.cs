/*
 * Same creator and updater stamps as IBaseEntity, but with long keys and long user ids.
 */
namespace SyleZo.Core.Data.Entities;

/// <summary>
/// 基础实体接口（Long主键）
/// </summary>
public interface IBaseEntityLong : IEntity<long>
{
    DateTime CreatedAt { get; set; }
    long? CreatedBy { get; set; }
    DateTime? UpdatedAt { get; set; }
    long? UpdatedBy { get; set; }
}
