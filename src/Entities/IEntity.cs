using System;
using System.Collections.Generic;

namespace SyleZo.Core.Data.Entities
{
    /// <summary>
    /// 实体接口 - 所有实体的基础接口
    /// </summary>
    public interface IEntity
    {
        /// <summary>
        /// 主键
        /// </summary>
        object Id { get; }
    }

    /// <summary>
    /// 泛型实体接口
    /// </summary>
    /// <typeparam name="TKey">主键类型</typeparam>
    public interface IEntity<TKey> : IEntity where TKey : struct
    {
        /// <summary>
        /// Redeclared with a setter and the typed key; the non-generic object Id is still reachable
        /// through IEntity.
        /// </summary>
        new TKey Id { get; set; }
    }

    /// <summary>
    /// 软删除接口
    /// </summary>
    public interface ISoftDelete
    {
        /// <summary>
        /// 是否已删除
        /// </summary>
        bool IsDeleted { get; set; }

        /// <summary>
        /// 删除时间
        /// </summary>
        DateTime? DeletedAt { get; set; }

        /// <summary>
        /// 删除人ID
        /// DeletedBy is typed as object so it can hold either Guid or long user ids; callers must cast
        /// it to the matching key type.
        /// </summary>
        object? DeletedBy { get; set; }
    }

    /// <summary>
    /// 多租户接口（Guid类型）
    /// </summary>
    public interface ITenant
    {
        /// <summary>
        /// 租户ID
        /// </summary>
        Guid TenantId { get; set; }
    }

    /// <summary>
    /// 多租户接口（Long类型主键的实体）
    /// Despite the Long suffix, TenantId here is a Guid, exactly as in ITenant.
    /// </summary>
    public interface ITenantLong
    {
        /// <summary>
        /// 租户ID
        /// </summary>
        Guid TenantId { get; set; }
    }

    /// <summary>
    /// 乐观锁接口（版本号并发控制）
    /// </summary>
    public interface IVersion
    {
        /// <summary>
        /// 版本号（用于乐观锁并发控制）
        /// </summary>
        int Version { get; set; }
    }

    /// <summary>
    /// 树形实体接口
    /// </summary>
    /// <typeparam name="TKey">主键类型</typeparam>
    public interface ITreeEntity<TKey> : IEntity<TKey> where TKey : struct
    {
        /// <summary>
        /// 父级ID
        /// ParentId is a nullable TKey, so null marks a root node.
        /// </summary>
        TKey? ParentId { get; set; }

        /// <summary>
        /// 层级路径
        /// </summary>
        string? Path { get; set; }

        /// <summary>
        /// 层级深度
        /// </summary>
        int Level { get; set; }

        /// <summary>
        /// 排序值
        /// </summary>
        int Sort { get; set; }
    }
    
    /// <summary>
    /// 包含子级的实体接口
    /// </summary>
    /// <typeparam name="TEntity">实体类型</typeparam>
    public interface IHasChildren<TEntity> where TEntity : class
    {
        /// <summary>
        /// 子级集合
        /// </summary>
        List<TEntity>? Children { get; set; }
    }
    
    /// <summary>
    /// 包含IP地址的实体接口
    /// </summary>
    public interface IHasIpAddress
    {
        /// <summary>
        /// 创建IP
        /// </summary>
        string? CreatedIp { get; set; }

        /// <summary>
        /// 更新IP
        /// </summary>
        string? UpdatedIp { get; set; }
    }

    /// <summary>
    /// 包含用户名的实体接口（便于日志记录）
    /// </summary>
    public interface IHasUserName
    {
        /// <summary>
        /// 创建人用户名
        /// </summary>
        string? CreatedByName { get; set; }

        /// <summary>
        /// 更新人用户名
        /// </summary>
        string? UpdatedByName { get; set; }
    }
}
