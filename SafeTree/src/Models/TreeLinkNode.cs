using System;
using System.Collections.Generic;

namespace SafeTree.Models;

/// <summary>
/// One entry per tree in the link hierarchy; Children are the trees linked from endpoints inside
/// Node's tree.
/// </summary>
public class TreeLinkNode {
    public TreeLinkNode Parent { get; set; }
    public List<TreeLinkNode> Children { get; set; } = [];
    public NodeBase Node { get; set; }

    /// <summary>
    /// Optional link to parent node
    /// </summary>
    public NodeBase ParentLink { get; set; } = null;

    public void Traverse(Action<TreeLinkNode> map) {
        map(this);
        foreach (var child in Children) {
            child.Traverse(map);
        }
    }

    /// <summary>
    /// Depth-first, self first; null when nothing matches.
    /// </summary>
    public TreeLinkNode FindFirst(Func<TreeLinkNode, bool> test) {
        if (test(this)) {
            return this;
        }
        foreach (var child in Children) {
            var node = child.FindFirst(test);
            if (node != null) {
                return node;
            }
        }
        return null;
    }

    /// <summary>
    /// Makes a shallow clone of current node, 
    /// clones all children nodes downward and
    /// links them to the shallow clone
    /// </summary>
    public virtual TreeLinkNode CloneDownward() {
        // Node and ParentLink stay shared with the original.
        var dupl = MemberwiseClone() as TreeLinkNode;
        dupl.Parent = null;
        // dupl.Children refers to ORG.Children so we must deep-clone them separately
        dupl.Traverse(node => {
            var children = node.Children;
            node.Children = [];
            for (int i = 0; i < children.Count; i++) {
                node.Children.Add(children[i].MemberwiseClone() as TreeLinkNode);
                node.Children[i].Parent = node;
            }
        });
        return dupl;
    }
}
