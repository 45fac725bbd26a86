/*
 * Detects which entity types have changed structure since the last run, so the initializer can
 * skip syncing tables that are unchanged. ComputeFingerprint turns a type's table attribute, index
 * attributes and public properties into a SHA-256 hex string. FilterChangedEntities compares those
 * strings with the dictionary from LoadCachedFingerprints and returns the types to sync and the
 * fingerprints to store. The cache is a table mapped by CodeFirstCacheEntry, which
 * EnsureCacheTable creates first. SaveFingerprints upserts rows after a successful sync and
 * ClearCache deletes all of them. The database methods log their failures as warnings instead of
 * throwing.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using SyleZo.Core.Logging;
using SqlSugar;

namespace SyleZo.Core.Data.CodeFirst;

/// <summary>
/// 实体类型指纹计算器
/// 根据类型的属性定义、SqlSugar 特性生成确定性哈希指纹
///
/// 设计原则：
/// 1. 仅基于编译期类型结构（属性名、类型、特性），不依赖运行时值
/// 2. 属性按名称排序，保证同一类型每次计算结果一致
/// 3. 使用 SHA256 保证指纹的唯一性和抗碰撞性
/// </summary>
public class CodeFirstFingerprint : ICodeFirstFingerprint
{
    /// <summary>
    /// 计算实体类型的指纹
    /// </summary>
    /// <param name="entityType">实体类型</param>
    /// <returns>SHA256 指纹字符串</returns>
    public string ComputeFingerprint(Type entityType)
    {
        // The hash input is a pipe-separated text of the type name, the table attribute, the
        // indexes and the properties. Any change to one of these pieces changes the hash,
        // including a change to a description text.
        var sb = new StringBuilder(512);

        // 1. 类型完整名称
        sb.Append(entityType.FullName);

        // 2. SqlSugar.Table 特性
        var tableAttr = entityType.GetCustomAttribute<SugarTable>();
        if (tableAttr != null)
        {
            sb.Append($"|T:{tableAttr.TableName}");
            if (!string.IsNullOrEmpty(tableAttr.TableDescription))
                sb.Append($",D:{tableAttr.TableDescription}");
        }

        // 3. SqlSugar.Index 特性（按名称排序）
        var indexAttrs = entityType.GetCustomAttributes<SugarIndexAttribute>()
                                   .ToList();
        // Indexes are sorted by name so that the order in which reflection returns the attributes
        // does not affect the hash. The fields inside each index keep their declared order.
        foreach (var idx in indexAttrs.OrderBy(i => i.IndexName))
        {
            sb.Append($"|IDX:{idx.IndexName},F:{string.Join(",", idx.IndexFields.Select(f => $"{f.Key} {f.Value}"))},U:{idx.IsUnique}");
        }

        // 4. 公共属性（按名称排序，保证确定性）
        var properties = entityType.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                                   .OrderBy(p => p.Name)
                                   .ToList();

        var nullabilityCtx = new System.Reflection.NullabilityInfoContext();

        foreach (var prop in properties)
        {
            sb.Append($"|P:{prop.Name}:{prop.PropertyType.FullName}");

            // SqlSugar.Column 特性
            var columnAttr = prop.GetCustomAttribute<SugarColumn>();
            var nullability = nullabilityCtx.Create(prop);
            // Write nullability is recorded even for properties without SugarColumn. Under
            // nullable reference types, changing string to string? therefore changes the
            // fingerprint.
            sb.Append($",N:{nullability.WriteState}");
            // Properties without SugarColumn contribute only their name, type and nullability. For
            // attributed properties every listed setting is appended, including empty or default
            // ones, so each setting keeps a fixed place in the text.
            if (columnAttr != null)
            {
                sb.Append($",CN:{columnAttr.ColumnName}");
                sb.Append($",CD:{columnAttr.ColumnDescription}");
                sb.Append($",CT:{columnAttr.ColumnDataType}");
                sb.Append($",L:{columnAttr.Length}");
                sb.Append($",DL:{columnAttr.DecimalDigits}");
                sb.Append($",PK:{columnAttr.IsPrimaryKey}");
                sb.Append($",ID:{columnAttr.IsIdentity}");
                sb.Append($",NL:{columnAttr.IsNullable}");
                sb.Append($",IG:{columnAttr.IsIgnore}");
                sb.Append($",OIU:{columnAttr.IsOnlyIgnoreUpdate}");
                sb.Append($",OII:{columnAttr.IsOnlyIgnoreInsert}");
                sb.Append($",DF:{columnAttr.DefaultValue}");
            }
        }

        // 5. SHA256 哈希
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        // SHA-256 yields 32 bytes, which become 64 hex characters. This matches the Length = 64 of
        // the Fingerprint column.
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// 确保 CodeFirst 指纹缓存表存在
    /// </summary>
    public bool EnsureCacheTable(ISqlSugarClient db)
    {
        try
        {
            // SqlSugar CodeFirst: 如果表不存在则创建
            db.CodeFirst.InitTables<CodeFirstCacheEntry>();
            // Returning false makes the initializer fall back to syncing every entity and skip
            // saving fingerprints.
            return true;
        }
        catch (Exception ex)
        {
            LogExtensions.Warning(typeof(CodeFirstFingerprint), "[Fingerprint] 创建缓存表失败: {Error}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// 从数据库加载已缓存的指纹
    /// </summary>
    public Dictionary<string, string> LoadCachedFingerprints(ISqlSugarClient db)
    {
        try
        {
            var entries = db.Queryable<CodeFirstCacheEntry>().ToList();
            var dict = new Dictionary<string, string>(entries.Count);
            foreach (var entry in entries)
            {
                // Rows with an empty key or fingerprint are dropped, so those entities count as
                // new in the next comparison. If a key appears more than once, the later row wins.
                if (!string.IsNullOrEmpty(entry.EntityKey) && !string.IsNullOrEmpty(entry.Fingerprint))
                    dict[entry.EntityKey] = entry.Fingerprint;
            }

            LogExtensions.Debug(typeof(CodeFirstFingerprint), "[Fingerprint] 加载缓存: {Count} 个实体指纹", dict.Count);
            return dict;
        }
        catch (Exception ex)
        {
            LogExtensions.Warning(typeof(CodeFirstFingerprint), "[Fingerprint] 加载缓存指纹失败: {Error}", ex.Message);
            // On failure an empty dictionary is returned, so every entity looks new and all of
            // them are synced rather than skipped.
            return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// 过滤出结构发生变化的实体类型
    /// </summary>
    public (List<Type> ChangedEntities, Dictionary<string, string> FingerprintsToUpdate) FilterChangedEntities(List<Type> allEntities, Dictionary<string, string> cachedFingerprints)
    {
        var changed = new List<Type>();
        var newFp = new Dictionary<string, string>();
        int skippedCount = 0, newCount = 0, changedCount = 0;

        foreach (var entityType in allEntities)
        {
            // The full type name is the cache key. Renaming the class or moving it to another
            // namespace therefore makes the entity look new.
            var key = entityType.FullName!;
            string currentFingerprint;
            try
            {
                currentFingerprint = ComputeFingerprint(entityType);
            }
            catch (Exception ex)
            {
                // 计算失败时保守处理：总是初始化
                LogExtensions.Warning(typeof(CodeFirstFingerprint), "[Fingerprint] 计算失败: {Entity} - {Error}", entityType.Name, ex.Message);
                // No fingerprint is recorded for this entity, so it stays in the changed list on
                // every run until its fingerprint can be computed.
                changed.Add(entityType);
                continue;
            }

            // 分表实体不走指纹（分表由 SqlSugar 内部管理）
            if (entityType.GetCustomAttribute<SplitTableAttribute>() != null)
            {
                // Split-table entities are synced on every run and never added to newFp, so they
                // never get a cache entry.
                changed.Add(entityType);
                continue;
            }

            // Example: with the cache {A: h1}, an A that hashes to h1 is skipped, an A that hashes
            // to h2 counts as changed, and a B missing from the cache counts as new. Both the
            // changed and the new entity go into the sync list, and their current hashes go into
            // newFp.
            if (cachedFingerprints.TryGetValue(key, out var cached) && cached == currentFingerprint)
            {
                skippedCount++;
            }
            else
            {
                changed.Add(entityType);
                newFp[key] = currentFingerprint;
                if (cachedFingerprints.ContainsKey(key))
                    changedCount++;
                else
                    newCount++;
            }
        }

        LogExtensions.Information(typeof(CodeFirstFingerprint), "[Fingerprint] 跳过 {SkipCount}, 新建 {NewCount}, 变更 {ChangedCount}",
                        skippedCount, newCount, changedCount);
        return (changed, newFp);
    }

    /// <summary>
    /// 将指纹保存到数据库
    /// 使用 Storageable 确保跨数据库兼容性（MySQL/SQL Server/PostgreSQL 等）
    /// </summary>
    public void SaveFingerprints(ISqlSugarClient db, Dictionary<string, string> fingerprints)
    {
        if (fingerprints == null || fingerprints.Count == 0)
            return;

        try
        {
            var entries = fingerprints.Select(kv => new CodeFirstCacheEntry
            {
                EntityKey = kv.Key,
                Fingerprint = kv.Value,
                UpdateTime = DateTime.Now
            }).ToList();

            // 使用 Storageable 自动处理 Insert（不存在）/ Update（已存在）
            // 全程 ORM 语法，兼容 MySQL/SQL Server/PostgreSQL
            var storage = db.Storageable(entries)
              .WhereColumns(it => it.EntityKey)
              .ToStorage();
            // Storageable splits the entries by whether a row with the same EntityKey already
            // exists. Missing keys are inserted, and existing keys update only Fingerprint and
            // UpdateTime. Any exception is logged and not rethrown.
            storage.AsInsertable.ExecuteCommand();
            storage.AsUpdateable
              .UpdateColumns(it => new { it.Fingerprint, it.UpdateTime })
              .ExecuteCommand();

            LogExtensions.Information(typeof(CodeFirstFingerprint), "[Fingerprint] 已保存 {Count} 个指纹", fingerprints.Count);
        }
        catch (Exception ex)
        {
            LogExtensions.Warning(typeof(CodeFirstFingerprint), "[Fingerprint] 保存失败: {Error}", ex.Message);
        }
    }

    /// <summary>
    /// 清空缓存（强制全量同步时调用）
    /// </summary>
    public void ClearCache(ISqlSugarClient db)
    {
        try
        {
            // Deletes every row, so the next comparison treats all entities as new.
            db.Deleteable<CodeFirstCacheEntry>().ExecuteCommand();
        }
        catch (Exception ex)
        {
            LogExtensions.Warning(typeof(CodeFirstFingerprint), "[Fingerprint] 清除失败: {Error}", ex.Message);
        }
    }
}

/// <summary>
/// CodeFirst 指纹缓存实体（存储在目标数据库的 Sys_CodeFirst_Cache 表中）
/// </summary>
[SugarTable(SqlSugarConst.CodeFirstCacheTable)]
public class CodeFirstCacheEntry
{
    /// <summary>
    /// 实体类型唯一键（全限定名）
    /// </summary>
    [SugarColumn(IsPrimaryKey = true, Length = 256)]
    public string EntityKey { get; set; } = string.Empty;

    /// <summary>
    /// 实体指纹（SHA256 Hex）
    /// </summary>
    [SugarColumn(Length = 64)]
    public string Fingerprint { get; set; } = string.Empty;

    /// <summary>
    /// 更新时间
    /// </summary>
    public DateTime UpdateTime { get; set; }
}
