/*
 * Extension methods that read and reshape parent-linked records through a SqlSugar repository,
 * where every entity points at its parent through ParentId. GetChildrenAsync and GetAncestorsAsync
 * load the whole table and walk it in memory, while GetDirectChildrenAsync, IsLeafAsync and
 * GetByPathAsync query the repository directly. MoveAsync ties these together: it checks for
 * cycles through GetChildrenAsync, rewrites ParentId and Level, rebuilds Path through
 * CalculatePathAsync, and then cascades new levels and paths down through UpdateDescendantsAsync.
 * BuildTree and FlattenTree convert between flat lists and Children-linked trees without touching
 * storage.
 */
using SyleZo.Core.Data.Entities;

namespace SyleZo.Core.Data.Repositories;

/// <summary>
/// 树形实体扩展方法 — 为 ISqlSugarRepository 扩展树形查询与操作
/// </summary>
public static class TreeEntityExtensions
{
    /// <summary>
    /// 获取树节点的所有子孙节点
    /// </summary>
    /// <typeparam name="TEntity">树形实体类型</typeparam>
    /// <typeparam name="TKey">主键类型</typeparam>
    /// <param name="repository">仓储实例</param>
    /// <param name="parentId">父节点 ID（null 表示从根节点开始）</param>
    /// <param name="includeSelf">是否包含父节点自身</param>
    /// <param name="cancellationToken">取消令牌</param>
    public static async Task<List<TEntity>> GetChildrenAsync<TEntity, TKey>(
        this ISqlSugarRepository<TEntity> repository,
        TKey? parentId,
        bool includeSelf = false,
        CancellationToken cancellationToken = default)
        where TEntity : class, IEntity<TKey>, ITreeEntity<TKey>, new()
        where TKey : struct
    {
        var result = new List<TEntity>();

        // 先获取所有实体用于构建树结构
        var allEntities = await repository.GetAllAsync();

        // The node itself is added only when includeSelf is set and parentId is given, so with a
        // null parentId the result is the whole forest reached from the roots.
        if (includeSelf && parentId.HasValue)
        {
            var self = allEntities.FirstOrDefault(e => e.Id.Equals(parentId.Value));
            if (self != null) result.Add(self);
        }

        // The result is depth-first preorder, with each node followed directly by its own subtree.
        await CollectChildrenAsync<TEntity, TKey>(allEntities, parentId, result);

        return result;
    }

    /// <summary>
    /// 获取树节点的直接子节点（仅一级）
    /// </summary>
    public static async Task<List<TEntity>> GetDirectChildrenAsync<TEntity, TKey>(
        this ISqlSugarRepository<TEntity> repository,
        TKey? parentId,
        CancellationToken cancellationToken = default)
        where TEntity : class, IEntity<TKey>, ITreeEntity<TKey>, new()
        where TKey : struct
    {
        if (parentId.HasValue)
        {
            return await repository.GetListAsync(e => e.ParentId.Equals(parentId));
        }

        // A null parentId selects root nodes, those with no ParentId.
        return await repository.GetListAsync(e => e.ParentId == null);
    }

    /// <summary>
    /// 获取树节点的所有祖先节点（从根到父）
    /// </summary>
    public static async Task<List<TEntity>> GetAncestorsAsync<TEntity, TKey>(
        this ISqlSugarRepository<TEntity> repository,
        TKey entityId,
        CancellationToken cancellationToken = default)
        where TEntity : class, IEntity<TKey>, ITreeEntity<TKey>, new()
        where TKey : struct
    {
        var ancestors = new List<TEntity>();
        var allEntities = await repository.GetAllAsync();

        // An unknown entityId leaves current null, so the result is an empty list.
        var current = allEntities.FirstOrDefault(e => e.Id.Equals(entityId));
        while (current != null && current.ParentId.HasValue)
        {
            var parent = allEntities.FirstOrDefault(e => e.Id.Equals(current.ParentId.Value));
            if (parent != null)
            {
                // Inserting at the front orders the list from root to direct parent; for 7 whose
                // parent is 3, whose parent is 1, the result is [1, 3].
                ancestors.Insert(0, parent);
                current = parent;
            }
            else
            {
                // A ParentId that matches no loaded row ends the walk, returning only the
                // ancestors found so far.
                break;
            }
        }

        return ancestors;
    }

    /// <summary>
    /// 获取树的节点总数（包含所有子节点）
    /// </summary>
    public static async Task<int> GetDescendantCountAsync<TEntity, TKey>(
        this ISqlSugarRepository<TEntity> repository,
        TKey? parentId,
        CancellationToken cancellationToken = default)
        where TEntity : class, IEntity<TKey>, ITreeEntity<TKey>, new()
        where TKey : struct
    {
        // The count leaves out the starting node, and with a null parentId it counts every node
        // reachable from a root.
        var children = await GetChildrenAsync<TEntity, TKey>(repository, parentId, cancellationToken: cancellationToken);
        return children.Count;
    }

    /// <summary>
    /// 判断是否为叶子节点（无子节点）
    /// </summary>
    public static async Task<bool> IsLeafAsync<TEntity, TKey>(
        this ISqlSugarRepository<TEntity> repository,
        TKey entityId,
        CancellationToken cancellationToken = default)
        where TEntity : class, IEntity<TKey>, ITreeEntity<TKey>, new()
        where TKey : struct
    {
        // A node is a leaf when no row names it as ParentId, so an id that matches no row also
        // reports true.
        return !await repository.ExistsAsync(e => e.ParentId.Equals(entityId));
    }

    /// <summary>
    /// 判断树节点是否为根节点
    /// </summary>
    public static bool IsRoot<TEntity, TKey>(this TEntity entity)
        where TEntity : class, ITreeEntity<TKey>
        where TKey : struct
    {
        return !entity.ParentId.HasValue;
    }

    /// <summary>
    /// 将平面列表构建为树形结构
    /// </summary>
    public static List<TEntity> BuildTree<TEntity, TKey>(
        this IEnumerable<TEntity> flatList)
        where TEntity : class, ITreeEntity<TKey>, IHasChildren<TEntity>, IEntity<TKey>
        where TKey : struct
    {
        // ToDictionary throws ArgumentException when two nodes share an Id.
        var lookup = flatList.ToDictionary(e => e.Id, e => e);
        var roots = new List<TEntity>();

        foreach (var node in flatList)
        {
            // A node whose parent is absent from the list becomes a root, so a subtree slice still
            // builds into a tree.
            if (node.ParentId == null || !lookup.ContainsKey(node.ParentId.Value))
            {
                roots.Add(node);
            }
            else
            {
                var parent = lookup[node.ParentId.Value];
                // Children is created on first use, and nodes are appended in input order after
                // anything already in the list.
                parent.Children ??= new List<TEntity>();
                parent.Children.Add(node);
            }
        }

        return roots;
    }

    /// <summary>
    /// 将树形结构展开为平面列表
    /// </summary>
    public static List<TEntity> FlattenTree<TEntity, TKey>(
        this IEnumerable<TEntity> treeNodes)
        where TEntity : class, ITreeEntity<TKey>, IHasChildren<TEntity>
        where TKey : struct
    {
        var result = new List<TEntity>();

        foreach (var node in treeNodes)
        {
            // Each parent precedes its descendants, giving depth-first preorder.
            result.Add(node);

            if (node.Children != null && node.Children.Count > 0)
            {
                result.AddRange(FlattenTree<TEntity, TKey>(node.Children));
            }
        }

        return result;
    }

    /// <summary>
    /// 计算节点的完整祖先路径
    /// </summary>
    public static async Task<string> CalculatePathAsync<TEntity, TKey>(
        this ISqlSugarRepository<TEntity> repository,
        TEntity entity,
        string separator = "/",
        CancellationToken cancellationToken = default)
        where TEntity : class, IEntity<TKey>, ITreeEntity<TKey>, new()
        where TKey : struct
    {
        // The path is built from ancestor Ids and has a leading separator; a root node 5 gives
        // "/5", and separator "." with ancestors 1 and 3 gives ".1.3.7".
        var ancestors = (await repository.GetAncestorsAsync<TEntity, TKey>(entity.Id, cancellationToken)).Select(a => a.Id.ToString()).ToList();
        ancestors.Add(entity.Id.ToString());
        return separator + string.Join(separator, ancestors);
    }

    /// <summary>
    /// 根据 Path 字段查找树节点
    /// </summary>
    public static async Task<TEntity?> GetByPathAsync<TEntity, TKey>(
        this ISqlSugarRepository<TEntity> repository,
        string path,
        string separator = "/",
        CancellationToken cancellationToken = default)
        where TEntity : class, IEntity<TKey>, ITreeEntity<TKey>, new()
        where TKey : struct
    {
        // An exact match on the stored Path is tried before anything else.
        var entity = await repository.GetFirstAsync(e => e.Path == path);
        if (entity != null) return entity;

        // As a fallback, the last segment is read as the node's own Id, so "/1/3/7" looks up 7.
        var segments = path.Split(separator, StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0) return null;

        // Boxing through object lets the parsed value be cast to the generic TKey; key types other
        // than Guid, int and long reach the final null.
        if (typeof(TKey) == typeof(Guid) && Guid.TryParse(segments[^1], out var guidId))
            return await repository.GetByIdAsync<TKey>((TKey)(object)guidId);
        if (typeof(TKey) == typeof(int) && int.TryParse(segments[^1], out var intId))
            return await repository.GetByIdAsync<TKey>((TKey)(object)intId);
        if (typeof(TKey) == typeof(long) && long.TryParse(segments[^1], out var longId))
            return await repository.GetByIdAsync<TKey>((TKey)(object)longId);

        return null;
    }

    /// <summary>
    /// 移动树节点到新的父节点下
    /// </summary>
    public static async Task<bool> MoveAsync<TEntity, TKey>(
        this ISqlSugarRepository<TEntity> repository,
        TKey entityId,
        TKey? newParentId,
        CancellationToken cancellationToken = default)
        where TEntity : class, IEntity<TKey>, ITreeEntity<TKey>, new()
        where TKey : struct
    {
        var entity = await repository.GetByIdAsync<TKey>(entityId);
        if (entity == null) return false;

        // 防止移动到自身或子孙节点下（循环引用检测）
        if (newParentId.HasValue)
        {
            // Moving a node under itself is refused.
            if (newParentId.Value.Equals(entityId)) return false;

            var descendants = await repository.GetChildrenAsync<TEntity, TKey>(entityId, cancellationToken: cancellationToken);
            // Moving a node under one of its own descendants would form a cycle, so it is refused.
            if (descendants.Any(d => d.Id.Equals(newParentId.Value))) return false;
        }

        entity.ParentId = newParentId;
        if (newParentId.HasValue)
        {
            var parent = await repository.GetByIdAsync<TKey>(newParentId.Value);
            // Level is the parent's level plus one, or 1 when the new parent id matches no row; a
            // root gets 0.
            entity.Level = parent != null ? parent.Level + 1 : 1;
        }
        else
        {
            entity.Level = 0;
        }

        // The path is derived from the ancestors as stored, so the new ParentId is saved first. For
        // example, moving node 7 under 3, whose parent is 1, gives "/1/3/7".
        await repository.UpdateAsync(entity);
        entity.Path = await repository.CalculatePathAsync<TEntity, TKey>(entity, cancellationToken: cancellationToken);
        // The second save persists the Path derived from the first save.
        await repository.UpdateAsync(entity);

        // 递归更新所有后代的 Level 和 Path
        await UpdateDescendantsAsync<TEntity, TKey>(repository, entity, cancellationToken);

        return true;
    }

    #region Private Helpers

    private static async Task UpdateDescendantsAsync<TEntity, TKey>(
        ISqlSugarRepository<TEntity> repository,
        TEntity parent,
        CancellationToken cancellationToken)
        where TEntity : class, IEntity<TKey>, ITreeEntity<TKey>, new()
        where TKey : struct
    {
        // The descendants' ParentId values do not change, so only their Level and Path need
        // refreshing, level by level from the database.
        var children = await repository.GetDirectChildrenAsync<TEntity, TKey>(parent.Id, cancellationToken);

        foreach (var child in children)
        {
            // Level comes from the in-memory parent, so depths chain correctly; a moved node at
            // level 2 gives its children 3 and its grandchildren 4.
            child.Level = parent.Level + 1;
            child.Path = await repository.CalculatePathAsync<TEntity, TKey>(child, cancellationToken: cancellationToken);
            await repository.UpdateAsync(child);
            await UpdateDescendantsAsync<TEntity, TKey>(repository, child, cancellationToken);
        }
    }

    private static Task CollectChildrenAsync<TEntity, TKey>(
        List<TEntity> allEntities,
        TKey? parentId,
        List<TEntity> result)
        where TEntity : class, IEntity<TKey>, ITreeEntity<TKey>, new()
        where TKey : struct
    {
        // A null parentId matches roots, and the == true test keeps nodes with a null ParentId out
        // when a parent is given; siblings are ordered by Sort.
        var children = allEntities.Where(e =>
            parentId.HasValue
                ? e.ParentId?.Equals(parentId.Value) == true
                : e.ParentId == null)
            .OrderBy(e => e.Sort)
            .ToList();

        foreach (var child in children)
        {
            result.Add(child);
            // The recursive call completes synchronously and returns an already finished task, so
            // result is fully filled before this method returns.
            CollectChildrenAsync<TEntity, TKey>(allEntities, child.Id, result);
        }

        return Task.CompletedTask;
    }

    #endregion
}
