using MessagePack;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using SafeTree.Infrastructure;

namespace SafeTree.Models;

/// <summary>
/// A wrapper of the entire model data
/// </summary>
[MessagePackObject]
public class AppDataModel : INotifyPropertyChanged {
    /// <summary>
    /// Keys must equal each node's Key; SetNodeKey moves the entry and the Key together.
    /// </summary>
    private ObservableDictionary<string, NodeBase> _nodes = new();

    /// <summary>
    /// The node dictionary is not serialized
    /// since it can contain circular references
    /// i.e. it would result in an invalid serialization hierarchy
    /// Instead the node dictionary is destructed into a list of trees when serializing
    /// and is reconstructed when deserializing
    /// </summary>
    [IgnoreMember]
    public ObservableDictionary<string, NodeBase> Nodes {
        get => _nodes;
        set {
            _nodes = value;
            RaisePropChanged(nameof(Nodes));
        }
    }

    /// <summary>
    /// Provides a simplified access to the root nodes
    /// </summary>
    [Key(0)]
    public IEnumerable<NodeBase> Trees => Nodes.Values.Where(x => x.Parent == null);

    /// <summary>
    /// Has to be kept in sync with the node hierarchies
    /// </summary>
    [IgnoreMember]
    public List<TreeLinkNode> TreeLinks { get; private set; }

    [Key(1)]
    public TreeContextModel TreeContext { get; private set; } = new();

    private NodeBase _selectedNode;
    [IgnoreMember]
    public NodeBase SelectedNode {
        get => _selectedNode;
        set {
            _selectedNode = value;
            RaisePropChanged(nameof(SelectedNode));
        }
    }

    private NodeBase _currentTree;
    [IgnoreMember]
    public NodeBase CurrentTree {
        get => _currentTree;
        set {
            _currentTree = value;
            RaisePropChanged(nameof(CurrentTree));
        }
    }

    private Dictionary<int, FmeaItemModel> _fmeaItems = [];
    [Key(2)]
    public Dictionary<int, FmeaItemModel> FmeaItems {
        get => _fmeaItems;
        set {
            _fmeaItems = value;
            // Rebuilt on every assignment and sorted by name. UpdateFmeaItems recomputes through
            // TreeLinks, so the tree links must already be built when this setter runs.
            SortedFmeaNameIdPair = [.. _fmeaItems.Values.Select(x => (x.Name, x.Id)).OrderBy(x => x.Name)];
            UpdateFmeaItems();
            RaisePropChanged(nameof(FmeaItems));
        }
    }

    /// <summary>
    /// Provides a sorted copy of FmeaItemId and Name pairs
    /// </summary>
    [IgnoreMember]
    public (string Name, int Id)[] SortedFmeaNameIdPair = [];

    /// <summary>
    /// Needed for deserialization
    /// </summary>
    public AppDataModel() {
    }

    /// <summary>
    /// Constructor for deserialization, where we need to supply
    /// the root nodes and the extra data
    /// </summary>
    [SerializationConstructor]
    public AppDataModel(IEnumerable<NodeBase> roots, TreeContextModel treeContext) {
        TreeContext = treeContext;
        foreach (var root in roots) {
            // A later node with a repeated key overwrites the earlier entry in Nodes.
            root.Traverse(x => {
                // Set parent here since neither
                // NodeBase nor TreeNode has Parent properties
                foreach (var child in x.Children) {
                    child.Parent = x;
                }
                // Add to node dictionary
                Nodes[x.Key] = x;
            });
        }
        // Construct the link dictionary
        var endPoints = Nodes.Where(x => x.Value is EndPointNode { Link: not null }).Select(x => x.Value);
        // Serialized links hold the target key as a string. Here they are swapped for node
        // references. This must happen before GetTreeLinks, which reads Link as a NodeBase.
        foreach (EndPointNode endPoint in endPoints) {
            var link = endPoint.Link as string;
            // A key with no matching node unlinks the endpoint.
            if (Nodes.ContainsKey(link)) {
                endPoint.Link = Nodes[link];
            } else {
                // Unlink
                endPoint.Link = null;
            }
        }
        // Construct the tree links
        TreeLinks = GetTreeLinks(Nodes);
        // Select a tree
        CurrentTree = TreeLinks[0].Node;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public void RaisePropChanged(string propName) {
        if (PropertyChanged != null) {
            PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }

    /// <summary>
    /// Mission time enters every lambda, so all link hierarchies are recomputed.
    /// </summary>
    public void SetMissionTime(double value) {
        TreeContext.MissionTime = value;
        foreach (var link in TreeLinks) {
            ComputeGlobalFit(link);
        }
        RaisePropChanged(nameof(TreeContext));
    }

    public void ComputeGlobalFit(TreeLinkNode node) {
        // Post-order, so each linked tree is computed before the tree that holds its link
        // endpoint.
        void ComputeFitNested(TreeLinkNode link) {
            foreach (var child in link.Children) {
                ComputeFitNested(child);
            }
            link.Node.ComputeLambdaRecursive(TreeContext);
        }
        ComputeFitNested(node);
    }

    public DisjunctiveNode AddNewTree() {
        // Create tree
        var node = new DisjunctiveNode();
        // Every node of the new tree, including any default children, gets a fresh key and an
        // entry in Nodes. UpdateLinks then lists the new tree as a free root.
        node.Traverse(delegate(NodeBase current) {
            // Make sure the key is unique
            string key = GetRandomKey();
            current.Key = key;
            Nodes[key] = current;
        });
        UpdateLinks();
        return node;
    }

    public void RemoveTree(NodeBase node) {
        // Select a new tree
        var link = FindTreeLink(node);
        var parentLink = link.Parent;
        CurrentTree = parentLink?.Node ?? TreeLinks.First(x => x.Node != node).Node;
        // Remove the tree
        node.Traverse(current => {
            // Endpoints in other trees that link here are left as they are. GetTreeLinks skips
            // links whose target key is no longer in Nodes.
            Nodes.Remove(current.Key);
        });
        UpdateLinks();
    }

    public void AddTree(NodeBase node) {
        node.Traverse(current => {
            // Every key in the added subtree must be new.
            if (Nodes.ContainsKey(current.Key)) {
                // Shouldn't happen
                throw new InvalidOperationException("Existing key");
            }
            Nodes[current.Key] = current;
        });
        UpdateLinks();
    }

    public NodeBase DuplicateTree(NodeBase node) {
        var dupl = CopyNodes(node);
        AddTree(dupl);
        return dupl;
    }

    private NodeBase CopyNodes(NodeBase node) {
        // Links are dropped because a tree may be linked from only one endpoint, and GetTreeLinks
        // throws on a second. Keys get a "*" suffix, e.g. "a3f" becomes "a3f*", or a random key if
        // that is taken.
        var dupl = node.CloneDownward();
        dupl.Traverse(x => {
            // Remove links
            if (x is EndPointNode { Link: not null } endPoint) {
                endPoint.Link = null;
            }
            // Rename keys
            string key = $"{x.Key}*";
            if (Nodes.ContainsKey(key)) {
                // Find unique 
                key = GetRandomKey();
            }
            x.Key = key;
        });
        return dupl;
    }

    public void SetNodeDescription(NodeBase node, string description) {
        node.Description = description;
        // A tree root's key and description are shown in the endpoint that links to it, so that
        // text is refreshed.
        var linkingNode = GetLinkingNode(node);
        if (linkingNode != null) {
            // Update the linked node's description if necessary
            linkingNode.Description = GetLinkedEndPointDescription(node);
        }
    }

    public void SetDiagnosticCoverage(DiagnosedNode node, double value) {
        node.DiagnosticCoverage = value;
        // UpdateFitValues recomputes only the ancestors, so the changed node itself is computed
        // here first.
        node.ComputeLambda(TreeContext);
        UpdateFitValues(node);
    }

    public void SetEndPointFit(EndPointNode node, double fit) {
        node.Fit = fit;
        UpdateFitValues(node);
    }

    public void SetNodeDisabled(NodeBase node, bool disabled) {
        node.Disabled = disabled;
        UpdateFitValues(node);
    }

    public void SetEndPointLink(EndPointNode node, string key) {
        // An empty key unlinks. If nothing was linked, nothing changes and links are not rebuilt.
        if (string.IsNullOrEmpty(key)) {
            if (node.Link == null) {
                // Unchanged value
                return;
            } else {
                // Unlink
                node.Link = null;
                // Reset the description
                node.Description = string.Empty;
            }
        } else {
            if (!Nodes.ContainsKey(key)) {
                // Shoud not happen (combobox values mismatch)
                throw new ArgumentException("Key must exist", nameof(key));
            }
            var linkedNode = Nodes[key];
            // Only allow linking root nodes or an already existing link
            var linkedNodeRoot = TreeLinks.Find(l => l.Node.Key.Equals(key));
            if (linkedNodeRoot == null) {
                // The link is not a root node
                if (node.Link != linkedNode) {
                    // Do not allow new link to a node that is not a root node
                    // But allow to retain a previous selection
                    throw new ArgumentException("Linked node must be an unlinked tree root", nameof(key));
                }
            }
            // The endpoint takes over the target's fit and shows its key and description.
            node.Link = linkedNode;
            node.Fit = linkedNode.Fit;
            node.Description = GetLinkedEndPointDescription(linkedNode);
        }
        // Links are rebuilt before fit propagation because UpdateFitValues walks the new
        // hierarchy.
        UpdateLinks();
        UpdateFitValues(node);
    }

    public void SetEndPointFmeaItemId(EndPointNode node, int id) {
        // -1 means no item. An id that is not in FmeaItems is ignored, and the previous id stays.
        if (id == EndPointNode.SourceId_NoId) {
            // none selected
            node.FmeaSourceId = id;
        } else if (FmeaItems.TryGetValue(id, out var item)) {
            node.FmeaSourceId = id;
            // Other endpoint types only store the id. SetEndPointType applies the item when the
            // type changes to FmeaSink.
            if (node.EndType == EndPointNode.EndPointTypeEnum.FmeaSink) {
                node.Description = item.Name;
                node.Fit = item.Fit;
                UpdateFitValues(node);
            }
        }
    }

    public void SetEndPointType(EndPointNode node, EndPointNode.EndPointTypeEnum type) {
        bool updateLinks = false;
        // GetTreeLinks counts only LinkedTree endpoints, so entering or leaving that type needs a
        // rebuild. The Link value itself is kept.
        if (node.EndType == EndPointNode.EndPointTypeEnum.LinkedTree && type != EndPointNode.EndPointTypeEnum.LinkedTree) {
            // Unlinking
            updateLinks = true;
        }
        if (type == EndPointNode.EndPointTypeEnum.LinkedTree) {
            // Link
            updateLinks = true;
        } else {
            // Always reset the description - 
            node.Description = string.Empty;
        }
        // EndType is set before UpdateLinks because the rebuild filters on it.
        node.EndType = type;
        // The combobox text is binded two-way but we must update the linked node description manually
        if (type == EndPointNode.EndPointTypeEnum.Software) {
            // Software
            node.Fit = 0;
            UpdateFitValues(node);
        } else if (type == EndPointNode.EndPointTypeEnum.FmeaSink && FmeaItems.TryGetValue(node.FmeaSourceId, out var item)) {
            // Fmea, use description from link if present
            node.Description = item.Name;
            node.Fit = item.Fit;
            UpdateFitValues(node);
        }
        if (updateLinks) {
            UpdateLinks();
        }
    }

    public NodeBase SetNodeType(NodeBase node, NodeBase.NodeTypeEnum type) {
        NodeBase newNode;
        if (type == NodeBase.NodeTypeEnum.Disjunctive) {
            newNode = new DisjunctiveNode(node);
        } else if (type == NodeBase.NodeTypeEnum.Conjunctive) {
            newNode = new ConjunctiveNode(node);
        } else if (type == NodeBase.NodeTypeEnum.Diagnosed) {
            newNode = new DiagnosedNode(node);
        } else if (type == NodeBase.NodeTypeEnum.EndPoint) {
            newNode = new EndPointNode(node);
        } else {
            throw new NotImplementedException();
        }
        // The replacement is computed before insertion, since UpdateFitValues recomputes only
        // ancestors.
        newNode.ComputeLambda(TreeContext);
        bool isLink = false;
        // All keys of the old subtree are freed first so the root key can be reused. isLink
        // records whether the old subtree held a link, which forces a rebuild.
        node.Traverse(current => {
            // Remove old nodes
            Nodes.Remove(current.Key);
            // Update links
            if (current is EndPointNode { Link: not null }) {
                isLink = true;
            }
        });
        // Only the root keeps its key; every other node under the replacement gets a fresh one.
        newNode.Traverse(current => {
            if (current == newNode) {
                // Keep main number
                Nodes[newNode.Key] = newNode;
            } else {
                // Generate new random key for children
                var key = GetRandomKey();
                current.Key = key;
                Nodes[key] = current;
            }
        });
        SelectedNode = newNode;
        bool isRoot = node.Parent == null;
        if (isRoot) {
            // Find link to linking node
            var linkingNode = GetLinkingNode(node);
            if (linkingNode != null) {
                // Update link (fit)
                linkingNode.Link = newNode;
            }
        } else {
            node.Parent.ReplaceNode(node, newNode);
        }
        // A replaced root is a different object, so TreeLinks is rebuilt even when no link was
        // involved.
        if (isLink || isRoot) {
            UpdateLinks();
        }
        if (isRoot) {
            CurrentTree = newNode;
            UpdateFitValues(newNode);
        } else {
            UpdateFitValues(node);
        }
        return newNode;
    }

    public EndPointNode AddChildNode(NodeBase node) {
        // Find operation value
        double op;
        // New endpoints start at the neutral value of the operation: 0 under OR and 1 under AND.
        if (node is DisjunctiveNode) {
            op = 0;
        } else if (node is ConjunctiveNode) {
            op = 1;
        } else {
            // Diagnosed nodes can only have one child
            // Endpoints cannot have child nodes
            // Addchild should only be allowed for appropriate node types anyway
            throw new InvalidOperationException("Cannot add nodes to other than a disjunctive or conjunctive node");
        }
        var key = GetRandomKey();
        var child = new EndPointNode {
            Key = key,
            Lambda = op // neutral value
        };
        node.AddChild(child);
        Nodes[key] = child;
        return child;
    }

    public void DeleteNode(NodeBase node) {
        // Make sure the call was not triggered from a non-visible delete menu item
        if (MessageBox.Show("Delete node?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes) {
            // Detect links
            bool isLinked = false;
            if (!CanDeleteNode(node)) {
                // Should not happen
                throw new InvalidOperationException("Deleting this node is not allowed");
            }
            // This check runs only after confirmation. The subtree's keys are freed, and links are
            // rebuilt only if one of its endpoints held a link.
            node.Traverse(current => {
                Nodes.Remove(current.Key);
                // Update links
                if (current is EndPointNode { Link: not null }) {
                    isLinked = true;
                }
            });
            node.Parent.RemoveChild(node);
            if (isLinked) {
                UpdateLinks();
            }
            // RemoveChild leaves Parent set, so the walk starts at the former parent.
            UpdateFitValues(node);
        }
    }

    public bool CanDeleteNode(NodeBase node) {
        if (node == null) {
            return false;
        }
        // Roots go through RemoveTree instead.
        if (node.Parent == null) {
            // Current node is a root node
            return false;
        }
        if (node.Parent is DiagnosedNode) {
            return false;
        }
        // OR and AND nodes keep at least one child.
        if (node.Parent is DisjunctiveNode dNode && dNode.Children.Count <= 1) {
            // parent must have at least one child
            return false;
        }
        if (node.Parent is ConjunctiveNode cNode && cNode.Children.Count <= 1) {
            return false;
        }
        return true;
    }

    public void SetNodeKey(NodeBase node, string key) {
        if (string.IsNullOrEmpty(key)) {
            throw new ArgumentException("Key cannot be empty", nameof(key));
        }
        if (node.Key.Equals(key)) {
            // Unchanged name
            return;
        }
        if (KeyExists(key)) {
            // Key must be unique
            throw new ArgumentException("Key already exists", nameof(key));
        }
        if (!KeyExists(node.Key)) {
            // key was changed in treeview and is validated there
            throw new ArgumentException("Unknown node - key not found", nameof(node));
        }
        if (Nodes[node.Key] != node) {  // old key
            // Should not have occured since we are working on node ref
            throw new InvalidOperationException("Table node and passed node are different objects");
        }
        // The entry is moved using the old key before node.Key changes. The linking endpoint's
        // text contains the key and is refreshed afterwards.
        Nodes.Remove(node.Key);
        Nodes[key] = node;
        node.Key = key;
        // Update the link-key
        var link = GetLinkingNode(node);
        if (link != null) {
            link.Description = GetLinkedEndPointDescription(node);
        }
    }

    /// <summary>
    /// Can be called when an FMEA item is deleted/added/changed
    /// </summary>
    private void UpdateFmeaItems() {
        // Update FMEA links
        var fmeaLinks = Nodes.Values.Where(n => n is EndPointNode dn && dn.EndType == EndPointNode.EndPointTypeEnum.FmeaSink && dn.FmeaSourceId != EndPointNode.SourceId_NoId).Cast<EndPointNode>();
        // Only FMEA sinks are refreshed; other endpoints keep their id. Ids no longer in FmeaItems
        // keep their last description and fit.
        foreach (var fmeaLink in fmeaLinks) {
            if (FmeaItems.TryGetValue(fmeaLink.FmeaSourceId, out var item)) {
                fmeaLink.Description = item.Name;
                fmeaLink.Fit = item.Fit;
            }
        }
        // The fit changes then flow through every link hierarchy.
        foreach (var link in TreeLinks) {
            ComputeGlobalFit(link);
        }
    }

    /// <summary>
    /// The text that is shown in the linking node
    /// </summary>
    private string GetLinkedEndPointDescription(NodeBase node) {
        // Example: key "a3f" with description "Pump" gives "<=> a3f\r\nPump".
        return "<=> " + node.Key + "\r\n" + node.Description;
    }

    /// <summary>
    /// Updates the link hierarchy and the tree binding
    /// </summary>
    private void UpdateLinks() {
        // May throw if two endpoints link to the same tree. Trees is raised too, since roots may
        // have been added or removed.
        TreeLinks = GetTreeLinks(Nodes);
        RaisePropChanged(nameof(Trees));
        RaisePropChanged(nameof(TreeLinks));
    }

    /// <summary>
    /// Updates node fit values further up the hierarchy
    /// </summary>
    /// <param name="node"></param>
    private void UpdateFitValues(NodeBase node) {
        // Walks up the node's tree, then jumps to the endpoint linking that tree's root and
        // continues in the parent tree. Example: tree B's root reaches fit 12 and is linked from
        // endpoint E in tree A. E.Fit becomes 12 (0 if B's root is disabled), and A is recomputed
        // from E's parent upward.
        TreeLinkNode link = null;
        // Keep upward links when moving up to prevent path changes during iteration
        bool firstIteration = true;
        do {
            ComputeTreeFit(node, out bool disabledAncestor, out var reachedAncestor);
            if (disabledAncestor) {
                break;
            }
            // only if a disabled ancestor was not found
            if (firstIteration) {
                // The link is looked up once; later steps follow Parent in the hierarchy.
                link = FindTreeLink(reachedAncestor);
                firstIteration = false;
            }
            node = link.ParentLink;
            if (node != null) {
                // null if at top
                node.Fit = link.Node.Disabled ? 0 : link.Node.Fit;
            }
            link = link.Parent;
        } while (link != null);
    }

    /// <summary>
    /// Computes fit value over the next level of a tree
    /// </summary>
    /// <param name="disabledAncestor">True if at least one ancestor node is disabled</param>
    /// <param name="reachedAncestor">The highest node reached (could be the starting node)</param>
    private void ComputeTreeFit(NodeBase node, out bool disabledAncestor, out NodeBase reachedAncestor) {
        // It is not necessary to check the disabled state of the provided child node
        disabledAncestor = false;
        // The start node is not recomputed; callers compute it first when its value changed. A
        // disabled ancestor is recomputed and then ends the walk, so nothing above it changes.
        reachedAncestor = node;
        while (node.Parent != null) {
            node = node.Parent;
            reachedAncestor = node;
            node.ComputeLambda(TreeContext);
            if (node.Disabled) {
                disabledAncestor = true;
                return;
            }
        }
    }

    /// <summary>
    /// Gets the endpoint that is linking to node
    /// Returns null if no link is found 
    /// or if the node is not the root of a linked tree
    /// </summary>
    EndPointNode GetLinkingNode(NodeBase node) {
        // ParentLink is null for top-level entries, so a root nothing links to also gives null.
        return node.Parent == null ? FindTreeLink(node).ParentLink as EndPointNode : null;
    }

    /// <summary>
    /// Get the wrapping treelink node of given node
    /// </summary>
    TreeLinkNode FindTreeLink(NodeBase node) {
        TreeLinkNode result = null;
        // Only tree roots appear as Node in the hierarchy; any other node gives null.
        foreach (var child in TreeLinks) {
            result = child.FindFirst(x => x.Node == node);
            if (result != null) {
                break;
            }
        }
        return result;
    }

    /// <summary>
    /// By comparing ref to all nodes
    /// </summary>
    private static (List<TreeLinkNode> link, List<(NodeBase start, NodeBase turnpoint)> circularReferences)
                                        GetTreeLinksBruteForce(IEnumerable<NodeBase> trees) {
        // Follows LinkedTree endpoints downward from each root. keys collects every tree visited
        // from that root, not only the current path, so reaching one tree twice counts as
        // circular. Only the last turn point per root is kept.
        bool isCircularReference = false;
        List<(NodeBase start, NodeBase turnpoint)> circularReferences = [];
        NodeBase start;
        var result = trees.Select(x => {
            var rootLink = new TreeLinkNode {
                Parent = null,
                Node = x
            };
            // From root to leaf
            isCircularReference = false;
            start = x;
            HashSet<string> keys = [x.Key];
            NodeBase turnpoint = null;
            void AddLinkedTrees(NodeBase node, TreeLinkNode group) {
                if (node is EndPointNode { EndType: EndPointNode.EndPointTypeEnum.LinkedTree } ep) {
                    var targetNode = ep.Link as NodeBase;
                    if (targetNode == null) {
                        // Unlinked
                        return;
                    }
                    if (keys.Contains(targetNode.Key)) {
                        // Circular reference
                        isCircularReference = true;
                        turnpoint = targetNode;
                        return;
                    }
                    // Add current link key before traversing downward
                    keys.Add(targetNode.Key);
                    var childLink = new TreeLinkNode {
                        Parent = group,
                        Node = targetNode
                    };
                    group.Children.Add(childLink);
                    targetNode.Traverse<TreeLinkNode>(AddLinkedTrees, childLink);
                }
            }
            x.Traverse<TreeLinkNode>(AddLinkedTrees, rootLink);
            if (isCircularReference) {
                circularReferences.Add((start, turnpoint));
            }
            return rootLink;
        }).ToList();
        return (result, circularReferences);
    }

    private static List<TreeLinkNode> GetTreeLinks(IDictionary<string, NodeBase> nodes) {
        // Find link nodes
        var linkNodeQuery = nodes.Values.Where(x => x is EndPointNode { Link: not null, EndType: EndPointNode.EndPointTypeEnum.LinkedTree } y && nodes.ContainsKey((y.Link as NodeBase).Key)).Cast<EndPointNode>();

        // Only LinkedTree endpoints whose target key is still in nodes are counted.
        var targetNodeQuery = linkNodeQuery.Select(x => nodes[(x.Link as NodeBase).Key]);

        // Verify links: target trees must have one and only one link endpoint,
        // Otherwise it is not possible to determine the source->target relationship
        var allUnique = targetNodeQuery.GroupBy(x => x.Key).Select(x => new { Count = x.Count() }).All(x => x.Count == 1);
        // Example: endpoints in trees A and C both linking to tree B give B a count of 2, which
        // throws.
        if (!allUnique) {
            // This can only be fixed from the source node since only that know the new key
            throw new InvalidOperationException("Non-unique link found");
        }

        // All linked root nodes
        var linkedSet = new HashSet<NodeBase>(targetNodeQuery);

        // Find all "free" root nodes (not linked to anywhere)
        var freeRootNodes = nodes.Values.Where(x => x.Parent == null)
                            .Where(x => !linkedSet.Contains(x));

        // The target nodes (non-link nodes/top of pyramid)
        // Construct fast dictionary
        var tops = new Dictionary<string, List<(EndPointNode link, NodeBase targetNode)>>();
        // Link endpoints are grouped by the root of the tree that contains them.
        foreach (var linkNode in linkNodeQuery) {
            // Always start at the top
            var top = linkNode.FindTop();
            if (!tops.ContainsKey(top.Key)) {
                tops[top.Key] = [];
            }
            tops[top.Key].Add((linkNode, linkNode.Link as NodeBase));
        }

        // A top of pyramid is a root that holds links but is not itself linked to.
        var pyramidTops = tops.Where(x => !linkedSet.Contains(nodes[x.Key])).ToArray();

        var result = new List<TreeLinkNode>();
        // For each top-of-pyramid node, construct the link hierarchy downward
        foreach (var top in pyramidTops) {
            var toplink = new TreeLinkNode {
                Node = nodes[top.Key]
            };
            result.Add(toplink);
            AddDownwardLinks(toplink);
        }
        // Roots that neither link nor are linked become single entries; a free root with links
        // already came in through pyramidTops. Pyramid tops come first in the result, and index 0
        // picks the default tree.
        foreach (var node in freeRootNodes) {
            if (!tops.ContainsKey(node.Key)) {
                result.Add(new TreeLinkNode {
                    Node = node
                });
            }
        }
        // Must be consturcted like this since we don't first create linknodes for top-of-pyramid etc
        void AddDownwardLinks(TreeLinkNode linkNode) {
            if (!tops.ContainsKey(linkNode.Node.Key)) {
                // Leaf tree
                return;
            }
            // Recurses into each linked tree; ParentLink records the endpoint that links to it.
            foreach (var (parentLink, targetNode) in tops[linkNode.Node.Key]) {
                var childLink = new TreeLinkNode {
                    Node = targetNode,
                    Parent = linkNode,
                    ParentLink = parentLink
                };
                linkNode.Children.Add(childLink);
                AddDownwardLinks(childLink);
            }
        }
        return result;
    }

    /// <summary>
    /// Returns a random hexadecimal key
    /// </summary>
    public string GetRandomKey() {
        string key;
        do {
            // Hex of the hash of a fresh GUID string, at most 8 digits, e.g. 255 gives "ff".
            // Retried until unused in Nodes.
            key = Guid.NewGuid().ToString().GetHashCode().ToString("x");
        } while (KeyExists(key));
        return key;
    }

    public bool KeyExists(string key) {
        return Nodes.ContainsKey(key);
    }

    public bool IsValidLink(NodeBase node, string key) {
        // Refuse to create a second link to a second tree
        // If source is given no link should exist to the target,
        // if the source is null, a target may be specified but no link should exist to it
        var links = Nodes.Values.Where(x => x is EndPointNode { Link: not null, EndType: EndPointNode.EndPointTypeEnum.LinkedTree } y && (y.Link as NodeBase).Key == key).ToArray();
        // Valid when no LinkedTree endpoint targets key, or when the only one is node itself. With
        // node null, only the first case passes.
        if (links.Length == 0) {
            // No link endpoints
            return true;
        }
        if (links.Length == 1 && links[0] == node) {
            // Unchanged link
            return true;
        }
        return false;
    }

    public bool IsCircularReference(EndPointNode source, NodeBase target) {
        // Follows LinkedTree endpoints downward from target. The result is true when a target key
        // is already in keys, which starts with the key of source's tree and collects every tree
        // visited.
        var keys = new HashSet<string>();
        keys.Add(source.FindTop().Key);
        // Not expected to produce too much performance issue
        // Rough worst case estimate for N links: N-1 + N-2 + ... + 1 = (N^2 - N)/2 => N^2
        bool isCircularReference = false;
        void CheckLinks(NodeBase node) {
            if (node is EndPointNode { EndType: EndPointNode.EndPointTypeEnum.LinkedTree } ep) {
                var targetNode = ep.Link as NodeBase;
                if (targetNode == null) {
                    return;
                }
                if (keys.Contains(targetNode.Key)) {
                    // Circular reference
                    isCircularReference = true;
                    return;
                }
                // Add current link key before traversing downward
                keys.Add(targetNode.Key);
                targetNode.Traverse(CheckLinks);
            }
        }
        target.Traverse(CheckLinks);
        return isCircularReference;
    }
}
