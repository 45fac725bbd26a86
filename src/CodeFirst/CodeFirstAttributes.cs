using SqlSugar;

namespace SyleZo.Core.Data.CodeFirst;

/// <summary>
/// 忽略 CodeFirst 初始化的特性（用于临时跳过某个实体类型）
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public class IgnoreCodeFirstAttribute : Attribute
{
    /// <summary>
    /// 忽略原因（记录日志用）
    /// </summary>
    public string? Reason { get; set; }

    public IgnoreCodeFirstAttribute()
    {
    }

    public IgnoreCodeFirstAttribute(
        string reason
    )
    {
        Reason = reason;
    }
}

/// <summary>
/// CodeFirst 环境限制特性
/// 只在指定环境下执行初始化
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public class CodeFirstEnvironmentAttribute : Attribute
{
    /// <summary>
    /// 允许初始化的环境列表（Development, Staging, Production）
    /// </summary>
    public string[] AllowedEnvironments { get; }

    public CodeFirstEnvironmentAttribute(
        params string[] environments
    )
    {
        // The array is stored as given. FilterEntityTypes matches the host environment name
        // against it ignoring case, so an empty list excludes the entity in every environment.
        AllowedEnvironments = environments;
    }
}

/// <summary>
/// CodeFirst 排序权重特性
/// 影响实体类型参与表结构初始化的顺序
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public class CodeFirstOrderAttribute : Attribute
{
    /// <summary>
    /// 排序权重，数值越小越早初始化（默认 100）
    /// </summary>
    public int Order { get; }

    public CodeFirstOrderAttribute(int order = 100)
    {
        // Untagged types also sort as 100 in OrderByPriority, so tagging with the default changes
        // nothing.
        Order = order;
    }
}
