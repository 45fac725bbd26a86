namespace SyleZo.Core.MultiTenancy;

/// <summary>
/// 当前租户访问器（按异步流隔离；未设置租户时为宿主）
/// </summary>
public static class TenantAccessor
{
    private static readonly AsyncLocal<Guid?> Current = new();

    /// <summary>
    /// 当前租户ID（宿主为 null）
    /// </summary>
    public static Guid? TenantGuid
    {
        get => Current.Value;
        set => Current.Value = value;
    }

    /// <summary>
    /// 是否为宿主（未设置租户）
    /// </summary>
    public static bool IsHost => Current.Value == null;
}
