/*
 * Tests the tree helpers on entities, the rollback rules of UnitOfWorkAttribute, and the MapTo and
 * tree or selection helpers on the output types. The mapping test uses a stub mapper that
 * upper-cases strings and counts its calls. The stub shows that each MapTo passes items through
 * the mapper while paging and cursor data are copied unchanged.
 */
using SyleZo.Core.Data.Entities;
using SyleZo.Core.Data.Repositories;
using SyleZo.Core.Data.UnitOfWork;
using SyleZo.Core.Dtos;
using SyleZo.Core.Mapping;

namespace SyleZo.Core.Data.Tests;

public class Node : TreeEntity
{
    public string Name { get; set; } = string.Empty;
}

public class TreeAndMappingTests
{
    [Fact]
    public void Trees_build_from_a_flat_list_and_flatten_in_pre_order()
    {
        var root = new Node { Name = "root" };
        // Children are linked only through the Id values their parents already hold.
        var child = new Node { Name = "child", ParentId = root.Id };
        var grandchild = new Node { Name = "grandchild", ParentId = child.Id };
        // The orphan's ParentId matches no node in the list. It is still expected among the
        // returned roots, yet IsRoot reports false for it.
        var orphan = new Node { Name = "orphan", ParentId = Guid.NewGuid() };

        // The list puts the grandchild ahead of its parents, so linking must not depend on input
        // order.
        var roots = new[] { grandchild, child, root, orphan }.BuildTree<TreeEntity, Guid>();

        // Roots are sorted by name first, so the assertion does not depend on the order BuildTree
        // returns them in.
        Assert.Equal([orphan, root], roots.OrderBy(r => ((Node)r).Name));
        Assert.Same(grandchild, Assert.Single(Assert.Single(root.Children!).Children!));
        // Pre-order: each node comes before its descendants.
        Assert.Equal(["root", "child", "grandchild"], new TreeEntity[] { root }.FlattenTree<TreeEntity, Guid>().Select(n => ((Node)n).Name));
        Assert.True(root.IsRoot<Node, Guid>());
        Assert.False(orphan.IsRoot<Node, Guid>());
    }

    [Fact]
    public void Rollback_rules_follow_the_attribute()
    {
        // A default attribute rolls back on any exception.
        Assert.True(new UnitOfWorkAttribute().ShouldRollback(new Exception()));
        var typed = new UnitOfWorkAttribute { RollbackExceptionTypes = [typeof(IOException)] };
        // FileNotFoundException derives from IOException, so listing a base type also covers its
        // subclasses.
        Assert.True(typed.ShouldRollback(new FileNotFoundException()));
        Assert.False(typed.ShouldRollback(new InvalidOperationException()));
        // With RollbackOnException off, the work is kept even for an IOException.
        Assert.False(new UnitOfWorkAttribute { RollbackOnException = false }.ShouldRollback(new IOException()));
    }

    /// <summary>
    /// Map throws, so every MapTo below must go through MapEnumerable, and Calls counts those
    /// calls.
    /// </summary>
    private sealed class UpperMapper : IObjectMapper
    {
        public int Calls { get; private set; }

        public TDestination Map<TDestination>(object source) => throw new NotSupportedException();

        public IEnumerable<TDestination> MapEnumerable<TSource, TDestination>(IEnumerable<TSource> source)
        {
            Calls++;
            // The cast through object works only when TDestination is string, which is all these
            // tests use.
            return source.Select(s => (TDestination)(object)s!.ToString()!.ToUpperInvariant());
        }
    }

    [Fact]
    public void Outputs_map_their_items_and_keep_paging_data()
    {
        var mapper = new UpperMapper();

        // 45 items at a page size of 20 give ceil(45 / 20) = 3 pages.
        var paged = PagedOutput<string>.Create(["a", "b"], 45, 2, 20).MapTo<string, string>(mapper);
        Assert.Equal(["A", "B"], paged.Items);
        Assert.Equal(45, paged.TotalCount);
        Assert.Equal(3, paged.TotalPages);

        var cursor = CursorPagedOutput<string>.Create(["c"], "next", null, true, 1).MapTo<string, string>(mapper);
        Assert.Equal(("C", "next", true), (cursor.Items[0], cursor.NextCursor, cursor.HasMore));

        var sugar = new SqlSugarPagedList<string> { Items = ["d"], TotalCount = 1, PageIndex = 1, PageSize = 10 }.MapTo<string, string>(mapper);
        Assert.Equal(["D"], sugar.Items);
        // Three MapTo calls, one MapEnumerable call each.
        Assert.Equal(3, mapper.Calls);
        // A null mapper is rejected with ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => new ListOutput<string>().MapTo<string, string>(null!));

        // A null Parent marks the root, so the three tuples form a single chain root → child →
        // leaf.
        var items = new[] { (Id: 1, Name: "root", Parent: (int?)null), (Id: 2, Name: "child", Parent: 1), (Id: 3, Name: "leaf", Parent: 2) };
        var tree = Assert.Single(items.ToTreeOutput(i => i.Id, i => i.Name, i => i.Parent));
        Assert.Equal("leaf", tree.Children[0].Children[0].Name);
        Assert.Empty(TreeOutput<int>.FromList(tree.Children.Select(c => new TreeItem<int> { Id = c.Id, ParentId = c.ParentId }), 1, 0));

        var selection = items.ToSelectionOutput(i => i.Id, i => i.Name);
        // Index 1 is "child", so selection items keep the input order.
        Assert.Equal((2, "child"), (selection[1].Value, selection[1].Label));
    }
}
