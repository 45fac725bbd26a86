/*
 * Turns a flat list of items with parent ids into nested nodes, starting from the items whose
 * parent is the given root id.
 */
namespace SyleZo.Core.Dtos;

/// <summary>
/// 树节点输入项
/// </summary>
/// <typeparam name="TId">主键类型</typeparam>
public class TreeItem<TId> where TId : struct
{
    public TId Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public TId? ParentId { get; set; }
}

/// <summary>
/// 树形输出
/// </summary>
/// <typeparam name="TId">主键类型</typeparam>
public class TreeOutput<TId> where TId : struct
{
    public TId Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public TId? ParentId { get; set; }

    /// <summary>
    /// 子节点
    /// </summary>
    public List<TreeOutput<TId>> Children { get; set; } = [];

    /// <summary>
    /// 由平面列表构建树：父级为 rootParentId 的项为根，深度超过 maxDepth 的节点不再展开
    /// </summary>
    public static List<TreeOutput<TId>> FromList(IEnumerable<TreeItem<TId>> items, TId? rootParentId, int maxDepth)
    {
        // Items are grouped once by ParentId, so each level is a lookup. An unknown key gives an
        // empty group, which ends the recursion at leaves.
        var byParent = items.ToLookup(i => i.ParentId);
        return Build(rootParentId, 1);

        // Roots are depth 1, so with maxDepth 2 the roots and their children are built and each
        // child's Children list is empty; maxDepth 0 gives no nodes. Items never reached from the
        // root id are left out.
        List<TreeOutput<TId>> Build(TId? parentId, int depth) => depth > maxDepth
            ? []
            : byParent[parentId].Select(i => new TreeOutput<TId>
            {
                Id = i.Id,
                Name = i.Name,
                ParentId = i.ParentId,
                Children = Build(i.Id, depth + 1)
            }).ToList();
    }
}
