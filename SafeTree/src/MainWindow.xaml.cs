/*
 * Builds a small sample tree and shows it around a current node: a grid of that node's siblings,
 * an editable grid of its children, a list of the path from the root, and a panel with the root's
 * name and FIT. Every navigation, from a Jump button in either grid or a double-click in the path
 * list, goes through NavToNode, which sets _currentNode and rebuilds every view through
 * DisplayData. The Add and Delete menu items on the children grid change the tree and the grid's
 * collection together.
 */
using SafeTree.Models;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Shapes;
using SafeTree.Infrastructure;

namespace SafeTree
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Root of the tree; the global panel always shows its name and FIT, whatever node is
        /// current.
        /// </summary>
        TreeNode _treeTop;
        /// <summary>
        /// Node the views are centred on; it must be set before DisplayData runs, which is why
        /// InitData is called first.
        /// </summary>
        TreeNode _currentNode;

        public MainWindow()
        {
            InitializeComponent();

            InitData();
            DisplayData();
        }

        private void InitData()
        {
            // The root gets null where its children get a parent node, and the display code treats
            // a null Parent as the top of the tree.
            _treeTop = new TreeNode("System", TreeNode.NodeTypeEnum.Or, null, 0, "");
            _treeTop.AddChild("Subsys 1", TreeNode.NodeTypeEnum.EndPoint);
            // This child is built with _treeTop passed to its constructor and then added, so its
            // own children can be attached through the child2 reference.
            TreeNode child2 = new TreeNode("Subsys 2", TreeNode.NodeTypeEnum.And, _treeTop, null, 0);
            _treeTop.AddChild(child2);
            child2.AddChild("Subsys 2.1", TreeNode.NodeTypeEnum.EndPoint);
            child2.AddChild("Subsys 2.2", TreeNode.NodeTypeEnum.EndPoint);

            _currentNode = _treeTop;
        }

        private void DisplayData()
        {
            // The root has no parent, so it is wrapped in a one-element array and shown as its own
            // only sibling; otherwise the grid lists all of the parent's children, the current
            // node included.
            if (_currentNode.Parent == null) DisplaySiblingInfo(new[] { _currentNode });
            else DisplaySiblingInfo(_currentNode.Parent.Children);
            DisplayChildrenInfo(_currentNode);
            DisplayGlobalInfo();

            DisplayDepthInfo(_currentNode);
        }

        private void NavToNode(TreeNode node)
        {
            _currentNode = node;
            DisplayData();
        }


        private void DisplayGlobalInfo()
        {
            // Definitions and children are cleared first because this runs on every navigation and
            // would otherwise stack duplicates. The first column is 0.66 star against the second's
            // 1 star, so labels get 0.66 of 1.66, about 40 percent, of the width.
            gGlobalInfo.ColumnDefinitions.Clear();
            gGlobalInfo.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(0.66, GridUnitType.Star) });
            gGlobalInfo.ColumnDefinitions.Add(new ColumnDefinition() );
            gGlobalInfo.RowDefinitions.Clear();
            gGlobalInfo.RowDefinitions.Add(new RowDefinition());
            gGlobalInfo.RowDefinitions.Add(new RowDefinition());
            gGlobalInfo.RowDefinitions.Add(new RowDefinition());
            gGlobalInfo.RowDefinitions.Add(new RowDefinition());
            gGlobalInfo.Children.Clear();

            TextBlock tbl;
            FrameworkElement ctrl;
            int r = 0;
            tbl = new TextBlock(new Run("System Name"));
            ctrl = new TextBlock(new Run(_treeTop.Name));
            gGlobalInfo.Children.Add(tbl);
            gGlobalInfo.Children.Add(ctrl);
            tbl.SetValue(Grid.RowProperty, r);
            tbl.SetValue(Grid.ColumnProperty, 0);
            ctrl.SetValue(Grid.RowProperty, r);
            ctrl.SetValue(Grid.ColumnProperty, 1);

            r = 1;
            tbl = new TextBlock(new Run("FIT"));
            ctrl = new TextBlock(new Run(_treeTop.Fit.ToString()));
            // The binding replaces the text set from Fit.ToString() above, so the shown value
            // comes from the root's Fit property through the binding.
            ctrl.SetBinding(TextBlock.TextProperty, new Binding() { Source = _treeTop, Path = new PropertyPath("Fit") });
            gGlobalInfo.Children.Add(tbl);
            gGlobalInfo.Children.Add(ctrl);
            tbl.SetValue(Grid.RowProperty, r);
            tbl.SetValue(Grid.ColumnProperty, 0);
            ctrl.SetValue(Grid.RowProperty, r);
            ctrl.SetValue(Grid.ColumnProperty, 1);
        }

        /// <summary>
        /// Rebuilds the sibling grid from scratch on each navigation; unlike the children grid,
        /// Type is plain text here and no add or delete menu is attached.
        /// </summary>
        private void DisplaySiblingInfo(IReadOnlyList<TreeNode> nodes)
        {
            dgSiblings.AutoGenerateColumns = false;
            dgSiblings.CanUserAddRows = false;
            dgSiblings.CanUserDeleteRows = false;
            dgSiblings.CanUserResizeRows = false;

            ObservableCollectionEx<TreeNode> source = new ObservableCollectionEx<TreeNode>(nodes);

            source.PropertyChangedEx += Sibling_PropertyChanged;
            source.CollectionChanged += Sibling_CollectionChanged;
            dgSiblings.ItemsSource = source;

            dgSiblings.Columns.Clear();
            dgSiblings.Columns.Add(new DataGridButtonColumn(
                    (sender, args) =>
                    {
                        // The code expects each button's Tag to hold its DataGridRow, and takes
                        // the clicked node from that row.
                        Button? btn = sender as Button;
                        DataGridRow? dgr = btn.Tag as DataGridRow;

                        // The row's own item is used, so a sorted grid still jumps to the clicked
                        // node.
                        NavToNode((TreeNode)dgr.Item);
                    }) {Header = "Jump"});
            dgSiblings.Columns.Add(new DataGridTextColumn() {Header = "Type", Binding = new Binding("NodeType")});
            dgSiblings.Columns.Add(new DataGridTextColumn() { Header = "Fit", Binding = new Binding("Fit") });
            dgSiblings.Columns.Add(new DataGridTextColumn() { Header = "Name", Binding = new Binding("Name") });

        }
        private void Sibling_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
        }

        private void Sibling_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }


        private void DisplayChildrenInfo(TreeNode node)
        {
            dgChildren.AutoGenerateColumns = false;
            dgChildren.CanUserAddRows = false;
            dgChildren.CanUserDeleteRows = false;
            dgChildren.CanUserResizeRows = false;

            // Changes to the tree reach this collection only through the explicit source updates
            // in the Add and Delete handlers below.
            ObservableCollectionEx<TreeNode> source = new ObservableCollectionEx<TreeNode>(node.Children);
            source.PropertyChangedEx += Children_PropertyChanged;
            source.CollectionChanged += Children_CollectionChanged;
            dgChildren.ItemsSource = source;

            dgChildren.Columns.Clear();
            dgChildren.Columns.Add(new DataGridButtonColumn(
                    (sender, args) =>
                    {
                        Button? btn = sender as Button;
                        DataGridRow? dgr = btn.Tag as DataGridRow;

                        // The row's own item is one of node.Children, in whatever order the grid
                        // is sorted.
                        NavToNode((TreeNode)dgr.Item);
                    }) {Header = "Jump"});
            // Type is editable here through a combo box that lists every NodeTypeEnum value and is
            // bound to each child's NodeType.
            dgChildren.Columns.Add(new DataGridComboBoxColumn()
            {
                Header = "Type",
                ItemsSource = Enum.GetValues(typeof(TreeNode.NodeTypeEnum)),
                SelectedValueBinding = new Binding("NodeType")
            });
            dgChildren.Columns.Add(new DataGridTextColumn() { Header = "Fit", Binding = new Binding("Fit") });
            dgChildren.Columns.Add(new DataGridTextColumn() { Header = "Name", Binding = new Binding("Name") });

            ContextMenu contextMenu = new ContextMenu();
            MenuItem item = new MenuItem() { Header = "Add" };
            item.Click += (object s, RoutedEventArgs a) =>
            {
                // Tree and grid source are updated separately and in the same order, keeping the
                // grid in step with node.Children.
                node.AddChild("New node", TreeNode.NodeTypeEnum.EndPoint);
                // The handler relies on node.Children.Last() being the child that AddChild just
                // created.
                source.Add(node.Children.Last());
            };
            contextMenu.Items.Add(item);
            item = new MenuItem() { Header = "Delete" };
            item.Click += (object s, RoutedEventArgs a) =>
            {
                // With no row selected, Delete does nothing.
                if (dgChildren.SelectedItem != null)
                {
                    TreeNode? child = dgChildren.SelectedItem as TreeNode;
                    node.RemoveChild(child);
                    source.Remove(child);
                }
            };
            contextMenu.Items.Add(item);

            dgChildren.ContextMenu = contextMenu;
        }
        private void Children_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
        }

        private void Children_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Fills the path list with one entry per node from the root down to node, each showing its
        /// level and its parent's child count.
        /// </summary>
        private void DisplayDepthInfo(TreeNode node)
        {
            List<NodeInfoModel> depthList = new List<NodeInfoModel>();

            if (node.Parent == null)
            {
                // A root on its own gets a single entry with SiblingCount 1, counting itself as
                // its only sibling.
                depthList.Add(new NodeInfoModel(node) { SiblingCount = 1 });
            } 
            else
            {
                // Walks upward from node, recording each non-root node with its parent's child
                // count; the root is added last without a SiblingCount.
                TreeNode pointer = node;
                while (pointer.Parent != null)
                {
                    int siblingCount = 1;
                    if (pointer.Parent != null) siblingCount = pointer.Parent.Children.Count;
                    depthList.Add(new NodeInfoModel(pointer) { SiblingCount = siblingCount});
                    pointer = pointer.Parent;
                }
                depthList.Add(new NodeInfoModel(pointer));

            }
            // Reversing puts the root first so levels count from 0. With Subsys 2.1 current, the
            // walk yields Subsys 2.1 (count 2), Subsys 2 (count 2) and System, which become System
            // at 0, Subsys 2 at 1 and Subsys 2.1 at 2.
            depthList.Reverse();

            int depthCounter = 0;
            foreach (NodeInfoModel model in depthList)
            {
                model.Depth = depthCounter++;
            }

            lvDepthView.ItemsSource = new ObservableCollectionEx<NodeInfoModel>(depthList);

            GridView gridView = lvDepthView.View as GridView;
            gridView.Columns.Clear();
            gridView.Columns.Add(new GridViewColumn() { Header = "Level", DisplayMemberBinding = new Binding("Depth") });
            gridView.Columns.Add(new GridViewColumn() { Header = "Count", DisplayMemberBinding = new Binding("SiblingCount") });
            gridView.Columns.Add(new GridViewColumn() { Header = "Name", DisplayMemberBinding = new Binding("Name") });
            lvDepthView.MouseDoubleClick += (sender, args) =>
            {
                ListView? source = sender as ListView;
                // A double-click with nothing selected is ignored; otherwise the selected entry's
                // node becomes current.
                NodeInfoModel? selected = source.SelectedItem as NodeInfoModel;
                if (selected == null) return;

                NavToNode(selected.Node);

                args.Handled = true;
            };
        }
    }
}
