/*
 * Node with two fixed child slots: index 0 is the event and index 1 is the diagnosis. Its Lambda
 * is the undiagnosed share of the event rate plus the diagnosed share scaled by the diagnosis rate
 * and the mission time. Children cannot be added or removed through the normal methods. They are
 * swapped in place with SetEventChild and SetDiagnosticChild. The serialization constructor takes
 * children from the caller, and EventNode and DiagnosisNode need at least two of them.
 */
namespace SafeTree.Models
{
    using System;
    using System.Reflection;
    using System.ComponentModel;
    using System.Collections.Generic;
    using MessagePack;
    [MessagePackObject]
    public class DiagnosedNode : NodeBase
    {
        [NonSerialized]
        private static Dictionary<string, PropertyInfo>? _properties;
        [Key(7)]
        public double DiagnosticCoverage 
        { 
            get => _diagnosticCoverage; 
            set 
            { 
                _diagnosticCoverage = value; 
                RaisePropChanged(nameof(DiagnosticCoverage)); 
            } 
        }
        [IgnoreMember]
        public override NodeTypeEnum Type => NodeTypeEnum.Diagnosed;

        [IgnoreMember]
        public NodeBase EventNode => _children[0];

        [IgnoreMember]
        public NodeBase DiagnosisNode => _children[1];

        /// <summary>
        /// Full coverage is the default for nodes built by the non-serialization constructors.
        /// </summary>
        private double _diagnosticCoverage = 1.0;
        protected override Dictionary<string, PropertyInfo>? Properties { get; set; } = _properties;

        private void CommonConstructor()
        {
            _children = [];
            // The base version is called because this class's AddChild override always throws.
            base.AddChild(new EndPointNode() { Description = "Event" });
            base.AddChild(new EndPointNode() { Description = "Diagnostic" });
        }

        public DiagnosedNode()
        {
            CommonConstructor();
        }
        public DiagnosedNode(NodeBase node) : base(node)
        {
            CommonConstructor();
        }

        [SerializationConstructor]
        public DiagnosedNode(int id, string name, IReadOnlyList<NodeBase> children, double lambda, string description, string key,
            bool disabled, double coverage) : base(id, name, children, lambda, description, key, disabled)
        {
            // The setter also raises PropertyChanged, which has no subscribers during
            // construction.
            DiagnosticCoverage = coverage;
        }

        public override void AddChild(NodeBase node)
        {
            throw new InvalidOperationException("Cannot add children to a diagnosed node directly");
        }

        public override bool RemoveChild(NodeBase node)
        {
            throw new InvalidOperationException("Cannot remove children from a diagnosed node directly");
        }

        public void SetEventChild(NodeBase node)
        {
            // Replaces slot 0 in place, so the list keeps exactly two entries.
            _children[0] = node;
        }

        public void SetDiagnosticChild(NodeBase node)
        {
            _children[1] = node;
        }

        public override double ComputeLambdaRecursive(TreeContextModel context)
        {
            var eventLambda = EventNode.ComputeLambdaRecursive(context);
            var diagnosticLambda = DiagnosisNode.ComputeLambdaRecursive(context);
            var effectiveCoverage = DiagnosticCoverage;
            // A disabled diagnosis means no coverage, so Lambda falls back to the full event rate.
            if (DiagnosisNode.Disabled)
            {
                effectiveCoverage = 0;
            }
            // Example: event 1e-5, coverage 0.9, diagnosis 1e-4, mission time 1000 give 1e-6 +
            // 9e-7 = 1.9e-6. A disabled event child returns 0.0 here, which gives 0.
            Lambda = (eventLambda * (1.0 - effectiveCoverage)) + (eventLambda * effectiveCoverage * diagnosticLambda * context.MissionTime);
            return Disabled ? 0.0 : Lambda;
        }

        public override void ComputeLambda(TreeContextModel context)
        {
            // Unlike the conjunctive product, disabled children count as 0 here rather than 1.0.
            var eventLambda = EventNode.Disabled ? 0 : EventNode.Lambda;
            var diagnosticLambda = DiagnosisNode.Disabled ? 0 : DiagnosisNode.Lambda;
            var effectiveCoverage = DiagnosticCoverage;
            if(DiagnosisNode.Disabled)
            {
                effectiveCoverage = 0;
            }
            Lambda = (eventLambda * (1.0 - effectiveCoverage)) + (eventLambda * effectiveCoverage * diagnosticLambda * context.MissionTime);
        }

        public override event PropertyChangedEventHandler? PropertyChanged;
        public override void RaisePropChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }
}
