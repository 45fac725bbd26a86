namespace SyleZo.Core.Dtos.Inputs;

/// <summary>
/// 基础筛选输入
/// </summary>
public class BaseFilter
{
    /// <summary>
    /// 关键词（在 Search 字段中模糊匹配）
    /// </summary>
    public string? Keyword { get; set; }

    /// <summary>
    /// 搜索字段（有关键词时为模糊匹配字段，否则按字段值相等筛选）
    /// </summary>
    public List<SearchItem>? Search { get; set; }

    /// <summary>
    /// 筛选规则组
    /// </summary>
    public FilterGroup? Filter { get; set; }

    /// <summary>
    /// 搜索字段
    /// </summary>
    public class SearchItem
    {
        public string Field { get; set; } = string.Empty;

        public string? Value { get; set; }
    }

    /// <summary>
    /// 筛选规则组
    /// </summary>
    public class FilterGroup
    {
        /// <summary>
        /// 组合方式：AND（默认）或 OR
        /// </summary>
        public string? Logic { get; set; }

        public List<FilterRule> Filters { get; set; } = [];
    }

    /// <summary>
    /// 筛选规则
    /// </summary>
    public class FilterRule
    {
        public string Field { get; set; } = string.Empty;

        /// <summary>
        /// 操作符：EQ、NEQ、GT、GTE、LT、LTE、CONTAINS
        /// </summary>
        public string Operator { get; set; } = "EQ";

        public string? Value { get; set; }
    }
}

/// <summary>
/// 分页筛选输入
/// </summary>
public class BasePageFilter : BaseFilter
{
    /// <summary>
    /// 页码（从1开始）
    /// </summary>
    public int Page { get; set; } = 1;

    public int PageSize { get; set; } = 20;

    public DateTime? StartTime { get; set; }

    public DateTime? EndTime { get; set; }

    /// <summary>
    /// 排序字段
    /// </summary>
    public string? OrderBy { get; set; }

    public bool IsDescending { get; set; }
}
