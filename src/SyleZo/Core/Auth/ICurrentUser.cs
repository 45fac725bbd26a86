namespace SyleZo.Core.Auth;

/// <summary>
/// 当前用户
/// </summary>
public interface ICurrentUser
{
    /// <summary>
    /// 用户ID（未登录时为 null）
    /// </summary>
    Guid? UserId { get; }

    /// <summary>
    /// 用户名
    /// </summary>
    string? UserName { get; }

    /// <summary>
    /// 租户ID
    /// </summary>
    Guid? TenantId { get; }
}
