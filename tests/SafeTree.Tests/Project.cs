using System.Runtime.CompilerServices;
using DraleMex.Security;
using SafeTree.Definitions;
using SafeTree.Models;
using SafeTree.ViewModels;

// NodeGroup's commands and the settings are static, shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SafeTree.Tests;

/// <summary>
/// Joins the model and view models as MainWindow2 does.
/// </summary>
internal static class Project
{
    /// <summary>
    /// The licence manager registers the EC formatters at start, before any project is read.
    /// </summary>
    [ModuleInitializer]
    internal static void InitSecurity() => Security.Init();

    /// <summary>
    /// The start project of MainWindow2.InitData: one Or tree with one end point, keyed by the model.
    /// </summary>
    public static AppDataModel New(out DisjunctiveNode root)
    {
        var data = new AppDataModel();
        root = TestData.GetNewData0();
        root.Traverse(node => node.Key = data.GetRandomKey());
        data.AddTree(root);
        data.CurrentTree = root;
        data.SelectedNode = root;
        return data;
    }

    /// <summary>
    /// The end point panel with the commands that MainWindow2.DisplayNodeInfo gives it.
    /// </summary>
    public static EndPointNodeInfoViewModel EndPointPanel(AppDataModel data, EndPointNode node) => new(data, node)
    {
        DeleteNodeCommand = new(_ => data.DeleteNode(node), _ => data.CanDeleteNode(node)),
        ChangeTypeCommand = new(type => data.SetNodeType(node, type)),
    };
}
