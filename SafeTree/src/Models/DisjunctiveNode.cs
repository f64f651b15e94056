/*
 * Models an OR node whose Lambda is the sum of its enabled children's Lambda values, either
 * recomputed down the whole subtree or read from the children's stored values. Nodes built with
 * the parameterless or node constructor start with one end point child. RemoveChild refuses to
 * remove while only one child is left.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SafeTree.Models
{
    using System.ComponentModel;
    using MessagePack;

    [MessagePackObject]
    public class DisjunctiveNode : NodeBase
    {
        [NonSerialized]
        private static Dictionary<string, PropertyInfo> _properties;

        [IgnoreMember]
        public override NodeTypeEnum Type => NodeTypeEnum.Disjunctive;

        /// <summary>
        /// Gives the node a fresh list holding one new end point; AddChild sets that end point's
        /// Parent to this node.
        /// </summary>
        private void CommonConstructor()
        {
            _children = new List<NodeBase>();
            this.AddChild(new EndPointNode());
        }

        /// <summary>
        /// Derived field initializers run before the NodeBase constructor, so this property already
        /// holds _properties when the base fills it by reflection if it is still null.
        /// </summary>
        protected override Dictionary<string, PropertyInfo> Properties { get; set; } = _properties;

        public DisjunctiveNode()
        {
            CommonConstructor();
        }

        public DisjunctiveNode(NodeBase node) : base(node)
        {
            CommonConstructor();
        }

        [SerializationConstructor]
        public DisjunctiveNode(int id, string name, IReadOnlyList<NodeBase> children, double lambda, string description, string key, bool disabled)
            : base(id, name, children, lambda, description, key, disabled)
        {
        }

        public override bool RemoveChild(NodeBase node)
        {
            // Refuses whenever exactly one child exists, even if node is not that child; a list
            // with no children falls through to the base.
            if (Children.Count == 1)
            {
                return false;
            }
            return base.RemoveChild(node);
        }

        /// <summary>
        /// Adds up each child's recursive result, and disabled children return 0. For example,
        /// children of 2e-9 and 3e-9 give 5e-9, which is stored in Lambda even when this node is
        /// disabled; in that case the parent receives 0.
        /// </summary>
        public override double ComputeLambdaRecursive(TreeContextModel context)
        {
            double lambda = 0;

            foreach (var child in _children)
            {
                lambda += child.ComputeLambdaRecursive(context);
            }

            this.Lambda = lambda;

            return this.Disabled ? 0 : this.Lambda;

        }

        /// <summary>
        /// Reads each child's stored Lambda without recursing, so the children must be computed
        /// before this node.
        /// </summary>
        public override void ComputeLambda(TreeContextModel context)
        {
            double lambda = 0;

            foreach (var child in _children)
            {
                lambda += child.Disabled ? 0 : child.Lambda;
            }

            this.Lambda = lambda;

        }

        public override event PropertyChangedEventHandler PropertyChanged;
        public override void RaisePropChanged(string propName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
    }
}
