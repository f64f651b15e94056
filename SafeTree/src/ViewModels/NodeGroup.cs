/*
 * Builds a tree of display items that mirrors the tree links. Each NodeGroup wraps one node, holds
 * child groups and shows a header line with key, fit and node count. Headers refresh only when
 * requested through MaybeRaiseHeaderChanged. The commands come from statics that
 * GlobalInfoViewModel sets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SafeTree.Infrastructure;
using SafeTree.Models;

namespace SafeTree.ViewModels
{
    public class NodeGroup : INotifyPropertyChanged
    {
        /// <summary>
        /// Property name used to request a header refresh after the node collection changes.
        /// </summary>
        public const string ItemsProperty = "Items[]";

        private NodeBase _node;
        public NodeBase Node
        {
            get => _node;
			set
			{
				if (_node == value)
					return;
				_node = value;
				RaisePropChanged(nameof(Node));
			}
        }
        
        public List<NodeGroup> Children { get; set; } = new List<NodeGroup>();
        
        /// <summary>
        /// Fit is shown with four significant digits: key "T1" with fit 0.000123456 gives "T1 - Q:
        /// 0.0001235 - N: " followed by the node count.
        /// </summary>
        public string Header => $"{Node.Key} - Q: {Node.Fit:G4} - N: {Node.GetNodeCount()}";

        public void MaybeRaiseHeaderChanged(string propName)
        {
            // Other property names are ignored because the header shows only these values.
            if (propName == nameof(NodeBase.Key) || propName == nameof(NodeBase.Fit) || propName == ItemsProperty)
                RaisePropChanged(nameof(Header));
        }
        
        public static DelegateCommand                CopyKeyCommandStatic  { get; set; }
        public DelegateCommand                       CopyKeyCommand        => CopyKeyCommandStatic;
        
        public static DelegateCommand<NodeGroup>     DuplicateCommandStatic     { get; set; }
        public DelegateCommand<NodeGroup>            DuplicateCommand           => DuplicateCommandStatic;

        public NodeGroup(NodeBase node)
        {
            Node = node;
        }

        /// <summary>
        /// Applies map to this group, then to each descendant in pre-order.
        /// </summary>
        public void Traverse(Action<NodeGroup> map)
        {
            map.Invoke(this);
            foreach (var child in Children)
                child.Traverse(map);
        }

        /// <summary>
        /// Searches depth-first in pre-order and returns the first group that passes, or null.
        /// </summary>
        public NodeGroup FindFirst(Func<NodeGroup, bool> test)
        {
            if (test.Invoke(this))
                return this;

            foreach (var child in Children)
            {
                var res = child.FindFirst(test);
                if (res != null)
                    return res;
            }
            return null;
        }
        
        /// <summary>
        /// Wraps the link's root node, then recursively adds one group per child link, so the
        /// groups keep the same shape as the links.
        /// </summary>
        public NodeGroup(TreeLinkNode node) : this(node.Node)
        {
            void MapChildren(NodeGroup group, TreeLinkNode link)
            {
                var newGroup = new NodeGroup(link.Node);
                group.Children.Add(newGroup);
                foreach (var item in link.Children)
                    MapChildren(newGroup, item);
            }

            foreach (var child in node.Children)
                MapChildren(this, child);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropChanged(string propName)
        {
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }
}
