namespace SyleZo.Core.Data.Entities;

/// <summary>
/// 泛型实体接口
/// </summary>
/// <typeparam name="TKey">主键类型</typeparam>
public interface IEntity<TKey> : IEntity where TKey : struct
{
    /// <summary>
    /// 主键
    /// </summary>
    new TKey Id { get; set; }
}
