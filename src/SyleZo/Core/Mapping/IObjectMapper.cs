namespace SyleZo.Core.Mapping;

/// <summary>
/// 对象映射器（由使用方提供实现）
/// </summary>
public interface IObjectMapper
{
    /// <summary>
    /// 映射为目标类型
    /// </summary>
    TDestination Map<TDestination>(object source);

    /// <summary>
    /// 映射集合
    /// </summary>
    IEnumerable<TDestination> MapEnumerable<TSource, TDestination>(IEnumerable<TSource> source);
}
