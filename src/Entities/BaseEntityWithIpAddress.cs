/*
 * Entity bases for recording where changes came from. One adds creator and updater IP strings of
 * up to 50 characters to the Guid-keyed base. Two full audit variants combine soft delete, tenant
 * id, IP and user-name columns (up to 100 characters) on the Guid and long key families. These
 * full variants derive from BaseEntity and BaseEntityLong directly, so they redeclare the
 * soft-delete and tenant members rather than inheriting them from FullEntity or FullEntityLong.
 * Their ISoftDelete.DeletedBy bridges convert written values to the family's key type and store
 * null for anything that does not match.
 */
using System;
using SqlSugar;

namespace SyleZo.Core.Data.Entities
{
    /// <summary>
    /// 包含IP地址的实体基类
    /// 适用于需要记录操作来源的场景（如审计、安全审计等）
    /// </summary>
    public abstract class BaseEntityWithIpAddress : BaseEntity, IHasIpAddress
    {
        /// <summary>
        /// 创建IP
        /// </summary>
        [SugarColumn(ColumnDescription = "创建IP", Length = 50, IsNullable = true)]
        public string? CreatedIp { get; set; }

        /// <summary>
        /// 更新IP
        /// </summary>
        [SugarColumn(ColumnDescription = "更新IP", Length = 50, IsNullable = true)]
        public string? UpdatedIp { get; set; }
    }

    /// <summary>
    /// 完整审计实体基类（带IP地址和用户名）
    /// 继承软删除、租户隔离功能
    /// </summary>
    public abstract class FullAuditEntity : BaseEntity, ISoftDelete, ITenant, IHasIpAddress, IHasUserName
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
        /// The explicit implementation lets ISoftDelete callers write a Guid or Guid text while the
        /// public DeletedBy stays Guid?.
        /// </summary>
        object? ISoftDelete.DeletedBy
        {
            get => DeletedBy;
            // Example: a string holding a valid Guid is parsed and stored, while the text "abc" or
            // a boxed long stores null.
            set => DeletedBy = value is Guid ? (Guid)value : (value is string s && Guid.TryParse(s, out var g) ? g : null);
        }

        /// <summary>
        /// 租户ID
        /// </summary>
        [SugarColumn(ColumnDescription = "租户ID", IndexGroupNameList = new[] { "idx_tenant" })]
        public Guid TenantId { get; set; }

        /// <summary>
        /// 创建IP
        /// </summary>
        [SugarColumn(ColumnDescription = "创建IP", Length = 50, IsNullable = true)]
        public string? CreatedIp { get; set; }

        /// <summary>
        /// 更新IP
        /// </summary>
        [SugarColumn(ColumnDescription = "更新IP", Length = 50, IsNullable = true)]
        public string? UpdatedIp { get; set; }

        /// <summary>
        /// 创建人用户名
        /// </summary>
        [SugarColumn(ColumnDescription = "创建人用户名", Length = 100, IsNullable = true)]
        public string? CreatedByName { get; set; }

        /// <summary>
        /// 更新人用户名
        /// </summary>
        [SugarColumn(ColumnDescription = "更新人用户名", Length = 100, IsNullable = true)]
        public string? UpdatedByName { get; set; }
    }

    /// <summary>
    /// 完整审计实体基类（Long ID类型，带IP地址和用户名）
    /// </summary>
    public abstract class FullAuditEntityLong : BaseEntityLong, ISoftDelete, ITenantLong, IHasIpAddress, IHasUserName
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

        /// <summary>
        /// Long-keyed counterpart: the stored type is long? to match BaseEntityLong's creator and
        /// updater ids, while TenantId below remains a Guid.
        /// </summary>
        object? ISoftDelete.DeletedBy
        {
            get => DeletedBy;
            // Example: a boxed 42L or the string "42" stores 42, but a boxed int 42 or a Guid
            // stores null, since only an exact long or parseable text is accepted.
            set => DeletedBy = value is long ? (long)value : (value is string s && long.TryParse(s, out var g) ? g : null);
        }

        /// <summary>
        /// 租户ID
        /// </summary>
        [SugarColumn(ColumnDescription = "租户ID", IndexGroupNameList = new[] { "idx_tenant" })]
        public Guid TenantId { get; set; }

        /// <summary>
        /// 创建IP
        /// </summary>
        [SugarColumn(ColumnDescription = "创建IP", Length = 50, IsNullable = true)]
        public string? CreatedIp { get; set; }

        /// <summary>
        /// 更新IP
        /// </summary>
        [SugarColumn(ColumnDescription = "更新IP", Length = 50, IsNullable = true)]
        public string? UpdatedIp { get; set; }

        /// <summary>
        /// 创建人用户名
        /// </summary>
        [SugarColumn(ColumnDescription = "创建人用户名", Length = 100, IsNullable = true)]
        public string? CreatedByName { get; set; }

        /// <summary>
        /// 更新人用户名
        /// </summary>
        [SugarColumn(ColumnDescription = "更新人用户名", Length = 100, IsNullable = true)]
        public string? UpdatedByName { get; set; }
    }
}
