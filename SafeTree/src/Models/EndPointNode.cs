/*
 * Models a leaf node that carries its own Lambda; for the linked-tree kind, that Lambda is copied
 * from the stored Lambda of the node held in Link. MessagePack skips Link and writes only the
 * linked node's Key, through SerializedLink. It also writes the end type and the source id.
 */
using System;
using System.Collections.Generic;

namespace SafeTree.Models
{
    using System.ComponentModel;
    using System.Reflection;
    using MessagePack;

    [MessagePackObject]
    public class EndPointNode : NodeBase
    {
        object _link;

        [NonSerialized]
        private static Dictionary<string, PropertyInfo> _properties;

        [IgnoreMember]
        public object Link
        {
            get { return _link; }
            set
            {
                _link = value; RaisePropChanged("Link");
            }
        }
        public enum EndPointTypeEnum
        {
            Normal,
            LinkedTree,
            Software,

            FmeaSink
        }

        /// <summary>
        /// Marks FmeaSourceId as having no source; it is also the field's initial value.
        /// </summary>
        public const int SourceId_NoId = -1;

        EndPointTypeEnum _endType;
        [Key(8)]
        public EndPointTypeEnum EndType
        {
            get { return this._endType; }
            set
            {
                _endType = value;
                RaisePropChanged("EndType");
            }
        }

        [IgnoreMember]
        public override NodeTypeEnum Type => NodeTypeEnum.EndPoint;

        /// <summary>
        /// Yields null when Link is null or is not a NodeBase.
        /// </summary>
        [Key(7)]
        public string SerializedLink => (Link as NodeBase)?.Key;

        [Key(9)]
        public int FmeaSourceId
        {
            get { return _fmeaSourceId; }
            set
            {
                // Equal values return early, so no change event is raised.
                if (_fmeaSourceId == value)
                {
                    return;
                }
                _fmeaSourceId = value;
                RaisePropChanged("FmeaSourceId");
            }
        }
        private int _fmeaSourceId = SourceId_NoId;

        protected override Dictionary<string, PropertyInfo> Properties { get; set; } = _properties;

        /// <summary>
        /// Display labels for each end type.
        /// </summary>
        public static IReadOnlyDictionary<EndPointTypeEnum, string> EndPointTypeEnumMap = new Dictionary<EndPointTypeEnum, string>()
        {
            { EndPointTypeEnum.Normal, "Normal" },
            { EndPointTypeEnum.LinkedTree, "Linked Tree" },
            { EndPointTypeEnum.Software, "Software" },
            { EndPointTypeEnum.FmeaSink, "FMEA Sink" },
        };

        public EndPointNode() { }

        /// <summary>
        /// Replaces the children that the base constructor copied with an empty list, so the end
        /// point keeps no children.
        /// </summary>
        public EndPointNode(NodeBase node) : base(node)
        {
            _children = new List<NodeBase>();
        }

        /// <summary>
        /// Link receives the link string as is, not a node, so SerializedLink yields null until
        /// Link is set to a NodeBase.
        /// </summary>
        [SerializationConstructor]
        public EndPointNode(
            int id, string name, IReadOnlyList<NodeBase> children,   double lambda, string description, string key, bool disabled,
            string link,  EndPointTypeEnum endType) : base( id, name, children, lambda, description, key, disabled)
        {
            this.Link = link;
            EndType = endType;
        }

        /// <summary>
        /// Copies the linked node's stored Lambda rather than recomputing it, so the linked tree
        /// must already be computed. Other end types keep their own Lambda. A disabled end point
        /// returns 0 but keeps its Lambda.
        /// </summary>
        public override double ComputeLambdaRecursive(TreeContextModel context)
        {
            if (this.EndType == EndPointTypeEnum.LinkedTree && (this.Link != null))
            {
                Lambda = (this.Link as NodeBase).Lambda;
            }

            return this.Disabled ? 0 : this.Lambda;
        }

        /// <summary>
        /// Does the same link copy as ComputeLambdaRecursive, without a return value.
        /// </summary>
        public override void ComputeLambda(TreeContextModel context)
        {
            if (this.EndType == EndPointTypeEnum.LinkedTree && (this.Link != null))
            {
                Lambda = (this.Link as NodeBase).Lambda;
            }
        }


        public override event PropertyChangedEventHandler PropertyChanged;
        public override void RaisePropChanged(string propName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
    }
}
