/*
 * Holds the state every tree node shares: id, name, Lambda, description, key, disabled flag and
 * the parent and child links. It adds change notification, per-property validation errors and
 * access to properties by name. Subclasses supply the node type, the Lambda computation, the
 * property table and the PropertyChanged event. The Union tags let MessagePack write and read any
 * subclass through a NodeBase reference. AddChild, RemoveChild and ReplaceNode edit child lists
 * and raise CollectionChanged. Traverse walks nodes depth first, and CloneDownward uses it to copy
 * a subtree.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using MessagePack;
using MessagePack.Formatters;
using SafeTree.Infrastructure;


namespace SafeTree.Models
{
    /// <summary>
    /// Union tags are written into the data to choose the subclass when reading, so changing a
    /// number breaks data written earlier. Base keys run 0 to 6, and subclasses continue from 7.
    /// </summary>
    [MessagePackObject]
    [Union(0, typeof(DisjunctiveNode))]
    [Union(1, typeof(DiagnosedNode))]
    [Union(2, typeof(EndPointNode))]
    [Union(3, typeof(ConjunctiveNode))]
    public abstract class NodeBase : INotifyPropertyChanged, INotifyDataErrorInfo,
        INotifyCollectionChanged,
        IPropertyGetSet
    {

        public enum NodeTypeEnum
        {
            Disjunctive,
            Diagnosed,
            EndPoint,
            Conjunctive
        }

        /// <summary>
        /// Display labels for each node type; disjunctive shows as Or and conjunctive as And.
        /// </summary>
        public static IReadOnlyDictionary<NodeTypeEnum, string> NodeTypesEnumMap = new Dictionary<NodeTypeEnum, string>
        {
            { NodeTypeEnum.Disjunctive, "Or" },
            { NodeTypeEnum.Conjunctive, "And" },
            { NodeTypeEnum.Diagnosed, "Diagnosed" },
            { NodeTypeEnum.EndPoint, "End Point" },
        };


        [IgnoreMember]
        public abstract NodeTypeEnum Type { get; }


        /// <summary>
        /// Recomputes Lambda over the subtree and returns the value the parent adds;
        /// DisjunctiveNode and EndPointNode return 0 when disabled.
        /// </summary>
        public abstract double ComputeLambdaRecursive(TreeContextModel context);
        /// <summary>
        /// Updates Lambda from children or links that are already computed, without descending.
        /// </summary>
        public abstract void ComputeLambda(TreeContextModel context);

        #region ###################################################################################################### PropGetSet

        protected abstract Dictionary<string, PropertyInfo> Properties { get; set; }

        #endregion


        #region ###################################################################################################### INotifyPropertyChanged Members

        public abstract event PropertyChangedEventHandler PropertyChanged;

        public abstract void RaisePropChanged(string propName);

        #endregion


        #region ###################################################################################################### Properties


        #region ###################################################################################################### Children / Parent
        /// <summary>
        /// Initialized here, so subclass constructors that do not replace it start with an empty
        /// list.
        /// </summary>
        protected List<NodeBase> _children = new List<NodeBase>();

        /// <summary>
        /// Read-only view over _children, so callers see the changes made through the child
        /// methods.
        /// </summary>
        [Key(2)]
        public IReadOnlyList<NodeBase> Children => _children;

        protected NodeBase _parent;
        [IgnoreMember]
        public NodeBase Parent
        {
            get { return _parent; }
            set
            {
                _parent = value;
                RaisePropChanged("Parent");
            }
        }
        #endregion

        protected int _id;
        [Key(0)]
        public int Id
        {
            get { return _id; }
            set
            {
                _id = value;
                RaisePropChanged("Id");
            }
        }


        protected string _name;
        [Key(1)]
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                RaisePropChanged("Name");
            }
        }

        protected double _lambda;
        [Key(3)]
        public double Lambda
        {
            get { return _lambda; }
            set
            {
                _lambda = value;
                RaisePropChanged("Lambda");
                RaisePropChanged("Fit");
            }
        }
        protected string _description;
        [Key(4)]
        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                RaisePropChanged("Description");
            }
        }
        protected string _key;
        [Key(5)]
        public string Key
        {
            get { return _key; }
            set
            {
                _key = value;
                RaisePropChanged("Key");
            }
        }

        protected bool _disabled;
        [Key(6)]
        public bool Disabled
        {
            get { return this._disabled; }
            set
            {
                this._disabled = value;
                RaisePropChanged("Disabled");
            }
        }

        /// <summary>
        /// Scales Lambda by 1e9 and back. For example, Lambda 2e-9 reads as Fit 2, and setting Fit
        /// 5 stores Lambda 5e-9. The Lambda setter already raises Fit, so this setter raises it a
        /// second time.
        /// </summary>
        [IgnoreMember]
        public double Fit
        {
            get { return Lambda * 1e9; }
            set
            {
                Lambda = value / 1e9;
                RaisePropChanged("Fit");
            }
        }

        #endregion


        #region ###################################################################################################### Constructors

        protected NodeBase()
        {
            // Properties is abstract, so this reaches the subclass property, whose initializer has
            // already run.
            InitPropertyGetSetInterface(this);
        }

        /// <summary>
        /// Copies fields directly, so no change events fire. The new list holds the same child
        /// instances, whose Parent still points to the source node.
        /// </summary>
        protected NodeBase(NodeBase node) : this()
        {
            _id = node.Id;
            _name = node.Name;
            _parent = node.Parent;
            _children = node.Children != null ? new List<NodeBase>(node.Children) : _children;

            _lambda = node.Lambda;
            _description = node.Description;
            _key = node.Key;

            _disabled = node.Disabled;
        }

        protected NodeBase(int id, string name, NodeBase parent, IReadOnlyList<NodeBase> children, double lambda, string description, string key, bool disabled) : this()
        {
            _id = id;
            _name = name;
            _parent = parent;
            this._children = children != null ? new List<NodeBase>(children) : this._children;

            _lambda = lambda;
            _description = description;
            _key = key;

            _disabled = disabled;
        }


        /// <summary>
        /// Parent is not serialized, so it is null after reading, and these constructors do not
        /// restore the children's Parent links.
        /// </summary>
        [SerializationConstructor]
        protected NodeBase(int id, string name, 
            IReadOnlyList<NodeBase> children,
            double lambda, string description, string key, bool disabled)
            : this(id, name, null, children, lambda, description, key, disabled)
        {
        }
        #endregion


        #region ###################################################################################################### Methods
        /// <summary>
        /// Sets Parent before adding, so CollectionChanged handlers already see the link. The node
        /// is not taken out of any earlier parent's list.
        /// </summary>
        public virtual void AddChild(NodeBase node)
        {
            node.Parent = this;
            _children.Add(node);
            CollectionChanged?.Invoke(this, new(NotifyCollectionChangedAction.Add, node));
        }

        /// <summary>
        /// Returns false without an event when node is absent; the removed node keeps its Parent.
        /// </summary>
        public virtual bool RemoveChild(NodeBase node)
        {
            if (_children.Remove(node))
            {
                CollectionChanged?.Invoke(this, new(NotifyCollectionChangedAction.Remove, node));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Puts node at old's position. The new node's Parent is not set here, and old keeps its
        /// own.
        /// </summary>
        public virtual bool ReplaceNode(NodeBase old, NodeBase node)
        {
            var index = _children.IndexOf(old);
            if (index < 0)
            {
                return false;
            }

            _children[index] = node;
            CollectionChanged?.Invoke(this, new(NotifyCollectionChangedAction.Replace, node, old));

            return true;
        }

        /// <summary>
        /// Counts this node and every descendant; a disjunctive node holding only its end point
        /// gives 2.
        /// </summary>
        public int GetNodeCount()
        {
            var count = 0;
            Traverse(_ => { count++; });
            return count;
        }

        /// <summary>
        /// Visits in preorder, this node before its children, passing the same param to every call.
        /// Recursion depth grows with tree height.
        /// </summary>
        public void Traverse<T>(Action<NodeBase, T> map, T param)
        {
            map(this, param);
            foreach (var child in Children)
            {
                child.Traverse(map, param);
            }
        }

        public void Traverse(Action<NodeBase> map)
        {
            map(this);
            foreach (var child in Children)
            {
                child.Traverse(map);
            }
        }

        /// <summary>
        /// Follows Parent links up until one is null and returns that node, or returns this node
        /// when it has no parent.
        /// </summary>
        public NodeBase FindTop()
        {
            var node = this;
            while (node.Parent != null)
            {
                node = node.Parent;
            }

            return node;
        }

        #region ###################################################################################################### Clone

        /// <summary>
        /// Makes a shallow copy of the root, then runs Traverse over the copy. Each visited node
        /// swaps its inherited child list for shallow clones of those children, parented to itself.
        /// Traverse reads Children after the callback, so it descends into the new clones. For
        /// example, A with child B with child C gives A', then B' under A', then C' under B'. Other
        /// reference fields, such as the error dictionary and Link, stay shared with the originals.
        /// </summary>
        public virtual NodeBase CloneDownward()
        {
            var node = this.MemberwiseClone() as NodeBase;

            node.Parent = null;
            node.Traverse(n =>
            {
                var orig = n.Children;
                n._children = new List<NodeBase>();
                for (var i=0; i < orig.Count; i++)
                {
                    n._children.Add(orig[i].MemberwiseClone() as NodeBase);
                    n._children[i].Parent = n;
                };
            });

            return node;
        }
        #endregion

        #endregion

        #region ###################################################################################################### PropertyGetSet Compliance

        /// <summary>
        /// Collects public instance properties that have both a getter and a setter, so read-only
        /// ones such as Children, Type and HasErrors are left out.
        /// </summary>
        private static void InitPropertyGetSetInterface(NodeBase @this)
        {
            if (@this.Properties == null)
            {
                @this.Properties = new Dictionary<string, PropertyInfo>();
                var props =
                    @this.GetType()
                        .GetProperties(BindingFlags.Instance | BindingFlags.Public);
                foreach (var p in props)
                {
                    if (p.CanRead && p.CanWrite)
                    {
                        @this.Properties.Add(p.Name, p);
                    }
                }
            }
        }

        /// <summary>
        /// Goes through the property setter, so its change events fire. An unknown name makes the
        /// dictionary throw KeyNotFoundException.
        /// </summary>
        public void SetProperty(string field, object value)
        {
            Properties[field].SetValue(this, value);
        }

        public object GetProperty(string field)
        {
            return Properties[field].GetValue(this);
        }

        /// <summary>
        /// Sets the property to a default chosen by its type. String gets an empty string, other
        /// classes get null, and bool, int, double and float get false or 0. Nullable types get
        /// null, and other value types get the result of a parameterless constructor. Other
        /// primitives throw NotImplementedException. For example, clearing Lambda stores 0.0
        /// through its setter, which also raises Fit.
        /// </summary>
        public void ClearProperty(string field)
        {
            var t = Properties[field].PropertyType;
            object @default = null;
            if (t.IsClass)
            {
                if (t == typeof(string))
                {
                    @default = string.Empty;
                }
                else
                {
                    @default = null;
                }
            }
            else if (t.IsPrimitive)
            {
                if (t == typeof(bool))
                {
                    @default = false;
                }
                else if (t == typeof(int))
                {
                    @default = 0;
                }
                else if (t == typeof(double))
                {
                    @default = (double)0;
                }
                else if (t == typeof(float))
                {
                    @default = (float)0;
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
            else if (t.IsValueType)
            {
                if (Nullable.GetUnderlyingType(t) != null)
                {
                    @default = null;
                }
                else
                {
                    @default = t.GetConstructor(System.Type.EmptyTypes).Invoke(null);
                }
            }
            else
            {
                throw new NotImplementedException();
            }

            Properties[field].SetValue(this, @default);
        }
        #endregion

        #region ###################################################################################################### Validation
        /// <summary>
        /// Error lists per property; a key exists only while its list has at least one message.
        /// </summary>
        private readonly Dictionary<string, List<string>> _errors = new Dictionary<string, List<string>>();
        [IgnoreMember]
        public bool HasErrors => _errors.Count > 0;

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// A null or empty name returns every message across all properties; a name without errors
        /// returns null.
        /// </summary>
        public IEnumerable GetErrors(string? propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                return _errors.SelectMany(x => x.Value);

            }
            if (_errors.ContainsKey(propertyName))
            {
                return _errors[propertyName];
            }

            return null;
        }

        /// <summary>
        /// Appends to the property's list, creating it on the first error, and raises ErrorsChanged
        /// on each call, duplicates included.
        /// </summary>
        protected void AddError(string propertyName, string error)
        {
            if (_errors.ContainsKey(propertyName))
            {
                _errors[propertyName].Add(error);
            }
            else
            {
                _errors.Add(propertyName, new() { error });
            }
            ErrorsChanged?.Invoke(this, new(propertyName));
        }
        /// <summary>
        /// Drops all messages for the property at once and raises ErrorsChanged only when there
        /// were some.
        /// </summary>
        protected void ClearErrors(string propertyName)
        {
            if (_errors.ContainsKey(propertyName))
            {
                _errors.Remove(propertyName);
                ErrorsChanged?.Invoke(this, new(propertyName));
            }
        }

        #endregion
        #region ###################################################################################################### Collection event

        /// <summary>
        /// Raised by AddChild, RemoveChild and ReplaceNode with the single affected node.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;
        #endregion



    }
}
