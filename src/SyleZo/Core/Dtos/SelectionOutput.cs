/*
 * Builds value and label pairs by running both selectors once per entity, in source order, into a
 * new list; an empty source gives an empty list.
 */
namespace SyleZo.Core.Dtos;

/// <summary>
/// 下拉选择项输出
/// </summary>
/// <typeparam name="TValue">值类型</typeparam>
public class SelectionOutput<TValue>
{
    public TValue Value { get; set; } = default!;

    public string Label { get; set; } = string.Empty;

    /// <summary>
    /// 由实体列表创建选择项
    /// </summary>
    public static List<SelectionOutput<TValue>> FromEntities<TEntity>(
        IEnumerable<TEntity> entities,
        Func<TEntity, TValue> valueSelector,
        Func<TEntity, string> labelSelector)
        => entities.Select(e => new SelectionOutput<TValue> { Value = valueSelector(e), Label = labelSelector(e) }).ToList();
}
