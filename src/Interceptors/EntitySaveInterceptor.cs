/*
 * Fills audit fields on entities before they are inserted, updated or deleted, and sends update
 * and delete records to an optional audit logger. Each single-entity hook first checks the enabled
 * option and the exclusion list. It then reads the time, current user, tenant and client IP, and
 * writes them onto whichever base classes or marker interfaces the entity implements. The batch
 * hooks read those values once into an AuditContext and apply them to each entity through shared
 * private helpers. Deletes only mark ISoftDelete entities, and only when soft delete is enabled;
 * the after-operation hooks just log or do nothing.
 */
using System.Reflection;
using SyleZo.Core.Auth;
using SyleZo.Core.Data.Audit;
using SyleZo.Core.Data.Entities;
using SyleZo.Core.Http;
using SyleZo.Core.IdGenerator;
using SyleZo.Core.Logging;
using Microsoft.Extensions.Options;

namespace SyleZo.Core.Data.Interceptors;

/// <summary>
/// 实体保存拦截器实现
/// 自动填充审计字段（Id、CreatedAt、UpdatedAt、CreatedBy、UpdatedBy、IsDeleted、DeletedAt、DeletedBy）
/// </summary>
public class EntitySaveInterceptor(
    IOptions<SaveInterceptorOptions> options,
    ICurrentUser? currentUser = null,
    IClientIpProvider? clientIpProvider = null,
    IAuditLogger? auditLogger = null) : ISaveInterceptor
{
    /// <summary>
    /// The current user, IP provider and audit logger are all optional; when one is null, values
    /// read from it are null, so user fields are set to null and name, IP or tenant fields are left
    /// unchanged.
    /// </summary>
    private readonly ICurrentUser? _currentUser = currentUser;
    private readonly IClientIpProvider? _clientIpProvider = clientIpProvider;
    /// <summary>
    /// Options are read once at construction, so every hook of this instance sees the same
    /// settings.
    /// </summary>
    private readonly SaveInterceptorOptions _options = options.Value;
    private readonly IAuditLogger? _auditLogger = auditLogger;

    /// <summary>
    /// 执行顺序（较小的值先执行）
    /// </summary>
    public int Order => 10;

    /// <summary>
    /// 插入前：自动填充创建审计字段
    /// </summary>
    public Task OnInsertingAsync<TEntity>(TEntity entity, CancellationToken cancellationToken = default)
        where TEntity : class
    {
        // Checked before anything is read or written, so a disabled interceptor or an entity whose
        // runtime type is excluded is left untouched.
        if (!_options.Enabled || IsExcluded(entity))
        {
            return Task.CompletedTask;
        }

        // Time, user, tenant and IP are read once here, so every field set below shares the same
        // values.
        var now = GetCurrentTime();
        var userId = _currentUser?.UserId;
        var userName = _currentUser?.UserName;
        var tenantId = _currentUser?.TenantId;
        var ipAddress = GetClientIpAddress();

        // GUID主键自动生成
        if (_options.AutoGenerateId)
        {
            // Only an unset key is replaced, so an Id the caller already assigned survives the
            // insert.
            if (entity is IEntity<Guid> guidEntity && guidEntity.Id == Guid.Empty)
            {
                guidEntity.Id = Guid.NewGuid();
                Log.Debug<EntitySaveInterceptor>("实体 {EntityType} 自动分配GUID: {Id}", typeof(TEntity).Name, guidEntity.Id);
            }
        }

        // 雪花ID主键自动生成
        if (_options.AutoGenerateId)
        {
            // Zero counts as unset for long keys; a snowflake id is drawn only in that case.
            if (entity is IEntity<long> longEntity && longEntity.Id == 0L)
            {
                longEntity.Id = SnowflakeId.NextId();
                Log.Debug<EntitySaveInterceptor>("实体 {EntityType} 自动分配雪花ID: {Id}", typeof(TEntity).Name, longEntity.Id);
            }
        }

        // 使用 BaseEntity (Guid主键) 类型判断
        if (entity is BaseEntity baseEntity)
        {
            // 设置创建时间
            baseEntity.CreatedAt = now;

            // 设置创建人
            baseEntity.CreatedBy = userId;

            // CreatedAt and CreatedBy are overwritten whatever they held before; with no current
            // user, CreatedBy becomes null.
            Log.Debug<EntitySaveInterceptor>("实体 {EntityType} 设置创建信息: CreatedAt={CreatedAt}, CreatedBy={CreatedBy}",
                typeof(TEntity).Name, now, userId);
        }

        // 使用 BaseEntityLong (雪花ID主键) 类型判断
        if (entity is BaseEntityLong baseEntityLong)
        {
            // 设置创建时间
            baseEntityLong.CreatedAt = now;

            // 设置创建人（将 Guid 转换为 long 用于 Long 主键的实体）
            baseEntityLong.CreatedBy = ConvertGuidToLong(userId);

            // The long-keyed base stores the user as a number derived from the Guid by
            // ConvertGuidToLong, so this log shows that number and not the Guid.
            Log.Debug<EntitySaveInterceptor>("实体 {EntityType} 设置创建信息: CreatedAt={CreatedAt}, CreatedBy={CreatedBy}",
                typeof(TEntity).Name, now, baseEntityLong.CreatedBy);
        }

        // 审计增强：记录创建人姓名
        if (_options.RecordUserName)
        {
            // A null or empty user name leaves any existing CreatedByName in place.
            if (entity is IHasUserName hasUserName && !string.IsNullOrEmpty(userName))
            {
                hasUserName.CreatedByName = userName;
            }
        }

        // 租户隔离：自动设置租户ID（Guid 版本）
        if (_options.EnableTenantIsolation)
        {
            // A tenant already set on the entity is kept; the current user's tenant fills only an
            // empty one, and nothing changes when the user has no tenant.
            if (entity is ITenant tenantEntity && tenantEntity.TenantId == Guid.Empty && tenantId.HasValue)
            {
                tenantEntity.TenantId = tenantId.Value;
                Log.Debug<EntitySaveInterceptor>("实体 {EntityType} 设置租户ID: {TenantId}",
                    typeof(TEntity).Name, tenantId.Value);
            }
        }

        // 租户隔离：自动设置租户ID（Long 版本）
        if (_options.EnableTenantIsolation)
        {
            // ITenantLong entities are checked against Guid.Empty and filled from the same Guid
            // tenant, just as ITenant entities are.
            if (entity is ITenantLong tenantLongEntity && tenantLongEntity.TenantId == Guid.Empty && tenantId.HasValue)
            {
                tenantLongEntity.TenantId = tenantId.Value;
                Log.Debug<EntitySaveInterceptor>("实体 {EntityType} 设置租户ID: {TenantId}",
                    typeof(TEntity).Name, tenantLongEntity.TenantId);
            }
        }

        // 审计增强：记录创建IP
        if (_options.RecordIpAddress)
        {
            // A null or empty IP, including the case where no provider is registered, leaves
            // CreatedIp unchanged.
            if (entity is IHasIpAddress hasIpAddress && !string.IsNullOrEmpty(ipAddress))
            {
                hasIpAddress.CreatedIp = ipAddress;
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// 插入后：处理后续操作
    /// </summary>
    public Task OnInsertedAsync<TEntity>(TEntity entity, CancellationToken cancellationToken = default)
        where TEntity : class
    {
        // Only logs the Id as it stands after the insert; no fields are changed here.
        if (!_options.Enabled || IsExcluded(entity))
        {
            return Task.CompletedTask;
        }

        // 记录日志
        if (entity is IEntity<Guid> guidEntity)
        {
            Log.Debug<EntitySaveInterceptor>("实体 {EntityType} 已插入, ID: {Id}", typeof(TEntity).Name, guidEntity.Id);
        }
        else if (entity is IEntity<long> longEntity)
        {
            Log.Debug<EntitySaveInterceptor>("实体 {EntityType} 已插入, ID: {Id}", typeof(TEntity).Name, longEntity.Id);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// 更新前：自动填充更新审计字段
    /// </summary>
    public async Task OnUpdatingAsync<TEntity>(TEntity entity, TEntity original, CancellationToken cancellationToken = default)
        where TEntity : class
    {
        // Same gate as on insert; excluded or disabled means no stamping and no audit entry.
        if (!_options.Enabled || IsExcluded(entity))
        {
            return;
        }

        // Tenant is not read here because updates never change the tenant field.
        var now = GetCurrentTime();
        var userId = _currentUser?.UserId;
        var userName = _currentUser?.UserName;
        var ipAddress = GetClientIpAddress();

        // 使用 BaseEntity (Guid主键) 类型判断
        if (entity is BaseEntity baseEntity)
        {
            // 设置更新时间
            baseEntity.UpdatedAt = now;

            // 设置更新人
            baseEntity.UpdatedBy = userId;

            // UpdatedAt and UpdatedBy are overwritten on every update; the Created fields are not
            // touched.
            Log.Debug<EntitySaveInterceptor>("实体 {EntityType} 设置更新信息: UpdatedAt={UpdatedAt}, UpdatedBy={UpdatedBy}",
                typeof(TEntity).Name, now, userId);
        }

        // 使用 BaseEntityLong (雪花ID主键) 类型判断
        if (entity is BaseEntityLong baseEntityLong)
        {
            // 设置更新时间
            baseEntityLong.UpdatedAt = now;

            // 设置更新人
            baseEntityLong.UpdatedBy = ConvertGuidToLong(userId);

            Log.Debug<EntitySaveInterceptor>("实体 {EntityType} 设置更新信息: UpdatedAt={UpdatedAt}, UpdatedBy={UpdatedBy}",
                typeof(TEntity).Name, now, baseEntityLong.UpdatedBy);
        }

        // 审计增强：记录更新人姓名
        if (_options.RecordUserName)
        {
            if (entity is IHasUserName hasUserName && !string.IsNullOrEmpty(userName))
            {
                hasUserName.UpdatedByName = userName;
            }
        }

        // 审计增强：记录更新IP
        if (_options.RecordIpAddress)
        {
            if (entity is IHasIpAddress hasIpAddress && !string.IsNullOrEmpty(ipAddress))
            {
                hasIpAddress.UpdatedIp = ipAddress;
            }
        }

        // 记录审计日志
        if (_auditLogger != null)
        {
            // Runs after the fields above are stamped, so when original is a separate snapshot,
            // the new UpdatedAt, UpdatedBy, name and IP values also appear in the diff.
            await LogAuditAsync(entity, original, AuditOperation.Update, cancellationToken);
        }
    }

    /// <summary>
    /// 记录审计日志
    /// </summary>
    private async Task LogAuditAsync<TEntity>(
        TEntity entity,
        TEntity? original,
        AuditOperation operation,
        CancellationToken cancellationToken)
        where TEntity : class
    {
        // Both callers also check this; here it stops an entry from being built when no logger is
        // registered.
        if (_auditLogger == null) return;

        try
        {
            var changes = new List<AuditFieldChange>();

            // 比较字段变化（仅更新操作）
            if (operation == AuditOperation.Update && original != null)
            {
                // Reflects over the public properties of the compile-time type TEntity, not the
                // runtime type, so properties that exist only on a derived class are not compared.
                var properties = typeof(TEntity).GetProperties();
                foreach (var prop in properties)
                {
                    // Write-only properties and indexers are skipped, since GetValue with no index
                    // arguments cannot read them.
                    if (!prop.CanRead || prop.GetIndexParameters().Length > 0) continue;

                    var originalValue = prop.GetValue(original);
                    var newValue = prop.GetValue(entity);

                    // Static object.Equals handles nulls and compares boxed value types by value:
                    // 5 against 5 is no change, while null against "a" is a change. Reference
                    // types without their own Equals compare by identity, so two distinct but
                    // equal-looking objects are recorded as changed.
                    if (!Equals(originalValue, newValue))
                    {
                        // Old and new values are stored as ToString text; null stays null.
                        changes.Add(new AuditFieldChange(
                            prop.Name,
                            originalValue?.ToString(),
                            newValue?.ToString()));
                    }
                }
            }

            // Delete entries carry an empty Changes list because no original is passed. Timestamp
            // is always UTC, whatever UseUtcTimestamp says.
            var logEntry = new AuditLogEntry(
                EntityType: typeof(TEntity).Name,
                EntityId: GetEntityId(entity)?.ToString(),
                Operation: operation,
                Changes: changes,
                UserId: _currentUser?.UserId?.ToString(),
                UserName: _currentUser?.UserName,
                TenantId: _currentUser?.TenantId?.ToString(),
                ClientIp: _clientIpProvider?.GetClientIp(),
                Timestamp: DateTime.UtcNow);

            // Awaited inside the try, so exceptions from the logger, from reflection above and
            // from cancellation all end up as a warning, and the calling operation continues.
            await _auditLogger.LogAsync(logEntry, cancellationToken);
        }
        catch (Exception ex)
        {
            // 审计日志记录失败不应影响业务操作
            Log.Warning("[Audit] 审计日志记录失败: {EntityType}, Error={Error}",
                typeof(TEntity).Name, ex.Message);
        }
    }

    /// <summary>
    /// 更新后：处理后续操作
    /// </summary>
    public Task OnUpdatedAsync<TEntity>(TEntity entity, TEntity original, CancellationToken cancellationToken = default)
        where TEntity : class
    {
        // No after-update work; the audit entry is already written in OnUpdatingAsync.
        return Task.CompletedTask;
    }

    /// <summary>
    /// 删除前：支持软删除和审计记录
    /// </summary>
    public async Task OnDeletingAsync<TEntity>(TEntity entity, CancellationToken cancellationToken = default)
        where TEntity : class
    {
        // Excluded or disabled entities get neither soft-delete fields nor an audit entry.
        if (!_options.Enabled || IsExcluded(entity))
        {
            return;
        }

        // 软删除处理
        if (_options.EnableSoftDelete)
        {
            // Only ISoftDelete entities are marked; others are left unchanged.
            if (entity is ISoftDelete softDeleteEntity)
            {
                var now = GetCurrentTime();
                var userId = _currentUser?.UserId;

                // 标记为已删除
                softDeleteEntity.IsDeleted = true;

                // 设置删除时间
                softDeleteEntity.DeletedAt = now;

                // 设置删除人
                softDeleteEntity.DeletedBy = userId;

                // GetEntityId yields null for entities with neither a Guid nor a long key, and the
                // log then shows null.
                var id = GetEntityId(entity);
                Log.Debug<EntitySaveInterceptor>("实体 {EntityType} 软删除, ID: {Id}, 删除人: {DeletedBy}",
                    typeof(TEntity).Name, id, userId);
            }
        }

        // 记录审计日志
        if (_auditLogger != null)
        {
            // Logged whether or not soft delete is enabled or the entity implements ISoftDelete;
            // original is null, so no field diff is built.
            await LogAuditAsync(entity, null, AuditOperation.Delete, cancellationToken);
        }
    }

    /// <summary>
    /// 删除后：处理后续操作
    /// </summary>
    public Task OnDeletedAsync<TEntity>(TEntity entity, CancellationToken cancellationToken = default)
        where TEntity : class
    {
        return Task.CompletedTask;
    }

    #region 批量操作

    /// <summary>
    /// 批量插入前：批量自动填充创建审计字段
    /// </summary>
    public async Task OnInsertingBatchAsync<TEntity>(IReadOnlyList<TEntity> entities, CancellationToken cancellationToken = default)
        where TEntity : class
    {
        // Checked before entities[0] is read, which would throw on an empty list.
        if (!_options.Enabled || entities.Count == 0)
        {
            return;
        }

        // 检查是否被排除（取第一个实体的类型）
        var firstEntity = entities[0];
        // Exclusion is judged only on the first element's runtime type. For a list [A, B] where
        // only B's type is excluded, both are stamped; where only A's type is excluded, neither
        // is.
        if (IsExcluded(firstEntity))
        {
            return;
        }

        // One context per batch, so every entity gets the same timestamp, user, tenant and IP.
        var context = CreateAuditContext();

        foreach (var entity in entities)
        {
            // Cancellation is checked before each entity; entities handled before the cancellation
            // keep the fields already written.
            cancellationToken.ThrowIfCancellationRequested();
            ApplyInsertAuditFields(entity, context);
        }

        Log.Debug<EntitySaveInterceptor>("批量插入前处理完成: {Count} 个 {EntityType} 实体",
            entities.Count, typeof(TEntity).Name);

        // Completes at once; it only gives the async method something to await.
        await Task.CompletedTask;
    }

    /// <summary>
    /// 批量插入后：处理后续操作
    /// </summary>
    public async Task OnInsertedBatchAsync<TEntity>(IReadOnlyList<TEntity> entities, CancellationToken cancellationToken = default)
        where TEntity : class
    {
        // No exclusion check is made here, so excluded types are still counted in this log.
        if (!_options.Enabled || entities.Count == 0)
        {
            return;
        }

        Log.Debug<EntitySaveInterceptor>("批量插入完成: {Count} 个 {EntityType} 实体",
            entities.Count, typeof(TEntity).Name);

        await Task.CompletedTask;
    }

    /// <summary>
    /// 批量更新前：批量自动填充更新审计字段
    /// </summary>
    public async Task OnUpdatingBatchAsync<TEntity>(IReadOnlyList<TEntity> entities, CancellationToken cancellationToken = default)
        where TEntity : class
    {
        // Same empty-list guard as the batch insert.
        if (!_options.Enabled || entities.Count == 0)
        {
            return;
        }

        // 检查是否被排除（取第一个实体的类型）
        var firstEntity = entities[0];
        // As on insert, only the first element's type decides exclusion for the whole list.
        if (IsExcluded(firstEntity))
        {
            return;
        }

        // One shared context, so every updated entity gets an identical UpdatedAt.
        var context = CreateAuditContext();

        foreach (var entity in entities)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Unlike OnUpdatingAsync, no audit logger call is made; this signature carries no
            // originals to diff against.
            ApplyUpdateAuditFields(entity, context);
        }

        Log.Debug<EntitySaveInterceptor>("批量更新前处理完成: {Count} 个 {EntityType} 实体",
            entities.Count, typeof(TEntity).Name);

        await Task.CompletedTask;
    }

    /// <summary>
    /// 批量更新后：处理后续操作
    /// </summary>
    public async Task OnUpdatedBatchAsync<TEntity>(IReadOnlyList<TEntity> entities, CancellationToken cancellationToken = default)
        where TEntity : class
    {
        // Logging only, with no exclusion check.
        if (!_options.Enabled || entities.Count == 0)
        {
            return;
        }

        Log.Debug<EntitySaveInterceptor>("批量更新完成: {Count} 个 {EntityType} 实体",
            entities.Count, typeof(TEntity).Name);

        await Task.CompletedTask;
    }

    /// <summary>
    /// 批量删除前：批量处理软删除
    /// </summary>
    public async Task OnDeletingBatchAsync<TEntity>(IReadOnlyList<TEntity> entities, CancellationToken cancellationToken = default)
        where TEntity : class
    {
        // Same empty-list guard as the other batch hooks.
        if (!_options.Enabled || entities.Count == 0)
        {
            return;
        }

        // 检查是否被排除（取第一个实体的类型）
        var firstEntity = entities[0];
        // Exclusion is judged on the first element only.
        if (IsExcluded(firstEntity))
        {
            return;
        }

        // With soft delete off, the method returns before the debug log and writes nothing to the
        // entities.
        if (!_options.EnableSoftDelete)
        {
            return;
        }

        // Only Now and UserId from the context are used for the delete fields.
        var context = CreateAuditContext();

        foreach (var entity in entities)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Entries without ISoftDelete are skipped, so a mixed list is marked only where the
            // interface exists.
            if (entity is ISoftDelete softDeleteEntity)
            {
                // 标记为已删除
                softDeleteEntity.IsDeleted = true;

                // 设置删除时间
                softDeleteEntity.DeletedAt = context.Now;

                // 设置删除人
                softDeleteEntity.DeletedBy = context.UserId;
            }
        }

        Log.Debug<EntitySaveInterceptor>("批量软删除处理完成: {Count} 个 {EntityType} 实体",
            entities.Count, typeof(TEntity).Name);

        await Task.CompletedTask;
    }

    /// <summary>
    /// 批量删除后：处理后续操作
    /// </summary>
    public async Task OnDeletedBatchAsync<TEntity>(IReadOnlyList<TEntity> entities, CancellationToken cancellationToken = default)
        where TEntity : class
    {
        // Logging only, with no exclusion check.
        if (!_options.Enabled || entities.Count == 0)
        {
            return;
        }

        Log.Debug<EntitySaveInterceptor>("批量删除完成: {Count} 个 {EntityType} 实体",
            entities.Count, typeof(TEntity).Name);

        await Task.CompletedTask;
    }

    #endregion

    #region 私有方法

    /// <summary>
    /// 审计字段上下文
    /// </summary>
    private record AuditContext(
        DateTime Now,
        Guid? UserId,
        string? UserName,
        Guid? TenantId,
        string? IpAddress);

    /// <summary>
    /// 创建审计上下文
    /// </summary>
    private AuditContext CreateAuditContext() => new(
        GetCurrentTime(),
        _currentUser?.UserId,
        _currentUser?.UserName,
        _currentUser?.TenantId,
        GetClientIpAddress());

    /// <summary>
    /// 应用插入时的审计字段
    /// </summary>
    private void ApplyInsertAuditFields<TEntity>(TEntity entity, AuditContext context) where TEntity : class
    {
        // GUID主键自动生成
        if (_options.AutoGenerateId)
        {
            // Same rules as OnInsertingAsync but without per-entity debug logs; the single and
            // batch paths stay consistent only if both are edited together.
            if (entity is IEntity<Guid> guidEntity && guidEntity.Id == Guid.Empty)
            {
                guidEntity.Id = Guid.NewGuid();
            }
        }

        // 雪花ID主键自动生成
        if (_options.AutoGenerateId)
        {
            // Like the single path, a zero long key gets a snowflake id and a non-zero key is
            // kept.
            if (entity is IEntity<long> longEntity && longEntity.Id == 0L)
            {
                longEntity.Id = SnowflakeId.NextId();
            }
        }

        // BaseEntity (Guid主键) 审计字段
        if (entity is BaseEntity baseEntity)
        {
            // Every entity in the batch receives the same CreatedAt from the shared context.
            baseEntity.CreatedAt = context.Now;
            baseEntity.CreatedBy = context.UserId;
        }

        // BaseEntityLong (雪花ID主键) 审计字段
        if (entity is BaseEntityLong baseEntityLong)
        {
            baseEntityLong.CreatedAt = context.Now;
            // CreatedBy uses the same Guid-to-long conversion as the single path, so both paths
            // store equal numbers for the same user.
            baseEntityLong.CreatedBy = ConvertGuidToLong(context.UserId);
        }

        // 记录创建人姓名
        if (_options.RecordUserName)
        {
            // A null or empty name leaves CreatedByName unchanged.
            if (entity is IHasUserName hasUserName && !string.IsNullOrEmpty(context.UserName))
            {
                hasUserName.CreatedByName = context.UserName;
            }
        }

        // 租户隔离
        if (_options.EnableTenantIsolation)
        {
            // Only an empty tenant is filled, and only when the context holds a tenant.
            if (entity is ITenant tenantEntity && tenantEntity.TenantId == Guid.Empty)
            {
                if (context.TenantId.HasValue)
                {
                    tenantEntity.TenantId = context.TenantId.Value;
                }
            }
        }

        // ITenantLong 租户隔离
        if (_options.EnableTenantIsolation)
        {
            // Same empty check and Guid assignment as for ITenant.
            if (entity is ITenantLong tenantLongEntity && tenantLongEntity.TenantId == Guid.Empty)
            {
                if (context.TenantId.HasValue)
                {
                    tenantLongEntity.TenantId = context.TenantId.Value;
                }
            }
        }

        // 记录创建IP
        if (_options.RecordIpAddress)
        {
            // A null or empty IP leaves CreatedIp unchanged.
            if (entity is IHasIpAddress hasIpAddress && !string.IsNullOrEmpty(context.IpAddress))
            {
                hasIpAddress.CreatedIp = context.IpAddress;
            }
        }
    }

    /// <summary>
    /// 应用更新时的审计字段
    /// </summary>
    private void ApplyUpdateAuditFields<TEntity>(TEntity entity, AuditContext context) where TEntity : class
    {
        // BaseEntity (Guid主键) 审计字段
        if (entity is BaseEntity baseEntity)
        {
            // Overwrites UpdatedAt and UpdatedBy on every entity; a null user sets UpdatedBy to
            // null.
            baseEntity.UpdatedAt = context.Now;
            baseEntity.UpdatedBy = context.UserId;
        }

        // BaseEntityLong (雪花ID主键) 审计字段
        if (entity is BaseEntityLong baseEntityLong)
        {
            baseEntityLong.UpdatedAt = context.Now;
            // Same hashed user number as on insert, so CreatedBy and UpdatedBy match for the same
            // user.
            baseEntityLong.UpdatedBy = ConvertGuidToLong(context.UserId);
        }

        // 记录更新人姓名
        if (_options.RecordUserName)
        {
            // A null or empty name leaves UpdatedByName unchanged.
            if (entity is IHasUserName hasUserName && !string.IsNullOrEmpty(context.UserName))
            {
                hasUserName.UpdatedByName = context.UserName;
            }
        }

        // 记录更新IP
        if (_options.RecordIpAddress)
        {
            // A null or empty IP leaves UpdatedIp unchanged.
            if (entity is IHasIpAddress hasIpAddress && !string.IsNullOrEmpty(context.IpAddress))
            {
                hasIpAddress.UpdatedIp = context.IpAddress;
            }
        }
    }

    /// <summary>
    /// 检查实体是否被排除
    /// </summary>
    private bool IsExcluded(object entity)
    {
        // GetType gives the runtime type, so the list must hold exact full names; a subclass of an
        // excluded type is not excluded.
        var entityType = entity.GetType();
        var typeName = entityType.FullName;

        // A null or empty FullName counts as not excluded.
        return !string.IsNullOrEmpty(typeName) && _options.ExcludedEntities.Contains(typeName);
    }

    /// <summary>
    /// 获取当前时间（根据时区配置）
    /// </summary>
    private DateTime GetCurrentTime()
    {
        // DateTime.Now is local server time; this flag sets the kind of every Created, Updated and
        // Deleted timestamp, but not the audit entry's Timestamp.
        return _options.UseUtcTimestamp ? DateTime.UtcNow : DateTime.Now;
    }

    /// <summary>
    /// 获取客户端 IP 地址
    /// </summary>
    private string? GetClientIpAddress()
    {
        // Returns null when no provider is registered.
        return _clientIpProvider?.GetClientIp();
    }

    /// <summary>
    /// 获取实体 ID（泛型）
    /// </summary>
    private static object? GetEntityId<TEntity>(TEntity entity) where TEntity : class
    {
        // Guid is tested first, so an entity that implements both key types reports its Guid.
        if (entity is IEntity<Guid> guidEntity)
        {
            return guidEntity.Id;
        }
        if (entity is IEntity<long> longEntity)
        {
            return longEntity.Id;
        }
        return null;
    }

    /// <summary>
    /// 将 Guid 转换为 long（用于 Long 主键的实体审计字段）
    /// 使用 GUID 的哈希值来创建唯一的 long 值
    /// </summary>
    private static long? ConvertGuidToLong(Guid? guid)
    {
        // With no user, the long audit fields become null.
        if (!guid.HasValue)
            return null;

        // 使用 GUID 的字节数组创建一个唯一的 long 值
        var bytes = guid.Value.ToByteArray();
        // The result is the first eight bytes of the MD5 hash of the Guid's bytes, read in the
        // machine's byte order. It is the same every time for a given Guid, but the Guid cannot be
        // recovered from it.
        using var md5 = System.Security.Cryptography.MD5.Create();
        var hash = md5.ComputeHash(bytes);
        return BitConverter.ToInt64(hash, 0);
    }

    #endregion
}
