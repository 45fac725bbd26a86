namespace SyleZo.Core.Data.Entities;

/// <summary>
/// 实体接口
/// </summary>
public interface IEntity
{
    /// <summary>
    /// 主键值
    /// </summary>
    object Id { get; }
}
