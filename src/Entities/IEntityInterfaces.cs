namespace SyleZo.Core.Data.Entities;

// ---------- 版本并发控制 ----------
public interface IVersion
{
    int Version { get; set; }
}

// ---------- 租户接口 ----------
public interface ITenant
{
    Guid TenantId { get; set; }
}

/// <summary>
/// Despite the Long suffix, TenantId here is a Guid, exactly as in ITenant.
/// </summary>
public interface ITenantLong
{
    Guid TenantId { get; set; }
}

// ---------- 审计接口 ----------
public interface IHasIpAddress
{
    string? CreatedIp { get; set; }
    string? UpdatedIp { get; set; }
}

public interface IHasUserName
{
    string? CreatedByName { get; set; }
    string? UpdatedByName { get; set; }
}

// ---------- 树接口 ----------
public interface ITreeEntity<TKey> where TKey : struct
{
    /// <summary>
    /// ParentId is a nullable TKey, so null marks a root node.
    /// </summary>
    TKey? ParentId { get; set; }
    string? Path { get; set; }
    int Level { get; set; }
    int Sort { get; set; }
}

public interface IHasChildren<TEntity>
{
    List<TEntity>? Children { get; set; }
}

// ---------- 软删除接口 ----------
public interface ISoftDelete
{
    bool IsDeleted { get; set; }
    DateTime? DeletedAt { get; set; }
    /// <summary>
    /// DeletedBy is typed as object so it can hold either Guid or long user ids; callers must cast
    /// it to the matching key type.
    /// </summary>
    object? DeletedBy { get; set; }
}
