/*
 * Drives node editing through Project, the data model and its panel view models, and checks what
 * each edit does to keys, node types, deletability, validation errors, change events and FIT
 * values. Project.New gives a tree whose root is an Or gate holding one end point.
 */
using System.Collections.Specialized;
using SafeTree.Models;
using SafeTree.ViewModels;
using static SafeTree.Models.NodeBase;

namespace SafeTree.Tests;

public class NodeEditingTests
{
    [Fact]
    public void EditsThroughThePanelReachTheNodeAndTheRootFit()
    {
        var data = Project.New(out var root);
        var end = (EndPointNode)root.Children[0];
        var panel = Project.EndPointPanel(data, end);

        panel.Key = "Pump";
        panel.Description = "Pump fails";
        panel.Fit = 25;

        // Renaming through the panel moves the node to its new key in Nodes; with its only child
        // at 25 FIT, the Or root sums to 25 as well.
        Assert.Same(end, data.Nodes["Pump"]);
        Assert.Equal("Pump", end.Key);
        Assert.Equal("Pump fails", end.Description);
        Assert.Equal(25, end.Fit, 9);
        Assert.Equal(25, root.Fit, 9);

        panel.Disabled = true;

        Assert.True(end.Disabled);
        // A disabled end point drops out of the sum, which leaves the root at 0.
        Assert.Equal(0, root.Fit);

        // A panel that was given no delete command still follows the node and writes back.
        var bare = new EndPointNodeInfoViewModel(data, end);
        data.SetNodeDescription(end, "Pump leaks");
        bare.Description = "Pump stops";

        // The panel's later edit wins over the earlier change made through the data.
        Assert.Equal("Pump stops", end.Description);
    }

    [Fact]
    public void InvalidEditsShowAnErrorAndDoNotReachTheNode()
    {
        var data = Project.New(out var root);
        var other = root.Children[0];
        var end = data.AddChildNode(root);
        var key = end.Key;
        var panel = Project.EndPointPanel(data, end);

        panel.Key = other.Key;
        // A key already held by another node gives exactly this one error.
        Assert.Equal("Key already exists", Assert.Single(panel.GetErrors(nameof(panel.Key)).Cast<string>()));
        panel.Key = " ";
        Assert.Contains("Key cannot be empty", panel.GetErrors(nameof(panel.Key)).Cast<string>());
        // Neither rejected key renamed the node or moved the other node's entry.
        Assert.Equal(key, end.Key);
        Assert.Same(other, data.Nodes[other.Key]);

        // Typing the node's own key back clears the error.
        panel.Key = key;
        // With no errors left, GetErrors returns null rather than an empty list.
        Assert.Null(panel.GetErrors(nameof(panel.Key)));

        panel.Fit = -1;
        Assert.NotNull(panel.GetErrors(nameof(panel.Fit)));
        // The rejected value leaves the new end point at its starting FIT of 0.
        Assert.Equal(0, end.Fit);

        // An Or gate's FIT is computed, so its panel refuses an edit.
        var rootPanel = new DisjunctiveNodeInfoViewModel(data, root);
        // The setter throws instead of recording a validation error.
        Assert.Throws<InvalidOperationException>(() => rootPanel.Fit = 5);
    }

    [Fact]
    public void NodeChangesReachTheWindowAndTheProjectPanelAsPairs()
    {
        var data = Project.New(out var root);
        var panel = new GlobalInfoViewModel(data);
        var changes = new List<NotifyCollectionChangedEventArgs>();
        data.Nodes.CollectionChanged += (s, e) => changes.Add(e);
        var headerChanges = 0;
        panel.CurrentGroup.PropertyChanged += (s, e) => headerChanges += e.PropertyName == nameof(NodeGroup.Header) ? 1 : 0;

        var child = data.AddChildNode(root);

        var added = Assert.Single(changes);
        Assert.Equal(NotifyCollectionChangedAction.Add, added.Action);
        Assert.Equal(new KeyValuePair<string, NodeBase>(child.Key, child), added.NewItems[0]);
        // Adding a child gives one Add event whose item is the key-to-node pair, and the header
        // changes once.
        Assert.Equal(1, headerChanges);

        var tree = data.AddNewTree();
        changes.Clear();
        data.RemoveTree(tree);

        Assert.All(changes, e => Assert.Equal(NotifyCollectionChangedAction.Remove, e.Action));
        // Removing a new tree gives exactly two Remove events: the root's pair first, then the
        // pair of its single child.
        Assert.Equal(
            new[] { new KeyValuePair<string, NodeBase>(tree.Key, tree), new KeyValuePair<string, NodeBase>(tree.Children[0].Key, tree.Children[0]) },
            changes.Select(e => (KeyValuePair<string, NodeBase>)e.OldItems[0]));
    }

    [Fact]
    public void NavigatorRowsPassOnNodeChangesAsThemselves()
    {
        var node = new TreeNode("Pump", TreeNode.NodeTypeEnum.EndPoint, null, 0, "");
        var row = new NodeInfoModel(node);
        object sender = null;
        row.PropertyChanged += (s, e) => sender = s;

        node.Name = "Valve";

        // The row forwards the node's change with itself as sender, and its Name reads the new
        // value from the node.
        Assert.Same(row, sender);
        Assert.Equal("Valve", row.Name);
    }

    [Fact]
    public void AddChildNodeGivesTheNeutralValueOnlyUnderOrAndAnd()
    {
        var data = Project.New(out var root);

        var underOr = data.AddChildNode(root);
        var and = data.SetNodeType(underOr, NodeTypeEnum.Conjunctive);
        var underAnd = data.AddChildNode(and);

        Assert.Equal(0, underOr.Lambda);
        // A new child gets 0 under an Or gate and 1 under an And gate, the values that leave a sum
        // and a product unchanged.
        Assert.Equal(1, underAnd.Lambda);
        Assert.Same(underAnd, data.Nodes[underAnd.Key]);
        Assert.Contains(underAnd, and.Children);

        var diagnosed = (DiagnosedNode)data.SetNodeType(root.Children[0], NodeTypeEnum.Diagnosed);
        Assert.Throws<InvalidOperationException>(() => data.AddChildNode(diagnosed));
        // A diagnosed node takes no children, and neither does its event node.
        Assert.Throws<InvalidOperationException>(() => data.AddChildNode(diagnosed.EventNode));
    }

    [Fact]
    public void SetNodeTypeReplacesTheNodeUnderItsKey()
    {
        var data = Project.New(out var root);
        var oldChild = root.Children[0];
        data.AddChildNode(root);

        // Or to And: the children are replaced by one new end point.
        var and = data.SetNodeType(root, NodeTypeEnum.Conjunctive);

        Assert.IsType<ConjunctiveNode>(and);
        Assert.Same(and, data.Nodes[root.Key]);
        Assert.False(data.KeyExists(oldChild.Key));
        var newChild = Assert.Single(and.Children);
        Assert.Same(newChild, data.Nodes[newChild.Key]);
        // A replaced root is the current tree.
        Assert.Same(and, data.CurrentTree);
        // The single tree link now points at the new root as well.
        Assert.Same(and, Assert.Single(data.TreeLinks).Node);

        data.SetNodeDisabled(newChild, true);
        var diagnosed = data.SetNodeType(newChild, NodeTypeEnum.Diagnosed);

        Assert.Same(diagnosed, and.Children[0]);
        Assert.Same(diagnosed, data.SelectedNode);
        // The new node takes the old one's place in the parent's list, becomes the selection and
        // keeps the disabled flag.
        Assert.True(diagnosed.Disabled);
    }

    [Fact]
    public void CanDeleteNodeKeepsRootsFixedChildrenAndLastChildren()
    {
        var data = Project.New(out var root);
        var only = (EndPointNode)root.Children[0];
        var panel = Project.EndPointPanel(data, only);

        Assert.False(data.CanDeleteNode(null));
        Assert.False(data.CanDeleteNode(root));
        // Null, a root and the root's only child cannot be deleted, and the panel gives the same
        // answer.
        Assert.False(panel.IsDeleteEnabled);

        var second = data.AddChildNode(root);
        // After a sibling is added through the data, the same panel allows deletion.
        Assert.True(panel.IsDeleteEnabled);

        var and = data.SetNodeType(second, NodeTypeEnum.Conjunctive);
        Assert.False(data.CanDeleteNode(and.Children[0]));
        data.AddChildNode(and);
        // The sole child of an And gate is kept until a second child is added.
        Assert.True(data.CanDeleteNode(and.Children[0]));

        var diagnosed = (DiagnosedNode)data.SetNodeType(and.Children[0], NodeTypeEnum.Diagnosed);
        Assert.False(data.CanDeleteNode(diagnosed.EventNode));
    }

    [Fact]
    public void OrSumsAndMultipliesAndDisabledNodesDropOut()
    {
        var data = Project.New(out var root);
        var a = (EndPointNode)root.Children[0];
        var and = data.SetNodeType(data.AddChildNode(root), NodeTypeEnum.Conjunctive);
        var x = (EndPointNode)and.Children[0];
        var y = data.AddChildNode(and);

        data.SetEndPointFit(a, 2);
        data.SetEndPointFit(x, 1e5);
        data.SetEndPointFit(y, 1e4);

        // 1e-4 * 1e-5 per hour is 1e-9, which is 1 FIT.
        Assert.Equal(1, and.Fit, 9);
        // The root adds 2 FIT from a and 1 FIT from the And gate, giving 3.
        Assert.Equal(3, root.Fit, 9);

        data.SetNodeDisabled(y, true);
        // Disabling y leaves the And gate with x alone, 1e5, rather than 0.
        Assert.Equal(1e5, and.Fit, 6);
        // A mission time change recomputes every tree from its end points, with the same result.
        data.SetMissionTime(2000);
        Assert.Equal(1e5, and.Fit, 6);

        data.SetNodeDisabled(and, true);
        // A disabled And gate drops out of the root's sum, leaving a's 2.
        Assert.Equal(2, root.Fit, 9);
    }

    [Fact]
    public void CoverageAndMissionTimeRecomputeTheDiagnosedFormula()
    {
        var data = Project.New(out var root);
        var diagnosed = (DiagnosedNode)data.SetNodeType(root.Children[0], NodeTypeEnum.Diagnosed);
        data.SetEndPointFit((EndPointNode)diagnosed.EventNode, 100);
        data.SetEndPointFit((EndPointNode)diagnosed.DiagnosisNode, 1000);
        var node = new DiagnosedNodeInfoViewModel(data, diagnosed) { DeleteNodeCommand = new(_ => { }) };
        var project = new GlobalInfoViewModel(data);

        node.Coverage = 90;

        // 1e-7 * 0.1 + 1e-7 * 0.9 * 1e-6 * 1000 h
        Assert.Equal(0.9, diagnosed.DiagnosticCoverage, 9);
        // Since 1 FIT is 1e-9 per hour, the first term is 10 FIT and the second 0.09 FIT.
        Assert.Equal(10.09, root.Fit, 9);

        project.MissionTime = 2000;

        Assert.Equal(2000, data.TreeContext.MissionTime);
        // Doubling the mission time doubles only the covered term, from 0.09 to 0.18.
        Assert.Equal(10.18, root.Fit, 9);

        project.MissionTime = -1;
        node.Coverage = 120;

        Assert.NotNull(project.GetErrors(nameof(project.MissionTime)));
        Assert.NotNull(node.GetErrors(nameof(node.Coverage)));
        Assert.Equal(2000, data.TreeContext.MissionTime);
        // A negative mission time and a coverage above 100 are refused with errors, and the stored
        // values stay unchanged.
        Assert.Equal(0.9, diagnosed.DiagnosticCoverage, 9);
    }
}
