/*
 * Abstract entity bases mapped by SqlSugar, in two families. One is keyed by a Guid created per
 * instance, the other by a long taken from SyleZo.Core.IdGenerator.SnowflakeId at construction.
 * Both families carry audit fields and a descending index on CreatedAt: a creation time set in UTC
 * at construction, plus optional creator and updater ids of the key's type. Subclasses add
 * soft-delete, tenant and version columns on top. The soft-delete classes expose a typed DeletedBy
 * publicly and an object-typed one through ISoftDelete that converts values on write. Tenant ids
 * are Guids in both families.
 */
using System;
using SqlSugar;

namespace SyleZo.Core.Data.Entities
{
    /// <summary>
    /// 实体基类（带审计和索引）
    /// </summary>
    [SugarIndex("idx_{table}_created_at", nameof(CreatedAt), OrderByType.Desc)]
    public abstract class BaseEntity : IEntity<Guid>
    {
        /// <summary>
        /// 主键(GUID)
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, ColumnDescription = "主键")]
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// The non-generic IEntity sees the Guid boxed as object, so code can handle entities
        /// without knowing the key type.
        /// </summary>
        object IEntity.Id => Id;

        /// <summary>
        /// 创建时间
        /// </summary>
        [SugarColumn(ColumnDescription = "创建时间")]
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// 创建人ID
        /// </summary>
        [SugarColumn(ColumnDescription = "创建人ID", IsNullable = true)]
        public Guid? CreatedBy { get; set; }

        /// <summary>
        /// 更新时间
        /// </summary>
        [SugarColumn(ColumnDescription = "更新时间", IsNullable = true)]
        public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// 更新人ID
        /// </summary>
        [SugarColumn(ColumnDescription = "更新人ID", IsNullable = true)]
        public Guid? UpdatedBy { get; set; }
    }

    /// <summary>
    /// 带软删除功能的实体基类
    /// </summary>
    public abstract class BaseEntityWithSoftDelete : BaseEntity, ISoftDelete
    {
        /// <summary>
        /// 是否已删除
        /// </summary>
        [SugarColumn(ColumnDescription = "是否已删除")]
        public bool IsDeleted { get; set; }

        /// <summary>
        /// 删除时间
        /// </summary>
        [SugarColumn(ColumnDescription = "删除时间", IsNullable = true)]
        public DateTime? DeletedAt { get; set; }

        /// <summary>
        /// 删除人ID
        /// </summary>
        [SugarColumn(ColumnDescription = "删除人ID", IsNullable = true)]
        public Guid? DeletedBy { get; set; }

        /// <summary>
        /// Bridges the object-typed interface member to the Guid? column, so code holding only
        /// ISoftDelete can record who deleted the row.
        /// </summary>
        object? ISoftDelete.DeletedBy
        {
            // Returns the Guid? boxed: an unset value reads as null, and a set one as a boxed Guid
            // that callers cast back.
            get => DeletedBy;
            // Accepts a boxed Guid or a string that parses as a Guid. Null, unparseable text or
            // any other type, such as a long, stores null rather than throwing.
            set => DeletedBy = value is Guid ? (Guid)value : (value is string s && Guid.TryParse(s, out var g) ? g : null);
        }
    }

    /// <summary>
    /// 带多租户的实体基类
    /// </summary>
    public abstract class BaseEntityWithTenant : BaseEntity, ITenant
    {
        /// <summary>
        /// 租户ID
        /// </summary>
        [SugarColumn(ColumnDescription = "租户ID", IndexGroupNameList = new[] { "idx_tenant" })]
        public Guid TenantId { get; set; }
    }

    /// <summary>
    /// 完整功能的实体基类（软删除 + 多租户）
    /// </summary>
    public abstract class FullEntity : BaseEntity, ISoftDelete, ITenant
    {
        /// <summary>
        /// 是否已删除
        /// </summary>
        [SugarColumn(ColumnDescription = "是否已删除")]
        public bool IsDeleted { get; set; }

        /// <summary>
        /// 删除时间
        /// </summary>
        [SugarColumn(ColumnDescription = "删除时间", IsNullable = true)]
        public DateTime? DeletedAt { get; set; }

        /// <summary>
        /// 删除人ID
        /// </summary>
        [SugarColumn(ColumnDescription = "删除人ID", IsNullable = true)]
        public Guid? DeletedBy { get; set; }

        /// <summary>
        /// Same conversion as in BaseEntityWithSoftDelete. FullEntity repeats the soft-delete
        /// members because it derives from BaseEntity directly so it can also carry TenantId.
        /// </summary>
        object? ISoftDelete.DeletedBy
        {
            get => DeletedBy;
            set => DeletedBy = value is Guid ? (Guid)value : (value is string s && Guid.TryParse(s, out var g) ? g : null);
        }

        /// <summary>
        /// 租户ID
        /// </summary>
        [SugarColumn(ColumnDescription = "租户ID", IndexGroupNameList = new[] { "idx_tenant" })]
        public Guid TenantId { get; set; }
    }
    
    /// <summary>
    /// 带乐观锁的实体基类（版本号并发控制）
    /// </summary>
    public abstract class BaseEntityWithVersion : BaseEntity, IVersion
    {
        /// <summary>
        /// 版本号（乐观锁）
        /// </summary>
        [SugarColumn(ColumnDescription = "版本号", IsEnableUpdateVersionValidation = true)]
        public int Version { get; set; } = 1;
    }
    
    /// <summary>
    /// 基础实体类（Long类型主键 - 雪花ID）
    /// 
    /// 与 Guid 版本的区别：
    /// - 使用雪花ID而非GUID作为主键类型
    /// - 更适合分布式系统和高并发场景
    /// - 主键自动生成，无需手动设置
    /// </summary>
    [SugarIndex("idx_{table}_created_at", nameof(CreatedAt), OrderByType.Desc)]
    public abstract class BaseEntityLong : IEntity<long>
    {
        /// <summary>
        /// 主键(雪花ID)
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, ColumnDescription = "主键")]
        public long Id { get; set; }

        /// <summary>
        /// Boxes the long key for consumers of the non-generic IEntity.
        /// </summary>
        object IEntity.Id => Id;

        /// <summary>
        /// 创建时间
        /// </summary>
        [SugarColumn(ColumnDescription = "创建时间")]
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// 创建人ID
        /// </summary>
        [SugarColumn(ColumnDescription = "创建人ID", IsNullable = true)]
        public long? CreatedBy { get; set; }

        /// <summary>
        /// 更新时间
        /// </summary>
        [SugarColumn(ColumnDescription = "更新时间", IsNullable = true)]
        public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// 更新人ID
        /// </summary>
        [SugarColumn(ColumnDescription = "更新人ID", IsNullable = true)]
        public long? UpdatedBy { get; set; }

        /// <summary>
        /// Assigns Id in the constructor rather than in an initializer. This runs before any
        /// derived constructor body, so subclasses can already read Id inside their own
        /// constructors. Each construction calls the generator once.
        /// </summary>
        protected BaseEntityLong()
        {
            // 使用静态生成方式创建雪花ID
            Id = SyleZo.Core.IdGenerator.SnowflakeId.NextId();
        }
    }

    /// <summary>
    /// 带软删除功能的实体类（Long类型主键）
    /// </summary>
    public abstract class BaseEntityLongWithSoftDelete : BaseEntityLong, ISoftDelete
    {
        /// <summary>
        /// 是否已删除
        /// </summary>
        [SugarColumn(ColumnDescription = "是否已删除")]
        public bool IsDeleted { get; set; }

        /// <summary>
        /// 删除时间
        /// </summary>
        [SugarColumn(ColumnDescription = "删除时间", IsNullable = true)]
        public DateTime? DeletedAt { get; set; }

        /// <summary>
        /// 删除人ID
        /// </summary>
        [SugarColumn(ColumnDescription = "删除人ID", IsNullable = true)]
        public long? DeletedBy { get; set; }

        object? ISoftDelete.DeletedBy
        {
            get => DeletedBy;
            // Accepts a boxed long or a string that parses as a long. The type test is exact, so a
            // boxed int or a Guid does not match and, like null or unparseable text, stores null.
            set => DeletedBy = value is long ? (long)value : (value is string s && long.TryParse(s, out var g) ? g : null);
        }
    }

    /// <summary>
    /// 带多租户的实体类（Long类型主键）
    /// </summary>
    public abstract class BaseEntityLongWithTenant : BaseEntityLong, ITenantLong
    {
        /// <summary>
        /// 租户ID
        /// </summary>
        [SugarColumn(ColumnDescription = "租户ID", IndexGroupNameList = new[] { "idx_tenant" })]
        public Guid TenantId { get; set; }
    }

    /// <summary>
    /// 完整功能的实体类（Long类型主键 - 软删除 + 多租户）
    /// </summary>
    public abstract class FullEntityLong : BaseEntityLong, ISoftDelete, ITenantLong
    {
        /// <summary>
        /// 是否已删除
        /// </summary>
        [SugarColumn(ColumnDescription = "是否已删除")]
        public bool IsDeleted { get; set; }

        /// <summary>
        /// 删除时间
        /// </summary>
        [SugarColumn(ColumnDescription = "删除时间", IsNullable = true)]
        public DateTime? DeletedAt { get; set; }

        /// <summary>
        /// 删除人ID
        /// </summary>
        [SugarColumn(ColumnDescription = "删除人ID", IsNullable = true)]
        public long? DeletedBy { get; set; }

        object? ISoftDelete.DeletedBy
        {
            get => DeletedBy;
            // Same long conversion as in BaseEntityLongWithSoftDelete, repeated because
            // FullEntityLong derives from BaseEntityLong directly to add TenantId alongside soft
            // delete.
            set => DeletedBy = value is long ? (long)value : (value is string s && long.TryParse(s, out var g) ? g : null);
        }

        /// <summary>
        /// 租户ID
        /// </summary>
        [SugarColumn(ColumnDescription = "租户ID", IndexGroupNameList = new[] { "idx_tenant" })]
        public Guid TenantId { get; set; }
    }
}
