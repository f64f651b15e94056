/*
 * Node whose Lambda is the product of its enabled children's Lambda values. The parameterless and
 * copy constructors start it with a single EndPointNode child. The serialization constructor takes
 * its children from the caller instead. ComputeLambdaRecursive recomputes the whole subtree before
 * multiplying. ComputeLambda multiplies the children's stored Lambda values as they are, so it is
 * only current if the children were computed first.
 */
namespace SafeTree.Models
{
    using System;
    using System.Reflection;
    using System.ComponentModel;
    using System.Collections.Generic;
    using MessagePack;

    [MessagePackObject]
    public class ConjunctiveNode : NodeBase
    {
        [NonSerialized]
        private static Dictionary<string, PropertyInfo>? _properties;
        [IgnoreMember]
        public override NodeTypeEnum Type => NodeTypeEnum.Conjunctive;
        protected override Dictionary<string, PropertyInfo>? Properties { get; set; } = _properties;

        private void CommonConstructor()
        {
            // This replaces whatever list _children held, so the node starts with exactly one
            // EndPointNode child.
            _children = [];
            AddChild(new EndPointNode());
        }

        public ConjunctiveNode() : base()
        {
            CommonConstructor();
        }

        public ConjunctiveNode(NodeBase node) : base(node)
        {
            CommonConstructor();
        }

        [SerializationConstructor]
        public ConjunctiveNode(int id, string name, IReadOnlyList<NodeBase> children, double lambda, string description, string key,
            bool disabled) : base(id, name, children, lambda, description, key, disabled)
        {
        }

        /// <summary>
        /// Recomputes the whole subtree first. Example: children 2e-3 and 5e-4 give 1e-6; with no
        /// children the product stays 1.0. Disabled children count as 1.0, as in ComputeLambda.
        /// </summary>
        public override double ComputeLambdaRecursive(TreeContextModel context)
        {
            var totalLambda = 1.0;
            foreach(var child in _children)
            {
                var childLambda = child.ComputeLambdaRecursive(context);
                totalLambda *= child.Disabled ? 1.0 : childLambda;
            }
            Lambda = totalLambda;
            // Lambda keeps the product even when this node is disabled. Only the returned value
            // drops to 0.0.
            return Disabled ? 0.0 : Lambda;
        }

        public override void ComputeLambda(TreeContextModel context)
        {
            // This does not recurse, so it uses each child's cached Lambda. Example: children 2e-3
            // and a disabled 5e-4 give 2e-3.
            var totalLambda = 1.0;
            foreach (var child in _children)
            {
                totalLambda *= child.Disabled ? 1.0 : child.Lambda;
            }
            Lambda = totalLambda;
        }

        public override event PropertyChangedEventHandler? PropertyChanged;
        public override void RaisePropChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }
}
