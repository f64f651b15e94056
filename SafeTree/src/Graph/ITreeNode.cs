/*
 * Minimal tree contract that exposes a node's children as a read-only list.
 */
using System.Collections.Generic;

namespace SafeTree.Graph
{
    public interface ITreeNode
    {
        IReadOnlyList<ITreeNode> Children { get; }
    }
}
