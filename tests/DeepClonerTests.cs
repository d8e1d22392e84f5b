/*
 * The DeepCloner extension methods copy an object graph; Clone keeps shared and cyclic
 * references as one copy.
 */
using CacheManager.Extensions;
using Xunit;

namespace CacheManager.Tests;

/// <summary>
/// Node has a list, a nested object and a Parent back reference. The one type builds both a plain
/// tree for all three copy methods and a graph in which one child appears twice and points back to
/// the root.
/// </summary>
public class Node
{
    public int        Value    { get; set; }
    public List<Node> Children { get; set; } = [];
    public Node?      Parent   { get; set; }
}

public class DeepClonerTests
{
    [Fact]
    public void EachWayCopiesTheGraph()
    {
        var tree = new Node { Value = 1, Children = [new Node { Value = 2 }] };
        foreach(var copy in new[] { tree.Clone(), tree.CloneDeep(), tree.BinaryDeepClone() })
        {
            Assert.NotSame(tree, copy);
            Assert.NotSame(tree.Children[0], copy!.Children[0]);
            Assert.Equal(2, copy.Children[0].Value);
        }
    }

    [Fact]
    public void CloneKeepsSharedAndCyclicReferencesAsOneCopy()
    {
        var root  = new Node { Value = 1 };
        var child = new Node { Value = 2, Parent = root };
        root.Children = [child, child];

        var copy = root.Clone()!;
        // The child listed twice comes back as a single copy, and its Parent is the copied root
        // rather than the original.
        Assert.Same(copy.Children[0], copy.Children[1]);
        Assert.Same(copy, copy.Children[0].Parent);
        Assert.NotSame(root, copy.Children[0].Parent);
    }
}
