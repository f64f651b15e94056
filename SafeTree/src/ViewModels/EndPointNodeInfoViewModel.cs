/*
 * Edit panel state for one end-point node, kept in step with the node in both directions. Fields
 * are seeded from the node, and user edits then go through validating setters that raise
 * PropertyChanged. The instance listens to its own event and forwards each change to AppDataModel
 * setters, unless the property has a recorded error or the change came from the model. Changes on
 * the node and on AppDataModel come back in through handlers that set _isModelUpdate first, so the
 * events they cause are not sent back. Detach removes the handlers on the node and the model.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using SafeTree.Infrastructure;
using SafeTree.Models;
using SafeTree.Support;

namespace SafeTree.ViewModels
{
    public class EndPointNodeInfoViewModel : INotifyPropertyChanged, INotifyDataErrorInfo, IViewModel
    {
        private readonly AppDataModel                         _context;
        /// <summary>
        /// Each property maps to a list that holds at most one message, because AddError replaces
        /// the list rather than appending to it.
        /// </summary>
        private readonly Dictionary<string, List<string>>     _errors = new Dictionary<string, List<string>>();
        private          string                               _key;
        private          double                               _fit;
        private          NodeBase.NodeTypeEnum                _type;
        private          string                               _description;
        private          bool                                 _disabled;
        private          EndPointNode.EndPointTypeEnum        _endType;
        private          object                               _link;
        private          string                               _linkString;
        private          int                                  _selectedFmeaItemIndex;
        private          int                                  _selectedFmeaItemId;
        /// <summary>
        /// True while node or model changes are being applied, so SendModelPropertyChange ignores
        /// the events they raise and nothing echoes back to the model.
        /// </summary>
        private          bool                                 _isModelUpdate;
        /// <summary>
        /// Ids kept parallel to FmeaItemNames: index i in one array matches index i in the other.
        /// </summary>
        private          int[]                                _fmeaItemIds = Array.Empty<int>();

        public string Key
        {
            get => _key;
            set
            {
                // Input is trimmed and null becomes empty, so " A " and "A" count as the same key.
                value = value?.Trim() ?? string.Empty;
                if (_key?.Equals(value) ?? false)
                    return;
                
                // The node's own key is accepted first, because KeyExists would report it as
                // taken. An invalid value is still stored and raised, but the recorded error keeps
                // SendModelPropertyChange from pushing it.
                if (Node.Key.Equals(value))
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
		
		public double Fit
		{
			get => _fit;
			set
			{
				if (_fit == value)
					return;

                // Zero passes and only negatives are flagged; as with Key, the value is stored
                // either way.
                if (value < 0.0)
                    AddError(nameof(Fit), "Expected positive value");
                else
                    ClearErrors(nameof(Fit));
				
				_fit = value;
				RaisePropChanged(nameof(Fit));
			}
		}
		
        public NodeBase.NodeTypeEnum Type
		{
            get => _type;
			set
			{
				if (_type == value)
					return;
				
				_type = value;
				RaisePropChanged(nameof(Type));
			}
		}

		public string Description
		{
			get => _description;
			set
			{
                if (_description?.Equals(value) ?? false)
                    return;
				
				_description = value;
				RaisePropChanged(nameof(Description));
			}
		}
		
		public bool Disabled
		{
			get => _disabled;
			set
			{
				if (_disabled == value)
					return;
				
				_disabled = value;
				RaisePropChanged(nameof(Disabled));
                // IsFitEditable reads Disabled, so bindings to it are refreshed too.
                RaisePropChanged(nameof(IsFitEditable));
			}
		}
		
		public EndPointNode.EndPointTypeEnum EndType
		{
			get => _endType;
			set
			{
				if (_endType == value)
					return;
				
				_endType = value;
				RaisePropChanged(nameof(EndType));
                // Every derived flag that reads EndType is re-raised.
                RaisePropChanged(nameof(IsLinkEnabled));
                RaisePropChanged(nameof(IsFitEditable));
                RaisePropChanged(nameof(IsDescriptionEditable));
                RaisePropChanged(nameof(IsViewButtonEnabled));
                RaisePropChanged(nameof(IsFmeaSink));
			}
		}

		public object Link
		{
			get => _link;
			set
			{
				// Reference comparison, so a different object with the same key still counts as a
				// change.
				if (_link == value)
					return;
				
				_link = value;
				RaisePropChanged(nameof(Link));
				// Derives the text from the linked node's key, or empty when Link is not a
				// NodeBase, and this runs the LinkString checks. When called from the model
				// handler this happens under _isModelUpdate, so the resulting event is not
				// forwarded.
				LinkString = (Link as NodeBase)?.Key ?? string.Empty;
			}
		}
		
		public static IReadOnlyDictionary<NodeBase.NodeTypeEnum, string> Types
	        => NodeBase.NodeTypesEnumMap;
		public static IReadOnlyDictionary<EndPointNode.EndPointTypeEnum, string> EndTypes
	        => EndPointNode.EndPointTypeEnumMap;
		
        public EndPointNode Node { get; }
		public bool IsLinkEnabled => EndType == EndPointNode.EndPointTypeEnum.LinkedTree;
		/// <summary>
		/// Fit is editable only for an enabled end point that is neither a linked tree, software
		/// nor an FMEA sink.
		/// </summary>
		public bool IsFitEditable => !IsLinkEnabled && !Disabled && EndType != EndPointNode.EndPointTypeEnum.Software && EndType != EndPointNode.EndPointTypeEnum.FmeaSink;

		public string LinkString
		{
			get => _linkString;
			set
			{
                value = value?.Trim() ?? string.Empty;
				// Same trimming as Key; an unchanged value returns before any check or event.
				if (_linkString?.Equals(value) ?? false)
					return;
                
                // Checks run in order: the key exists, it is not the current tree, no other link
                // uses it, and the tree does not link back to this one. Only the first failure is
                // recorded.
                if (!string.IsNullOrEmpty(value))
                {
                    if (!_context.KeyExists(value))
                        AddError(nameof(LinkString), "Key does not exist");
                    else if (value.Equals(_context.CurrentTree.Key))
                        AddError(nameof(LinkString), "Key cannot reference current tree");
                    else if (!_context.IsValidLink(Node, value))
                        AddError(nameof(LinkString), "The key is already referenced - trees must be uniquely linked");
                    else if (_context.IsCircularReference(Node, _context.Nodes[value]))
                        AddError(nameof(LinkString), "Circular reference - the tree links back to this tree");
                    else
                        ClearErrors(nameof(LinkString));
                }
                else
                {
                    ClearErrors(nameof(LinkString));
			        // With no link, Fit is reset to zero. Once the handlers are attached and no
			        // model update is running, this also reaches SetEndPointFit.
			        Fit = 0.0;
                }

                // The value is stored even when a check failed; the error then stops
                // SendModelPropertyChange from calling SetEndPointLink.
                _linkString = value;
                RaisePropChanged(nameof(LinkString));
                RaisePropChanged(nameof(IsViewButtonEnabled));
            }
        }
		
        /// <summary>
        /// False when no delete command has been assigned.
        /// </summary>
        public bool IsDeleteEnabled => DeleteNodeCommand?.CanExecute(Node) ?? false;

		public DelegateCommand DeleteNodeCommand { get; set; }
        public bool IsDescriptionEditable { get => EndType != EndPointNode.EndPointTypeEnum.LinkedTree && EndType != EndPointNode.EndPointTypeEnum.FmeaSink; }
        /// <summary>
        /// GetErrors returns null when a property has no errors, so null means valid. A view needs a
        /// linked tree.
        /// </summary>
        public bool IsViewButtonEnabled => IsLinkEnabled && Link != null && GetErrors(nameof(LinkString)) == null;
        public DelegateCommand<NodeBase.NodeTypeEnum> ChangeTypeCommand { get; set; }
        public DelegateCommand ViewCommand { get; set; }

		public bool IsFmeaSink => EndType == EndPointNode.EndPointTypeEnum.FmeaSink;
		public int SelectedFmeaItemId { get => _selectedFmeaItemId;
                                        set
                                        {
                                            if (_selectedFmeaItemId == value)
                                                return;
                            				
                                            _selectedFmeaItemId = value;
                                            // Array.IndexOf gives -1 for an id not in the list,
                                            // and SelectedFmeaItemName then reports "*INVALID*".
                                            _selectedFmeaItemIndex = Array.IndexOf(_fmeaItemIds, value);
                                            RaisePropChanged(nameof(SelectedFmeaItemId));
                                            RaisePropChanged(nameof(SelectedFmeaItemIndex));
                                            RaisePropChanged(nameof(SelectedFmeaItemName));
                                        }
                                    }
		public int SelectedFmeaItemIndex
		{
			get => _selectedFmeaItemIndex;
			set
			{
				if (_selectedFmeaItemIndex == value)
					return;
				
				_selectedFmeaItemIndex = value;
				// An index outside the list maps to EndPointNode.SourceId_NoId. Both setters raise
				// SelectedFmeaItemId, so either path reaches SetEndPointFmeaItemId.
				_selectedFmeaItemId = _fmeaItemIds.ItemOrDefault(value, EndPointNode.SourceId_NoId);
				RaisePropChanged(nameof(SelectedFmeaItemIndex));
				RaisePropChanged(nameof(SelectedFmeaItemName));
				RaisePropChanged(nameof(SelectedFmeaItemId));
			}
		}
		
		public string SelectedFmeaItemName => FmeaItemNames.ItemOrDefault(SelectedFmeaItemIndex, "*INVALID*");

		public string[] FmeaItemNames { get; private set; } = Array.Empty<string>();

		/// <summary>
		/// Rebuilds both arrays and reselects the node's current source by writing fields directly,
		/// so no setter logic runs; the events raised afterwards refresh bindings. It runs under
		/// _isModelUpdate, so the raised SelectedFmeaItemId is not sent back.
		/// </summary>
		private void UpdateFmeaItems()
		{
            // SortedFmeaNameIdPair is read once for names and once for ids, and the two arrays are
            // treated as aligned by position.
            FmeaItemNames = _context.SortedFmeaNameIdPair.Select(x => x.Name).ToArray();
            _fmeaItemIds = _context.SortedFmeaNameIdPair.Select(x => x.Id).ToArray();
            _selectedFmeaItemId = Node.FmeaSourceId;
            _selectedFmeaItemIndex = Array.FindIndex(_fmeaItemIds, x => x == _selectedFmeaItemId);
            RaisePropChanged(nameof(FmeaItemNames));
            RaisePropChanged(nameof(SelectedFmeaItemIndex));
            RaisePropChanged(nameof(SelectedFmeaItemName));
            RaisePropChanged(nameof(SelectedFmeaItemId));
		}

        /// <summary>
        /// Most fields are written directly, so no validation or event runs for them. Link and
        /// SelectedFmeaItemId go through their setters so that LinkString and the selected index
        /// are derived.
        /// </summary>
        public EndPointNodeInfoViewModel(AppDataModel context, EndPointNode node)
        {
            _context = context;
            Node     = node;
            
            _key         = node.Key;
            _fit         = node.Fit;
            _type        = node.Type;
            _description = node.Description ?? string.Empty;
            _disabled    = node.Disabled;
            _endType     = node.EndType;
            Link         = node.Link;

            FmeaItemNames = _context.SortedFmeaNameIdPair.Select(x => x.Name).ToArray();
            _fmeaItemIds = _context.SortedFmeaNameIdPair.Select(x => x.Id).ToArray();
            SelectedFmeaItemId = node.FmeaSourceId;
            
            // Handlers are attached last: the setter calls above raise PropertyChanged before
            // SendModelPropertyChange listens, so nothing is written back to the model during
            // construction.
            node.PropertyChanged    += ReceiveModelPropertyChange;
            context.PropertyChanged += ReceiveAppDataModelPropertyChange;
            PropertyChanged         += SendModelPropertyChange;
        }

        /// <summary>
        /// Removes the node and model handlers so neither keeps calling this instance; the
        /// subscription to its own PropertyChanged stays.
        /// </summary>
        public void Detach()
        {
            Node.PropertyChanged -= ReceiveModelPropertyChange;
            _context.PropertyChanged -= ReceiveAppDataModelPropertyChange;
        }

        private void ReceiveModelCollectionChange(object sender, NotifyCollectionChangedEventArgs e)
        {
            _isModelUpdate = true;

            _isModelUpdate = false;
        }

        private void ReceiveModelPropertyChange(object sender, PropertyChangedEventArgs e)
        {
            _isModelUpdate = true;
            
            // Each case assigns through the property setter, so validation runs again and the
            // equality guards drop unchanged values.
            var node = sender as EndPointNode;
            switch (e.PropertyName)
            {
                case nameof(EndPointNode.Key):
                    Key = node.Key;
                    break;
                
                case nameof(EndPointNode.Fit):
                    Fit = node.Fit;
                    break;
                
                case nameof(EndPointNode.Type):
                    Type = node.Type;
                    break;
                
                case nameof(EndPointNode.Description):
                    Description = node.Description;
                    break;
                
                case nameof(EndPointNode.Disabled):
                    Disabled = node.Disabled;
                    break;
                
                case nameof(EndPointNode.EndType):
                    EndType = node.EndType;
                    break;
                
                case nameof(EndPointNode.Link):
                    Link = node.Link;
                    break;
            }
            // Delete availability is re-queried after every node property change, whatever the
            // property, when a delete command has been assigned.
            DeleteNodeCommand?.RaiseCanExecuteChanged();
            
            _isModelUpdate = false;
        }

        private void SendModelPropertyChange(object sender, PropertyChangedEventArgs e)
        {
            if (_isModelUpdate)
                return;
            // A recorded error for the property blocks the write, so a key, fit or link that
            // failed its setter checks is not passed to the model.
            if (GetErrors(e.PropertyName) != null)
                return;
            
            switch (e.PropertyName)
            {
                case nameof(Key):
                    _context.SetNodeKey(Node, Key);
                    break;
                case nameof(Fit):
                    _context.SetEndPointFit(Node, Fit);
                    break;
                case nameof(Type):
                    // A type change goes through the command rather than a model setter, and
                    // nothing happens if no command is assigned.
                    ChangeTypeCommand?.Execute(Type);
                    break;                
                case nameof(Description):
                    _context.SetNodeDescription(Node, Description);
                    break;
                case nameof(Disabled):
                    _context.SetNodeDisabled(Node, Disabled);
                    break;
                case nameof(EndType):
                    _context.SetEndPointType(Node, EndType);

                    // Switching to a linked tree reapplies the remembered link text. Clearing
                    // _linkString first defeats the setter's equality guard, so the checks run
                    // again and, if they pass, SetEndPointLink is called. For example, with "T2"
                    // remembered, the setter sees "" change to "T2" and raises LinkString.
                    if (EndType == EndPointNode.EndPointTypeEnum.LinkedTree)
                    {
                        var linkString = _linkString;
                        _linkString = string.Empty;
                        LinkString  = linkString;
                    }

                    break;
                case nameof(Link):
                    // Link is assigned only in the model handler, whose events return early above,
                    // and in the constructor before this handler is attached; any other assignment
                    // that reaches here throws.
                    throw new InvalidOperationException("Link should be updated through LinkString");
                case nameof(LinkString):
                    _context.SetEndPointLink(Node, _linkString);
                    break;
				case nameof(SelectedFmeaItemId):
					_context.SetEndPointFmeaItemId(Node, SelectedFmeaItemId);
					break;
            }
        }
		
		private void ReceiveAppDataModelPropertyChange(object sender, PropertyChangedEventArgs e)
		{
			_isModelUpdate = true;

			if (e.PropertyName == nameof(AppDataModel.FmeaItems))
				UpdateFmeaItems();
			
			_isModelUpdate = false;
		}
		
		#region Validation

        public bool HasErrors => _errors.Count > 0;
        public event          EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public IEnumerable GetErrors(string propertyName)
        {
            // A null or empty name returns every message for all properties, which
            // INotifyDataErrorInfo uses for entity-level errors.
            if (string.IsNullOrEmpty(propertyName))
                return _errors.SelectMany(x => x.Value);

            // Returns null, not an empty list, for a property with no errors; IsViewButtonEnabled
            // and SendModelPropertyChange both test for null.
            return _errors.ContainsKey(propertyName) ? _errors[propertyName] : null;
        }

        /// <summary>
        /// The new message replaces any earlier one, so only the current error is listed.
        /// </summary>
        protected void AddError(string propertyName, string error)
        {
            _errors[propertyName] = new List<string> { error };
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }

        protected void ClearErrors(string propertyName)
        {
            // ErrorsChanged is raised only when an entry was actually removed.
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
