namespace SyleZo.Core.Data.Interceptors;

/// <summary>
/// 拦截器变更类型
/// </summary>
public enum InterceptorChangeType
{
    /// <summary>
    /// 新增拦截器
    /// </summary>
    Added,

    /// <summary>
    /// 移除拦截器
    /// </summary>
    Removed,

    /// <summary>
    /// 清空所有拦截器
    /// </summary>
    Cleared
}
