/*
 * Tests tree editing through the model and the view models that Project wires up: end point types
 * and their fits, links between trees with their validation errors, FMEA binding, and adding,
 * duplicating, removing and renaming trees. Each test builds a fresh start project and changes it
 * through a panel or an AppDataModel call. It then checks node fields, the root's summed fit and
 * the GlobalInfoViewModel groups, which mirror the hierarchy of tree links.
 */
using SafeTree.Models;
using SafeTree.ViewModels;
using static SafeTree.Models.EndPointNode;

namespace SafeTree.Tests;

public class TreeTests
{
    [Fact]
    public void SoftwareEndPointHasNoFit()
    {
        var data = Project.New(out var root);
        var end = (EndPointNode)root.Children[0];
        data.SetEndPointFit(end, 4);
        var panel = Project.EndPointPanel(data, end);

        // Setting the type through the panel drops the end point's fit of 4 to zero, and that
        // change reaches the root.
        panel.EndType = EndPointTypeEnum.Software;

        Assert.Equal(0, end.Fit);
        Assert.Equal(0, root.Fit);
        Assert.False(panel.IsFitEditable);
    }

    [Fact]
    public void LinkedEndPointAndItsTreeFollowTheLinkedTree()
    {
        var data = Project.New(out var main);
        var end = (EndPointNode)main.Children[0];
        var sub = data.AddNewTree();
        var subEnd = (EndPointNode)sub.Children[0];
        data.SetEndPointFit(subEnd, 7);
        var panel = Project.EndPointPanel(data, end);
        var project = new GlobalInfoViewModel(data);

        panel.EndType = EndPointTypeEnum.LinkedTree;
        // The link is given as the target tree's key text. A valid key sets Link, and the end
        // point takes the sub tree's fit of 7.
        panel.LinkString = sub.Key;

        Assert.Same(sub, end.Link);
        Assert.Equal(7, main.Fit, 9);
        Assert.True(panel.IsViewButtonEnabled);
        // The groups follow the link hierarchy: the linked tree hangs under the main tree.
        Assert.Same(sub, Assert.Single(Assert.Single(project.Groups).Children).Node);

        // Later edits inside the linked tree pass through the link to both the end point and the
        // main tree.
        data.SetEndPointFit(subEnd, 9);

        Assert.Equal(9, end.Fit, 9);
        Assert.Equal(9, main.Fit, 9);

        // Removing the linked tree leaves the link, and viewing it shows a tree that is in no group.
        data.RemoveTree(sub);
        data.CurrentTree = sub;
        // The group view model is checked after a further edit of the removed tree. Because no
        // group holds that tree, CurrentGroup is null.
        data.AddChildNode(sub);
        Assert.Null(project.CurrentGroup);
    }

    [Fact]
    public void LinkErrorsLeaveTheEndPointUnlinked()
    {
        var data = Project.New(out var main);
        var end = (EndPointNode)main.Children[0];
        var sub = data.AddNewTree();
        // A second end point links to sub first, so sub is already taken when the tested panel
        // tries it.
        var other = data.AddChildNode(main);
        var otherPanel = Project.EndPointPanel(data, other);
        otherPanel.EndType = EndPointTypeEnum.LinkedTree;
        otherPanel.LinkString = sub.Key;
        var panel = Project.EndPointPanel(data, end);
        panel.EndType = EndPointTypeEnum.LinkedTree;
        // Nothing is linked yet, so there is no tree to view.
        Assert.False(panel.IsViewButtonEnabled);

        var cases = new Dictionary<string, string>
        {
            ["missing"] = "Key does not exist",
            [main.Key] = "Key cannot reference current tree",
            [sub.Key] = "The key is already referenced - trees must be uniquely linked",
        };
        foreach (var (key, error) in cases)
        {
            // Clearing the link first makes each case a fresh assignment of a key, starting from
            // an empty link string.
            panel.LinkString = string.Empty;
            panel.LinkString = key;

            // Each bad key yields exactly one error on LinkString and leaves the end point with no
            // Link.
            Assert.Equal(error, Assert.Single(panel.GetErrors(nameof(panel.LinkString)).Cast<string>()));
            Assert.False(panel.IsViewButtonEnabled);
            Assert.Null(end.Link);
        }

        // The sub tree may not link back to the main tree, which links to it.
        data.CurrentTree = sub;
        // Main already links to sub through the other end point, so linking sub's end point to
        // main would close a loop.
        var subEnd = (EndPointNode)sub.Children[0];
        var subPanel = Project.EndPointPanel(data, subEnd);
        subPanel.EndType = EndPointTypeEnum.LinkedTree;
        subPanel.LinkString = main.Key;

        Assert.Equal("Circular reference - the tree links back to this tree", Assert.Single(subPanel.GetErrors(nameof(subPanel.LinkString)).Cast<string>()));
        Assert.Null(subEnd.Link);
        // The rejected link leaves the hierarchy unchanged: one top group for main, with sub under
        // it.
        Assert.Same(sub, Assert.Single(Assert.Single(data.TreeLinks).Children).Node);
    }

    [Fact]
    public void FmeaSinkTakesTheChosenItemsNameAndFit()
    {
        var data = Project.New(out var root);
        var end = (EndPointNode)root.Children[0];
        var panel = Project.EndPointPanel(data, end);
        data.FmeaItems = new()
        {
            [3] = new FmeaItemModel { Id = 3, Name = "Valve", ModeRatio = 0.5, BaseFit = 40 },
            [1] = new FmeaItemModel { Id = 1, Name = "Pump", ModeRatio = 1, BaseFit = 10 },
        };

        panel.EndType = EndPointTypeEnum.FmeaSink;
        // The index is looked up by name so the test does not depend on the order of
        // FmeaItemNames.
        panel.SelectedFmeaItemIndex = Array.IndexOf(panel.FmeaItemNames, "Valve");

        Assert.Equal(3, end.FmeaSourceId);
        Assert.Equal("Valve", end.Description);
        // Valve gives 0.5 × 40 = 20, and the root takes that as its only child's fit.
        Assert.Equal(20, end.Fit, 9);
        Assert.Equal(20, root.Fit, 9);
    }

    [Fact]
    public void AddNewTreeAddsAFreeTreeAndItsGroup()
    {
        var data = Project.New(out var main);
        var project = new GlobalInfoViewModel(data);

        var tree = data.AddNewTree();

        Assert.Same(tree, data.Nodes[tree.Key]);
        Assert.Same(tree.Children.Single(), data.Nodes[tree.Children[0].Key]);
        Assert.Equal(new NodeBase[] { main, tree }, project.Groups.Select(g => g.Node));
        // With two trees present, removing a group is enabled.
        Assert.True(project.IsRemoveGroupEnabled);
    }

    [Fact]
    public void DuplicateTreeAddsStarredKeysWithoutLinks()
    {
        var data = Project.New(out var main);
        var end = (EndPointNode)main.Children[0];
        var sub = data.AddNewTree();
        data.SetEndPointType(end, EndPointTypeEnum.LinkedTree);
        data.SetEndPointLink(end, sub.Key);
        var project = new GlobalInfoViewModel(data);
        var group = Assert.Single(project.Groups);

        // Duplicating copies main's nodes under keys with a star appended. The copied end point is
        // left unlinked, while the original keeps its link to sub.
        group.DuplicateCommand.Execute(group);

        var copy = data.Nodes[main.Key + "*"];
        var copyEnd = (EndPointNode)data.Nodes[end.Key + "*"];
        Assert.Same(copy, copyEnd.Parent);
        Assert.Null(copyEnd.Link);
        Assert.Same(sub, end.Link);
        // Sub hangs under main, so there was one group; the unlinked copy adds a second top group.
        Assert.Equal(2, project.Groups.Count);
    }

    [Fact]
    public void DuplicateTreeCopiesATreeWhoseRootIsAnAndGate()
    {
        var data = Project.New(out var root);
        // After the type change the and variable, not root, holds the tree's node, so its key is
        // what the starred key is built from.
        var and = data.SetNodeType(root, NodeBase.NodeTypeEnum.Conjunctive);
        var group = Assert.Single(new GlobalInfoViewModel(data).Groups);

        group.DuplicateCommand.Execute(group);

        var copy = Assert.IsType<ConjunctiveNode>(data.Nodes[and.Key + "*"]);
        Assert.Same(data.Nodes[and.Children[0].Key + "*"], Assert.Single(copy.Children));
    }

    [Fact]
    public void RemovingTheFirstTreeSelectsOneThatRemains()
    {
        var data = Project.New(out var first);
        var second = data.AddNewTree();
        // The removed tree must be the first link so that the current tree has to move to another.
        Assert.Same(first, data.TreeLinks[0].Node);

        data.RemoveTree(first);

        Assert.Same(second, data.CurrentTree);
        Assert.DoesNotContain(data.TreeLinks, link => link.Node == first);
        // Removing a tree also frees its key.
        Assert.False(data.KeyExists(first.Key));
    }

    [Fact]
    public void RenamingTheCurrentTreeMovesItsKeyAndTheLinkText()
    {
        var data = Project.New(out var main);
        var end = (EndPointNode)main.Children[0];
        var sub = data.AddNewTree();
        data.SetEndPointType(end, EndPointTypeEnum.LinkedTree);
        data.SetEndPointLink(end, sub.Key);
        data.CurrentTree = sub;
        var project = new GlobalInfoViewModel(data);

        // Main's key already exists, so this assignment reports an error. The rename to Cooling
        // below is the one that takes effect.
        project.Key = main.Key;
        Assert.NotNull(project.GetErrors(nameof(project.Key)));
        project.Key = "Cooling";

        Assert.Same(sub, data.Nodes["Cooling"]);
        Assert.Equal("Cooling", sub.Key);
        // The linked end point's description shows the link as text that starts with "<=> "
        // followed by the new key.
        Assert.StartsWith("<=> Cooling", end.Description);
        Assert.Same(main, data.Nodes[main.Key]);

        // Renaming another tree leaves the panel's key alone.
        data.SetNodeKey(main, "Plant");

        // The panel's key follows the current tree only, so renaming main leaves it as it is, and
        // the earlier error stays cleared.
        Assert.Equal("Cooling", project.Key);
        Assert.Null(project.GetErrors(nameof(project.Key)));
    }
}
