/*
 * View model for editing one disjunctive node, kept in step with that node in both directions. The
 * constructor copies the node's key, fit, type, description and disabled flag into local fields.
 * It then subscribes to the node's property and child-collection events to pull model changes, and
 * to its own PropertyChanged to push edits into AppDataModel. The _isModelUpdate flag stops
 * incoming model changes from being pushed back, and a property with a recorded validation error
 * is held locally instead of pushed. Commands are assigned from outside after construction, and
 * Detach stops listening to the node.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SafeTree.Infrastructure;
using SafeTree.Models;
using static SafeTree.Models.NodeBase;

namespace SafeTree.ViewModels
{
    public class DisjunctiveNodeInfoViewModel : INotifyPropertyChanged, INotifyDataErrorInfo, IViewModel
    {
        #region Fields 
        private readonly AppDataModel _context;

        private string _key;
        private double _fit;
        private NodeBase.NodeTypeEnum _type;
        private string _description;
        private bool _disabled;
        /// <summary>
        /// True only while a model change is being copied in; SendModelPropertyChange returns early
        /// while it is set, so model changes are not echoed back.
        /// </summary>
        private bool _isModelUpdate = false;
        #endregion

        #region public properties
        public string Key
        {
            get { return _key; }
            set
            {
                // Null becomes empty and outer spaces are cut before any check, so " B " is
                // handled as "B".
                value = value?.Trim() ?? string.Empty;
                if (_key?.Equals(value) == true)
                {
                    return;
                }
                // The node's own current key always passes, because KeyExists would report it as
                // taken. Otherwise an empty or duplicate key records an error. The value is still
                // stored and shown, but it is not pushed while the error stands, so the node keeps
                // its old key.
                if (Node.Key.Equals(value))
                {
                    ClearErrors("Key");
                }
                else if (string.IsNullOrEmpty(value))
                {
                    AddError("Key", "Key cannot be empty");
                }
                else if (_context.KeyExists(value))
                {
                    AddError("Key", "Key already exists");
                }
                else
                {
                    ClearErrors("Key");
                }
                _key = value;
                RaisePropChanged("Key");
            }
        }
        public double Fit
        {
            get { return _fit; }
            set
            {
                if (_fit == value)
                {
                    return;
                }
                // A negative fit records an error and is not pushed. A non-negative fit set
                // outside a model update reaches SendModelPropertyChange, which throws, so fit
                // changes are expected to come from the node.
                if(value < 0)
                {
                    AddError("Fit", "Expected positive value");
                }
                else
                {
                    ClearErrors("Fit");
                }
                _fit = value;
                RaisePropChanged("Fit");
            }
        }
        public NodeTypeEnum Type
        {
            get { return _type; }
            set
            {
                if (_type == value)
                {
                    return;
                }
                _type = value;
                RaisePropChanged("Type");
            }
        }
        /// <summary>
        /// Shared lookup of node types to display text, for type pickers.
        /// </summary>
        public static IReadOnlyDictionary<NodeTypeEnum, string> Types => NodeTypesEnumMap;
        public string Description
        {
            get { return _description; }
            set
            {
                if (_description?.Equals(value) == true)
                {
                    return;
                }
                _description = value;
                RaisePropChanged("Description");
            }
        }

        public bool Disabled
        {
            get { return _disabled; }
            set
            {
                if (_disabled == value)
                {
                    return;
                }
                _disabled = value;
                RaisePropChanged("Disabled");
            }
        }

        /// <summary>
        /// Asks the command each time it is read; false while no DeleteNodeCommand is assigned.
        /// </summary>
        public bool IsDeleteEnabled => DeleteNodeCommand?.CanExecute(Node) ?? false;

        public DelegateCommand AddChildCommand { get; set; }
        public DelegateCommand DeleteNodeCommand { get; set; }
        public DelegateCommand<NodeTypeEnum> ChangeTypeCommand { get; set; }
        public DisjunctiveNode Node { get; }

        #endregion

        #region INotifyDataErrorInfo
        /// <summary>
        /// One list per property that has an error, holding at most one message; a missing key
        /// means the property is valid.
        /// </summary>
        private readonly Dictionary<string, List<string>> _errors = new Dictionary<string, List<string>>();
        #endregion

        public DisjunctiveNodeInfoViewModel(AppDataModel context, DisjunctiveNode node)
        {
            _context = context;
            Node = node;
            _key = node.Key;
            _fit = node.Fit;
            _type = node.Type;
            // A null description is held as an empty string.
            _description = node.Description ?? string.Empty;
            _disabled = node.Disabled;

            node.PropertyChanged += ReceiveModelPropertyChange;
            node.CollectionChanged += ReceiveModelCollectionChange;
            // The view model listens to itself, so every RaisePropChanged call also runs
            // SendModelPropertyChange synchronously.
            this.PropertyChanged += SendModelPropertyChange;
        }

        public void Detach()
        {
            Node.PropertyChanged -= ReceiveModelPropertyChange;
            // Only the node subscriptions are removed; the view model's subscription to itself
            // stays in place.
            Node.CollectionChanged -= ReceiveModelCollectionChange;
        }

        /// <summary>
        /// A change in the child collection can change whether the node may be deleted. Without
        /// a DeleteNodeCommand there is nothing to re-query.
        /// </summary>
        private void ReceiveModelCollectionChange(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            _isModelUpdate = true;
            // No case in the push handler matches this name, so raising it only refreshes bindings
            // of IsDeleteEnabled.
            RaisePropChanged("IsDeleteEnabled");
            DeleteNodeCommand?.RaiseCanExecuteChanged();
            _isModelUpdate = false;
        }
        private void ReceiveModelPropertyChange(object sender, PropertyChangedEventArgs e)
        {
            _isModelUpdate = true;
            // Assigning through the setters reruns validation; for example, a key arriving from
            // the node equals Node.Key, so any standing key error is cleared. Model property names
            // are matched against this class's property names.
            var m = sender as DisjunctiveNode; 
            switch (e.PropertyName)
            {
                case nameof(Key):
                    Key = m.Key;
                    break;
                case nameof(Fit):
                    Fit = m.Fit;
                    break;
                case nameof(Type):
                    Type = m.Type;
                    break;
                case nameof(Description):
                    Description = m.Description;
                    break;
                case nameof(Disabled):
                    Disabled = m.Disabled;
                    break;
            }
            // Re-queried after every model property change, whatever its name.
            DeleteNodeCommand?.RaiseCanExecuteChanged();
            _isModelUpdate = false;
        }

        private void SendModelPropertyChange(object sender, PropertyChangedEventArgs e)
        {
            // GetErrors returns null only for a property without an entry. A null or empty name
            // yields a sequence instead, so such events are never pushed either.
            if (_isModelUpdate || !(GetErrors(e.PropertyName) is null))
            {
                return;
            }
            switch(e.PropertyName)
            {
                case nameof(Key):
                    _context.SetNodeKey(Node, Key);
                    break;
                case nameof(Fit):
                    // Reached when a non-negative fit is set outside a model update; a negative
                    // fit stops earlier at the error check.
                    throw new InvalidOperationException("Fit of a disjunctive node cannot be updated directly");
                case nameof(Type):
                    // The type change is handed to the command; with no command assigned, the new
                    // type stays only in this view model.
                    ChangeTypeCommand?.Execute(Type); 
                    break;
                case nameof(Description):
                    _context.SetNodeDescription(Node, Description);
                    break;
                case nameof(Disabled):
                    _context.SetNodeDisabled(Node, Disabled);
                    break;
            }
        }
        #region INotifyDataErrorInfo
        /// <summary>
        /// True while any property has an entry.
        /// </summary>
        public bool HasErrors => _errors.Count > 0;
        #endregion

        #region INotifyDataErrorInfo members
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;
        /// <summary>
        /// A null or empty name returns every message of every property, and an unknown name
        /// returns null, which SendModelPropertyChange treats as valid.
        /// </summary>
        public IEnumerable GetErrors(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                return _errors.SelectMany(x => x.Value);
            }
            else if(this._errors.ContainsKey(propertyName))
            {
                return this._errors[propertyName];
            }
            return null;
        }

        /// <summary>
        /// The new message replaces any earlier one, so only the current error is listed.
        /// </summary>
        protected void AddError(string propertyName, string error)
        {
            _errors[propertyName] = new List<string> { error };
            // Raised on every call, even when the same message is set again.
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }
        protected void ClearErrors(string propertyName)
        {
            // ErrorsChanged is raised only when an error was actually removed.
            if (_errors.ContainsKey(propertyName))
            {
                _errors.Remove(propertyName);
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            }
        }
        #endregion

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }
        #endregion
    }
}
