/*
 * Panel state for the current tree: its key, the mission time and a hierarchy of NodeGroup items
 * built from AppDataModel.TreeLinks. It validates edits in its setters and listens to its own
 * PropertyChanged to forward valid changes to the model. Model-driven updates run under
 * _isModelUpdate so they are not sent back. It listens to the model, its node collection and every
 * grouped node. When TreeLinks changes, it rebuilds the groups and those node subscriptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using SafeTree.Infrastructure;
using SafeTree.Models;

namespace SafeTree.ViewModels
{
    public class GlobalInfoViewModel : INotifyPropertyChanged, INotifyDataErrorInfo, IViewModel
    {
        private AppDataModel                  _context;
        /// <summary>
        /// Placeholder until the constructor replaces it with the model's trees.
        /// </summary>
        private NodeBase[]                    _trees = { new DisjunctiveNode() };
        private NodeBase                      _currentTree;
        private double                        _missionTime;
        private string                        _key;
        private List<NodeGroup>               _groups;
        private NodeGroup                     _currentGroup;
        private bool                          _isCircularReference;
		private bool                          _isModelUpdate;
		private readonly Dictionary<string, List<string>> _errors = new Dictionary<string, List<string>>();

        /// <summary>
        /// Copies the command parameter to the clipboard after casting it to string.
        /// </summary>
        public DelegateCommand        CopyKeyCommand { get; } = new DelegateCommand((x) => Clipboard.SetText((string) x));
        public NodeBase[]             Trees          => _trees;

        public NodeBase CurrentTree
        {
            get => _currentTree;
            private set
            {
                if (_currentTree == value)
                    return;

                _currentTree = value;

                RaisePropChanged(nameof(CurrentTree));
                // Refreshes Key from the new tree; because the value equals that tree's own key,
                // any earlier Key error is cleared.
                Key = CurrentTree.Key;
            }
        }

        public double MissionTime
        {
            get => _missionTime;
            set
            {
                if (_missionTime == value)
                    return;

                if (value < 0.0)
                    AddError(nameof(MissionTime), "Expected positive value");
                else
                    ClearErrors(nameof(MissionTime));

                _missionTime = value;
                RaisePropChanged(nameof(MissionTime));
            }
        }

        public string Key
        {
            get => _key;
            set
            {
                value = value?.Trim() ?? string.Empty;
                if (_key?.Equals(value) ?? false)
                    return;

                // The current tree's own key is accepted before KeyExists runs, since KeyExists
                // would otherwise flag it. Invalid values are stored but not forwarded.
                if (CurrentTree.Key.Equals(value))
                    ClearErrors(nameof(Key));
                else if (string.IsNullOrEmpty(value))
                    AddError(nameof(Key), "Key cannot be empty");
                else if (_context.KeyExists(value))
                    AddError(nameof(Key), "Key already exists");
                else
                    ClearErrors(nameof(Key));

                _key = value;
                RaisePropChanged(nameof(Key));
            }
        }

        public List<NodeGroup> Groups
        {
			get => _groups;
			set
			{
				if (_groups == value)
					return;

				_groups = value;
				RaisePropChanged(nameof(Groups));
			}
        }
        
        public DelegateCommand                    AddGroupCommand    { get; set; }

        public NodeGroup CurrentGroup
        {
            get => _currentGroup;
            set
            {
                if (_currentGroup == value)
                    return;

                _currentGroup = value;
                RaisePropChanged(nameof(CurrentGroup));
            }
        }
        
        public DelegateCommand<NodeBase>          RemoveGroupCommand { get; set; }
        /// <summary>
        /// Counts top-level groups only. It is raised by hand when TreeLinks rebuilds Groups,
        /// because nothing else announces it.
        /// </summary>
        public bool                               IsRemoveGroupEnabled => Groups.Count > 1;
        public DelegateCommand<NodeBase>          SelectGroupCommand { get; set; }

        public bool IsCircularReference
        {
            get => _isCircularReference;
            private set
            {   
                if (_isCircularReference == value)
                    return;

                _isCircularReference = value;
                RaisePropChanged(nameof(IsCircularReference));
            }
        }
        
        public GlobalInfoViewModel(AppDataModel data)
        {
            _context       = data;
            _trees         = data.Trees.ToArray();
            _currentTree   = _context.CurrentTree;
            _key           = _currentTree.Key;
            // The first group is taken as current, so construction needs at least one tree link.
            Groups         = _context.TreeLinks.Select(x => new NodeGroup(x)).ToList();
            _currentGroup  = _groups[0];
            _missionTime   = data.TreeContext.MissionTime;

            // These statics are shared by every NodeGroup, so each newly built view model replaces
            // the commands for all groups.
            NodeGroup.CopyKeyCommandStatic = CopyKeyCommand;
            NodeGroup.DuplicateCommandStatic = new DelegateCommand<NodeGroup>(x => _context.DuplicateTree(x.Node));

            data.PropertyChanged       += ReceiveModelPropertyChange;
            data.Nodes.CollectionChanged  += ReceiveModelCollectionChange;
            // Every node in every group is subscribed so that header text can follow key and fit
            // changes.
            foreach (var group in Groups)
            group.Traverse(x => { x.Node.PropertyChanged += ReceiveModelPropertyChange; });
            
            // Attached last, so nothing raised during construction reaches
            // SendModelPropertyChange.
            PropertyChanged += SendModelPropertyChange;
        }

        public void Detach()
        {
            _context.PropertyChanged -= ReceiveModelPropertyChange;
            _context.Nodes.CollectionChanged -= ReceiveModelCollectionChange;
            _context.CurrentTree.PropertyChanged -= ReceiveModelPropertyChange;
            foreach (var group in Groups)
            group.Traverse(x => { x.Node.PropertyChanged -= ReceiveModelPropertyChange; });
            
            PropertyChanged -= SendModelPropertyChange;
        }

        /// <summary>
        /// Searches depth-first, in pre-order, through each top-level group in turn; returns null
        /// when no group matches.
        /// </summary>
        private NodeGroup FindGroup(Func<NodeGroup, bool> test)
        {
            foreach (var group in Groups)
            {
                var res = group.FindFirst(test);
                if (res != null)
                    return res;
            }
            return null;
        }

        private void ReceiveModelCollectionChange(object sender, NotifyCollectionChangedEventArgs e)
        {
            _isModelUpdate = true;

            // Collection changes refresh only the current group's header, which includes the node
            // count. A current tree in no group has no header to refresh.
            CurrentGroup?.MaybeRaiseHeaderChanged(NodeGroup.ItemsProperty);

            _isModelUpdate = false;
        }

        private void ReceiveModelPropertyChange(object sender, PropertyChangedEventArgs e)
        {
            _isModelUpdate = true;

            if (sender is NodeBase node)
            {
                // Only the group wrapping the changed node refreshes, and only for properties its
                // header shows.
                FindGroup(x => ReferenceEquals(x.Node, node))?.MaybeRaiseHeaderChanged(e.PropertyName);
                
                if (e.PropertyName == nameof(NodeBase.Key) && ReferenceEquals(node, CurrentTree))
                    Key = node.Key;
            }

            if (sender is AppDataModel model)
            {
                switch (e.PropertyName)
                {
                    case nameof(AppDataModel.CurrentTree):
                        CurrentTree  = model.CurrentTree;
                        // Null when the new tree is in no group; unlike the TreeLinks case there
                        // is no fallback. Because this runs under _isModelUpdate,
                        // SelectGroupCommand is not executed.
                        CurrentGroup = FindGroup(x => ReferenceEquals(x.Node, CurrentTree));
                        break;
					case nameof(AppDataModel.TreeLinks):
						// Old node handlers are removed before rebuilding. Otherwise nodes from
						// the previous groups would keep calling this handler, and nodes that
						// appear again would be subscribed twice.
						foreach (var group in Groups)
						group.Traverse(x => { x.Node.PropertyChanged -= ReceiveModelPropertyChange; });
						Groups       = _context.TreeLinks.Select(x => new NodeGroup(x)).ToList();
                        // Falls back to the first group when the current tree is not found.
                        CurrentGroup = FindGroup(x => ReferenceEquals(x.Node, CurrentTree)) ?? Groups[0];
                        foreach (var group in Groups)
                        group.Traverse(x => { x.Node.PropertyChanged += ReceiveModelPropertyChange; });
						RaisePropChanged(nameof(IsRemoveGroupEnabled));
                        break;
                    case nameof(AppDataModel.TreeContext):
                        MissionTime = _context.TreeContext.MissionTime;
                        break;
                }
            }

            _isModelUpdate = false;
        }

        private void SendModelPropertyChange(object sender, PropertyChangedEventArgs e)
        {
            // Changes made while applying the model are dropped here, so a group selected from the
            // model does not run SelectGroupCommand again.
            if (_isModelUpdate)
                return;
            if (GetErrors(e.PropertyName) != null)
                return;

            switch (e.PropertyName)
            {
                case nameof(CurrentGroup):
                    // A user's group selection becomes a selection of that group's node through
                    // the command.
                    SelectGroupCommand?.Execute(CurrentGroup.Node);
                    break;
                case nameof(Key):
                    // Renames the current tree, not the selected group's node.
                    _context.SetNodeKey(CurrentTree, Key);
                    break;
                case nameof(MissionTime):
                    _context.SetMissionTime(MissionTime);
                    break;
            }
        }

        #region Validation

        public bool HasErrors => _errors.Count > 0;
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public IEnumerable GetErrors(string propertyName)
        {
            // Validation matches the end-point panel: one message per property, and null when a
            // property is valid.
            if (string.IsNullOrEmpty(propertyName))
                return _errors.SelectMany(x => x.Value);

            return _errors.ContainsKey(propertyName) ? _errors[propertyName] : null;
        }

        protected void AddError(string propertyName, string error)
        {
            _errors[propertyName] = new List<string> { error };
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }

        protected void ClearErrors(string propertyName)
        {
            if (_errors.ContainsKey(propertyName))
            {
                _errors.Remove(propertyName);
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            }
        }

        #endregion Validation
        
        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropChanged(string propName)
        {
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
		#endregion
    }
}
