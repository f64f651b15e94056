/*
 * Holds a mutable tree for the navigator: each node keeps a name, a gate type and a FIT, tells
 * listeners when one of them is set, and links to its parent and an ordered list of children.
 * Children come in only through AddChild, which also sets their Parent, so the constructor's
 * children argument takes the same path.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace SafeTree.Models
{
    /// <summary>
    /// Node of the legacy tree navigator (MainWindow): a named gate or end point with a stored
    /// FIT.
    /// </summary>
    public class TreeNode : INotifyPropertyChanged
    {
        public enum NodeTypeEnum
        {
            Or,
            And,
            EndPoint
        }

        private readonly List<TreeNode> _children = new List<TreeNode>();

        private string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                // Raised on every set, even when the value is unchanged; the constructor writes
                // the fields directly, so building a node raises nothing.
                RaisePropChanged("Name");
            }
        }

        private NodeTypeEnum _nodeType;
        public NodeTypeEnum NodeType
        {
            get { return _nodeType; }
            set
            {
                _nodeType = value;
                RaisePropChanged("NodeType");
            }
        }

        private double _fit;
        public double Fit
        {
            get { return _fit; }
            set
            {
                _fit = value;
                RaisePropChanged("Fit");
            }
        }

        public TreeNode Parent { get; private set; }

        public IReadOnlyList<TreeNode> Children => _children;

        /// <summary>
        /// The given parent is stored as Parent, but the node is not added to that parent's
        /// children; AddChild does that.
        /// </summary>
        public TreeNode(string name, NodeTypeEnum nodeType, TreeNode parent, IEnumerable<TreeNode> children, double fit)
        {
            _name = name;
            _nodeType = nodeType;
            Parent = parent;
            _fit = fit;
            if (children != null)
            {
                foreach (var child in children)
                {
                    AddChild(child);
                }
            }
        }

        /// <summary>
        /// The description is not kept: the navigator shows none.
        /// </summary>
        public TreeNode(string name, NodeTypeEnum nodeType, TreeNode parent, double fit, string description)
            : this(name, nodeType, parent, null, fit)
        {
        }

        public void AddChild(TreeNode node)
        {
            // There is no check for duplicates or for a node that already sits under another
            // parent, and that parent's list keeps it.
            node.Parent = this;
            _children.Add(node);
        }

        public void AddChild(string name, NodeTypeEnum nodeType)
        {
            AddChild(new TreeNode(name, nodeType, this, null, 0));
        }

        public bool RemoveChild(TreeNode node)
        {
            // Returns false when node is not a child here; a removed node's Parent is left as it
            // was.
            return _children.Remove(node);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }
}
