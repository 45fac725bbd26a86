using System.Collections.Concurrent;
using System.Security.Cryptography;
using SqlSugar;

namespace SyleZo.Core.Data.CodeFirst;

/// <summary>
/// CodeFirst 指纹缓存服务接口
/// <para>通过实体结构快照的哈希指纹，跳过未变更实体的冗余 DDL 扫描</para>
/// </summary>
public interface ICodeFirstFingerprint
{
    /// <summary>
    /// 计算实体类型的结构指纹
    /// </summary>
    /// <param name="entityType">实体类型</param>
    /// <returns>指纹哈希字符串（SHA256）</returns>
    string ComputeFingerprint(Type entityType);

    /// <summary>
    /// 确认缓存表已存在（与 CodeFirst 目标库同库）
    /// </summary>
    /// <param name="db">目标库 SqlSugarClient</param>
    /// <returns>true=缓存表可用，false=缓存表无法使用（将降级为传统扫描）</returns>
    bool EnsureCacheTable(ISqlSugarClient db);

    /// <summary>
    /// 批量加载所有缓存的指纹
    /// </summary>
    /// <param name="db">目标库 SqlSugarClient</param>
    /// <returns>实体名 → 指纹哈希映射</returns>
    Dictionary<string, string> LoadCachedFingerprints(ISqlSugarClient db);

    /// <summary>
    /// 过滤出指纹有变化的实体（需要 DDL 对比的）
    /// </summary>
    /// <param name="allEntities">所有待处理实体</param>
    /// <param name="cachedFingerprints">已缓存的指纹</param>
    /// <returns>（指纹有变化的实体列表, 待更新的指纹映射）</returns>
    (List<Type> ChangedEntities, Dictionary<string, string> FingerprintsToUpdate) FilterChangedEntities(
        List<Type> allEntities,
        Dictionary<string, string> cachedFingerprints);

    /// <summary>
    /// 将新指纹写入缓存表
    /// </summary>
    /// <param name="db">目标库 SqlSugarClient</param>
    /// <param name="fingerprints">实体名 → 指纹哈希映射</param>
    void SaveFingerprints(ISqlSugarClient db, Dictionary<string, string> fingerprints);

    /// <summary>
    /// 清除所有指纹缓存（环境命令场景）
    /// </summary>
    /// <param name="db">目标库 SqlSugarClient</param>
    void ClearCache(ISqlSugarClient db);
}
