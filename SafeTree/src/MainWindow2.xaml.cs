/*
 * Hosts the main editing window for fault trees. It keeps an AppDataModel holding several trees,
 * lays out the current tree with TreeArranger into rows of VisualNode, paints them on a SkiaSharp
 * viewport through TreePainter, and maps mouse clicks back to nodes through hit-test rectangles
 * that are rebuilt on each paint. Change events from every node of the current tree, from the
 * model's node collection and from the model itself feed back into re-layout, repainting, the node
 * detail panel and a dirty flag shown in the title. InitData must run before InitLogic, and
 * InitLogic before DisplayDataInit, because the arrangement fills _visualNodes[0][0], which later
 * steps read. Projects are saved and loaded as MessagePack bytes, FMEA items are imported from
 * semicolon-separated CSV, and printing renders one 300 DPI tree bitmap per A4 landscape page.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SafeTree.Models;
using SafeTree.ViewModels;
using SafeTree.Definitions;
using SafeTree.Graph;
using SafeTree.Infrastructure;
using System.Windows.Documents;
using System.Globalization;
using SafeTree.Support;
using System.Windows.Media.Imaging;
using System.Text;


namespace SafeTree
{
    /// <summary>
    /// Interaction logic for MainWindow2.xaml
    /// </summary>
    public partial class MainWindow2 : Window
    {
        /// <summary>
        /// Resolved once per process from the current user's local application data folder.
        /// </summary>
        public static string LocalAppDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleMex", "SafeTree");

        /// <summary>
        /// Static field initializers run in textual order, so LocalAppDataDir is already set when
        /// this combines it.
        /// </summary>
        public static string LicenseDir = Path.Combine(LocalAppDataDir, "License");


        /// <summary>
        /// Wires the close confirmation, builds default data and its subscriptions, hooks viewport
        /// input, then applies the license state and an optional project path passed as App.Arg.
        /// </summary>
        public MainWindow2()
        {
            this.InitializeComponent();
            // Closing is cancelled only when there are unsaved changes and the user does not
            // answer Yes; No is the default button.
            this.Closing += (s, e) =>
            {
                if (_isDirty == false)
                {
                    return;
                }

                if (MessageBox.Show("You have unsaved changes. Quit without saving?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                }
            };
            // InitData fills _appData, InitLogic arranges it into _visualNodes and subscribes, and
            // DisplayDataInit then reads _visualNodes[0][0], so this order must hold.
            InitData();
            InitLogic();
            skViewport.PaintSurface += SkViewport_PaintSurface;
            skViewport.MouseDown += SkViewport_MouseDown;
            skViewport.MouseWheel += SkViewport_MouseWheel;
            skViewport.MouseUp += SkViewport_MouseUp;
            skViewport.MouseMove += SkViewport_MouseMove;
            DisplayDataInit();


            // License features
            if (App.LicenseManager.CheckFeature("SafeFTA") == true)
            {
                // The menu items keep their XAML state unless the feature is already licensed; the
                // handler below keeps them in step with later license changes.
                miFileSaveAs.IsEnabled = true;
                miFileSave.IsEnabled = true;
                miFileLoad.IsEnabled = true;
                miFilePrint.IsEnabled = true;
            }

            // Toggles all four file items together for the lifetime of the window, which also
            // drives the CanExecute handlers of the routed Save, Open and Print commands.
            App.LicenseManager.FeatureLicenseUpdated += (feature, isActive) =>
            {
                if (feature == "SafeFTA")
                {
                    miFileSaveAs.IsEnabled = isActive;
                    miFileSave.IsEnabled = isActive;
                    miFileLoad.IsEnabled = isActive;
                    miFilePrint.IsEnabled = isActive;
                }
            };


            // Open project file handling
            if (!string.IsNullOrEmpty(App.Arg))
            {
                // The extension comparison is ordinal, so for example 'tree.FTA' goes to the error
                // branch even when the file exists.
                if (File.Exists(App.Arg) && Path.GetExtension(App.Arg) == ".fta")
                {
                    // Path and name are set before Load, so the title refreshed through MarkClean
                    // shows the project name, here without its extension.
                    _currentProjectPath = App.Arg;
                    _currentProjectName = Path.GetFileNameWithoutExtension(App.Arg);
                    Load(App.Arg);
                }
                else
                {
                    MessageBox.Show("Invalid file format.", "Loading error");
                }
            }

            // Resets the dirty flag and the title after start-up, whether or not a project was
            // loaded.
            MarkClean();

            // Allow use of CodePage encoding
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Builds a fresh model from TestData.GetNewData0, replaces every node's key with one from
        /// GetRandomKey, registers the tree, and makes its root both the current tree and the
        /// selected node.
        /// </summary>
        private void InitData()
        {
            var graphInfo = TestData.GetNewData0();
            _appData = new AppDataModel();

            // Keys are replaced before AddTree, so the model receives a tree that already carries
            // keys from its own generator.
            graphInfo.Traverse(node => node.Key = _appData.GetRandomKey());

            _appData.AddTree(graphInfo);
            _appData.CurrentTree = graphInfo;
            _appData.SelectedNode = graphInfo;
        }

        /// <summary>
        /// Builds a sample tree of fixed shape: a disjunctive root with an end point and a
        /// diagnosed child, which has two end points of its own; each node gets a random cut of the
        /// Latin text and a random Lambda.
        /// </summary>
        private NodeBase GetTestData()
        {
            var rand = new Random();
            string GetLorem() => StringHelper.CutOnSpace("Lorem ipsum dolor sit amet, consectetur adipiscing elit, sed eiusmod tempor incidunt ut labore et dolore magna aliqua. Ut enim ad minim veniam, quis nostrud exercitation ullamco laboris nisi ut aliquid ex ea commodi consequat. Quis aute iure reprehenderit in voluptate velit esse cillum dolore eu fugiat nulla pariatur. Excepteur sint obcaecat cupiditat non proident, sunt in culpa qui officia deserunt mollit anim id est laborum.", rand);
            // rand.Next(10000) yields 0 to 9999, so Lambda lies between 0.000 and 9.999; for
            // example, 4321 becomes 4.321.
            double GetFit() => rand.Next(10000) / 1000.0;

            var root = new DisjunctiveNode { Key = "System", Description = GetLorem(), Lambda = GetFit() };
            DiagnosedNode diagnosed;
            root.AddChild(new EndPointNode { Key = "Subsys 1", Description = GetLorem(), Lambda = GetFit() });
            // The assignment inside the call keeps a typed reference, so the diagnosed node can
            // receive its own children.
            root.AddChild(diagnosed = new DiagnosedNode { Key = "Subsys 2", Description = GetLorem(), Lambda = GetFit() });
            diagnosed.AddChild(new EndPointNode { Key = "Subsys 2.1", Description = GetLorem(), Lambda = GetFit() });
            diagnosed.AddChild(new EndPointNode { Key = "Subsys 2.2", Description = GetLorem(), Lambda = GetFit() });
            return root;
        }

        /// <summary>
        /// Reverses InitLogic by detaching the handlers from every node of the current tree and
        /// from the model, so the old model no longer drives this window once it is replaced.
        /// </summary>
        private void DisposeLogic()
        {
            _appData.CurrentTree.Traverse(node =>
            {
                // Removing a handler that is not attached leaves the event unchanged, so nodes
                // that were never subscribed are harmless here.
                node.CollectionChanged -= Tree_CollectionChanged!;
                node.PropertyChanged -= Tree_PropertyChanged!;
            });
            _appData.Nodes.CollectionChanged -= Nodes_CollectionChanged;
            _appData.PropertyChanged -= AppData_PropertyChanged;
        }

        /// <summary>
        /// Requests a view refit on the next paint, arranges the current tree into _visualNodes
        /// (passed by ref so the arranger can fill or replace it), and subscribes to every node and
        /// to the model.
        /// </summary>
        private void InitLogic()
        {
            // Set before arranging, so the next PaintSurface recomputes _matrix to fit the new
            // layout and refreshes _dpiFactor.
            _willNormalize = true;
            _treeArranger.Arrange(_appData.CurrentTree, ref _visualNodes);
            _appData.CurrentTree.Traverse(node =>
            {
                node.CollectionChanged += Tree_CollectionChanged!;
                node.PropertyChanged += Tree_PropertyChanged!;
            });
            _appData.Nodes.CollectionChanged += Nodes_CollectionChanged;
            _appData.PropertyChanged += AppData_PropertyChanged;
        }


        /// <summary>
        /// Only two model properties are handled: a CurrentTree change rebuilds the view, and a
        /// FmeaItems change clears the detail panel and marks the project dirty. Every other
        /// property, SelectedNode included, is ignored.
        /// </summary>
        private void AppData_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // A tree switch only changes the view, so it is not marked dirty here.
                case "CurrentTree":
                    DisplayTree(_appData.CurrentTree);
                    return;

                case "FmeaItems":
                    break;

                default:
                    return;
            }

            // Passing null empties the node detail panel through DisplayNodeInfo(null) and unmarks
            // the regions that were selected.
            SelectNode(null);
            MarkDirty();
        }

        /// <summary>
        /// Keeps subscriptions in step with the model's keyed node collection. Nodes added to the
        /// current tree, which is found through FindTop, get both handlers on their whole subtree,
        /// and removed nodes lose them. Nodes of other trees stay unsubscribed because only the
        /// current tree is shown. Add and Remove mark the project dirty; other actions are ignored.
        /// </summary>
        private void Nodes_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // Each changed item is a key and node pair from the keyed collection.
                foreach (KeyValuePair<string, NodeBase> kvp in e.NewItems!)
                {
                    NodeBase node = kvp.Value;
                    // FindTop walks up to the root; comparing that root with CurrentTree limits
                    // subscriptions to the tree on screen.
                    if (node.FindTop() == _appData.CurrentTree)
                    {
                        node.Traverse(n =>
                        {
                            n.PropertyChanged += Tree_PropertyChanged!;
                            n.CollectionChanged += Tree_CollectionChanged!;
                        });
                    }
                }
                MarkDirty();
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (KeyValuePair<string, NodeBase> kvp in e.OldItems!)
                {
                    NodeBase node = kvp.Value;
                    if (node.FindTop() == _appData.CurrentTree)
                    {
                        node.Traverse(n =>
                        {
                            n.PropertyChanged -= Tree_PropertyChanged!;
                            n.CollectionChanged -= Tree_CollectionChanged!;
                        });
                    }
                }
                MarkDirty();
            }
        }

        /// <summary>
        /// A property edit does not re-arrange the layout; the project is marked dirty and
        /// repainted with the existing layout.
        /// </summary>
        private void Tree_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            MarkDirty();
            skViewport.InvalidateVisual();
        }

        /// <summary>
        /// A structural change re-arranges the whole current tree but keeps _matrix, so the user's
        /// pan and zoom survive. The Selected flags of the visual nodes are then recomputed from
        /// _appData.SelectedNode.
        /// </summary>
        private void Tree_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            _treeArranger.Arrange(_appData.CurrentTree, ref _visualNodes);

            foreach (var list in _visualNodes)
            {
                foreach (var vn in list)
                {
                    vn.Selected = _appData.SelectedNode == vn.Node;
                }
            }


            MarkDirty();
            skViewport.InvalidateVisual();
        }

        /// <summary>
        /// Dragging with the left button pans the view. Each move adds the mouse delta to the
        /// translation of _matrix after converting it from device-independent units to surface
        /// pixels through _dpiFactor. For example, with a factor of 0.667 a 10-unit move shifts the
        /// view by 15 pixels. No panning happens while the context menu is open.
        /// </summary>
        private void SkViewport_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && skViewport.ContextMenu.IsVisible == false)
            {
                e.Handled = true;
                // Tells the following MouseUp that this gesture was a drag, so it does not select
                // anything.
                _isPanning = true;
                Point newPos = e.GetPosition(sender as IInputElement);
                // _mouseLast is seeded by MouseDown and advanced here, so each event adds only the
                // movement since the previous one.
                Vector delta = (newPos - _mouseLast);
                _mouseLast = newPos;
                _matrix.TransX += (float)(delta.X / _dpiFactor.X);
                _matrix.TransY += (float)(delta.Y / _dpiFactor.Y);
                skViewport.InvalidateVisual();
            }
        }

        /// <summary>
        /// A left click that did not pan selects the hit-test region containing the point and
        /// clears the mark on the others. The result is pushed to the model and the detail panel; a
        /// click on empty space selects nothing.
        /// </summary>
        private void SkViewport_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            e.Handled = true;

            // Ignore button up after panning
            if (_isPanning)
            {
                _isPanning = false;
                return;
            }

            // The position is in device-independent units, the same space into which
            // UpdateHitTestRegions maps the _regions rectangles.
            var mousePt = new SKPoint((float)e.GetPosition(sender as IInputElement).X, (float)e.GetPosition(sender as IInputElement).Y);

            bool dirty = false;
            VisualNode<NodeBase?> selected = null!;
            // When regions overlap, the last containing region becomes the selection, but every
            // containing region stays marked Selected.
            foreach ((VisualNode<NodeBase?> node, SKRect bounds) in _regions)
            {
                if (bounds.Contains(mousePt.X, mousePt.Y))
                {
                    selected = node;
                    dirty = true;
                    node.Selected = true;
                    continue;
                }

                if (node.Selected)
                {
                    dirty = true;
                    node.Selected = false;
                }
            }

            // On empty space selected is null, so the model's selection is cleared too, unlike
            // SelectNode, which writes only on a match.
            _appData.SelectedNode = selected?.Node;
            
            DisplayNodeInfo(selected?.Node);
            if (dirty)
            {
                skViewport.InvalidateVisual();
            }
        }

        /// <summary>
        /// Records the press position as the origin for panning and clears keyboard focus from the
        /// window's focus scope and from the keyboard.
        /// </summary>
        private void SkViewport_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _mouseLast = e.GetPosition(sender as IInputElement);
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this), null);
            Keyboard.ClearFocus();
        }

        /// <summary>
        /// Zooms by a factor of 1.1 per wheel event around the view centre. The centre is mapped
        /// back into tree coordinates, scaled, and mapped forward again; the difference is added to
        /// the translation before the scale is applied. Only the sign of Delta counts, so any wheel
        /// step zooms by exactly one step.
        /// </summary>
        private void SkViewport_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;
            var viewSize = skViewport.RenderSize;
            var viewCenter = new SKPoint((float)viewSize.Width / 2, (float)viewSize.Height / 2);

            var zoomMatrix = new SKMatrix();
            // This matrix maps tree coordinates to device-independent units, carrying over only
            // the scale and translation of _matrix, each multiplied by _dpiFactor.
            zoomMatrix.SetScaleTranslate(_matrix.ScaleX * _dpiFactor.X, _matrix.ScaleY * _dpiFactor.Y, _matrix.TransX * _dpiFactor.X, _matrix.TransY * _dpiFactor.Y);
            if (zoomMatrix.TryInvert(out var zoomMatrixInv))
            {
                // anchor is the tree point that currently lies under the view centre.
                var anchor = zoomMatrixInv.MapPoint(viewCenter);
                SKMatrix scalingMatrix =
                    (e.Delta > 0) ?
                    SKMatrix.MakeScale(1.1f, 1.1f) :
                    SKMatrix.MakeScale(1 / 1.1f, 1 / 1.1f);
                var scaledAnchor = scalingMatrix.MapPoint(anchor);
                // Example with unit scale, no translation and a factor of 1: centre (400,300),
                // anchor (400,300), scaled anchor (440,330), offset (-40,-30). After the shift and
                // the 1.1 scale, the anchor lands on the centre again.
                var offsetNewWindow = viewCenter - zoomMatrix.MapPoint(scaledAnchor);
                _matrix.TransX += (float)(offsetNewWindow.X / _dpiFactor.X);
                _matrix.TransY += (float)(offsetNewWindow.Y / _dpiFactor.Y);
                // PreConcat applies the scale before the existing transform, that is in tree
                // coordinates, which is why the translation is corrected first.
                SKMatrix.PreConcat(ref _matrix, scalingMatrix);
            }
            else
            {
                Console.WriteLine("Unable to invert matrix");
            }
            skViewport.InvalidateVisual();
        }

        /// <summary>
        /// After each paint, rebuilds one rectangle per visual node in device-independent units,
        /// the space of mouse positions, by mapping the node's Bounds through _matrix scaled by
        /// _dpiFactor. _regions remains unset until the first paint.
        /// </summary>
        private void UpdateHitTestRegions()
        {
            var regions = new List<(VisualNode<NodeBase?>, SKRect)>();
            foreach (var list in _visualNodes)
            {
                foreach (var vn in list)
                {
                    var zoomMatrix = new SKMatrix();
                    zoomMatrix.SetScaleTranslate(_matrix.ScaleX* _dpiFactor.X, _matrix.ScaleY* _dpiFactor.Y, _matrix.TransX* _dpiFactor.X, _matrix.TransY* _dpiFactor.Y);
                    var newRect = zoomMatrix.MapRect(vn.Bounds);
                    regions.Add((vn, newRect));
                }
            }
            _regions = regions.ToArray();
        }

        /// <summary>
        /// Replaced as a whole by InitData and Load; all subscriptions are tied to the instance
        /// held here, so DisposeLogic has to run on the old instance first.
        /// </summary>
        private AppDataModel _appData = null!;
        private string? _currentProjectPath;
        private string? _currentProjectName;
        private TreeArranger<NodeBase?> _treeArranger = new TreeArranger<NodeBase?>();
        private TreePainter _treePainter = new TreePainter();
        /// <summary>
        /// Layout rows produced by the arranger; the root's visual node sits at [0][0], which
        /// DisplayTree and DisplayDataInit read directly.
        /// </summary>
        private List<List<VisualNode<NodeBase?>>> _visualNodes = new List<List<VisualNode<NodeBase?>>>();
        /// <summary>
        /// One screen rectangle per visual node, in device-independent units, as of the last paint.
        /// </summary>
        private (VisualNode<NodeBase?>, SKRect)[] _regions = null!;
        /// <summary>
        /// Transform from tree coordinates to surface pixels; panning and zooming edit it, and a
        /// normalization replaces it.
        /// </summary>
        private SKMatrix _matrix;
        /// <summary>
        /// When true, the next paint refits _matrix to the layout and reads the DPI factor again.
        /// </summary>
        private bool _willNormalize;
        private TreeContextModel _treeContext = new TreeContextModel();
        private bool _isPanning;
        private Point _mouseLast;
        /// <summary>
        /// Device-independent units per surface pixel on each axis; stays 1 until the first
        /// normalizing paint.
        /// </summary>
        private SKPoint _dpiFactor = new SKPoint { X = 1, Y = 1 };
        /// <summary>
        /// Set by MarkDirty and cleared by MarkClean; the close prompt, New and the title read it.
        /// </summary>
        private bool _isDirty;

        /// <summary>
        /// Paints the current layout with the current transform, then refreshes the hit-test
        /// rectangles so clicks match what was just drawn.
        /// </summary>
        private void SkViewport_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            var canvas = e.Surface.Canvas;
            var size = e.Info.Size; // native size

            // Normalization is done here because only the paint event knows the surface's pixel
            // size. For example, a 1000-unit-wide control on a 1500-pixel surface gives X = 0.667.
            if (_willNormalize)
            {
                _willNormalize = false;
                _matrix = _treePainter.GetNormalization(size, _visualNodes);

                var controlSize = skViewport.RenderSize;
                _dpiFactor = new SKPoint
                {
                    X = (float)(controlSize.Width / size.Width),
                    Y = (float)(controlSize.Height / size.Height)
                };
            }

            _treePainter.DrawCanvas(canvas, _visualNodes, _matrix);
            UpdateHitTestRegions();
        }

        /// <summary>
        /// Marks the surface centre twice. An orange dot is drawn in tree coordinates, with
        /// MapRadius turning 5 surface pixels into tree units. An 8-pixel black ring is then drawn
        /// with the matrix reset; Save and Restore bring back the canvas transform afterwards.
        /// </summary>
        private static void PaintCenter(SKPaintSurfaceEventArgs e)
        {
            var canvas = e.Surface.Canvas;
            var size = e.Info.Size;
            var center = new SKPoint { X = size.Width / 2f, Y = size.Height / 2f };
            if (canvas.TotalMatrix.TryInvert(out var inverse))
            {
                center = inverse.MapPoint(center);
                canvas.DrawCircle(center, inverse.MapRadius(5), new SKPaint { Color = SKColors.Orange, IsAntialias = true});
            }
            canvas.Save();
            canvas.ResetMatrix();

            canvas.DrawCircle(new SKPoint { X = size.Width / 2f, Y = size.Height / 2f }, 8, new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Stroke, IsAntialias = true });
            canvas.Restore();
        }

        /// <summary>
        /// Clears the surface and fills a centred red rectangle of half its width and height; for
        /// example, an 800x600 surface gets a 400x300 box at (200,150).
        /// </summary>
        private static void PaintTest(SKPaintSurfaceEventArgs e)
        {
            var canvas = e.Surface.Canvas;

            canvas.Clear();

            var size = e.Info.Size;
            float w = size.Width * 0.5f;
            float h = size.Height * 0.5f;
            var brush = new SKPaint { Color = SKColors.Red };
            canvas.DrawRect(size.Width / 2f - w / 2, size.Height / 2f - h / 2, w, h, brush);
        }

        #region UI Status event handling

        /// <summary>
        /// Selects a node in code rather than by clicking. It marks the region whose node matches,
        /// unmarks the others, and repaints if any flag was touched. It updates the model only when
        /// a match is found and always refreshes the detail panel.
        /// </summary>
        private void SelectNode(NodeBase? node)
        {
            VisualNode<NodeBase?>? selected = null;
            bool dirty = false;

            foreach ((VisualNode<NodeBase?> vn, SKRect bounds) in _regions)
            {
                // Mark selected region and store selected node
                if (vn.Node == node)
                {
                    selected = vn;
                    // dirty is also set when the region was already marked, so a repaint is
                    // requested even if nothing visibly changed.
                    dirty = true;
                    vn.Selected = true;
                    continue;
                }

                // Unmark previously selected region if exists
                if (vn.Selected)
                {
                    dirty = true;
                    vn.Selected = false;
                }
            }

            if (dirty)
            {
                skViewport.InvalidateVisual();
            }

            if (selected != null)
            {
                _appData.SelectedNode = selected.Node;
            }

            DisplayNodeInfo(selected?.Node);
        }

        #endregion

        #region Tree processing

        /// <summary>
        /// Switches the view to another tree: the handlers move from the old tree to the new one,
        /// the layout is rebuilt, the new root is marked and shown, and a refit is requested.
        /// </summary>
        private void DisplayTree(NodeBase? node)
        {
            // The handlers are removed from the tree shown so far, whose root the last arrange put
            // at [0][0], before the new one is arranged and subscribed. This avoids a double
            // subscription when the same tree is shown again.
            _visualNodes[0][0].Node!.Traverse(current =>
            {
                current.CollectionChanged -= Tree_CollectionChanged!;
                current.PropertyChanged -= Tree_PropertyChanged!;
            });

            // The arranger overwrites _visualNodes, so [0][0] below refers to the new root.
            _treeArranger.Arrange(node, ref _visualNodes);
            
            node!.Traverse(current =>
            {
                current.CollectionChanged += Tree_CollectionChanged!;
                current.PropertyChanged += Tree_PropertyChanged!;
            });

            // Only the visual mark is set here; callers that need the model selection changed set
            // SelectedNode themselves.
            _visualNodes[0][0].Selected = true;

            DisplayNodeInfo(node);

            // Every tree switch resets pan and zoom to fit the new tree.
            _willNormalize = true;

            skViewport.InvalidateVisual();
        }

        #endregion

        /// <summary>
        /// Shows a freshly built or loaded model. It binds the global panel, selects the current
        /// tree's root in both the model and the view, shows its details and updates the title.
        /// InitLogic must already have filled _visualNodes.
        /// </summary>
        private void DisplayDataInit()
        {
            DisplayGlobalInfo();
            _appData.SelectedNode = _appData.CurrentTree;

            _visualNodes[0][0].Selected = true;
            DisplayNodeInfo(_appData.SelectedNode);

            SetTitle();
        }

        /// <summary>
        /// Replaces the global panel's view model, calling Detach on the previous one first, and
        /// wires the group commands straight to model operations.
        /// </summary>
        private void DisplayGlobalInfo()
        {
            // Dispose current content
            (GlobalInfo.DataContext as IViewModel)?.Detach();

            var viewModel = new GlobalInfoViewModel(_appData);

            // Set up commands
            viewModel.AddGroupCommand = new(_ => _appData.AddNewTree());
            viewModel.RemoveGroupCommand = new(x => _appData.RemoveTree(x!));
            // The CurrentTree change is what AppData_PropertyChanged answers with DisplayTree; the
            // new root then also becomes the selected node.
            viewModel.SelectGroupCommand = new(x =>
            {
                _appData.CurrentTree = x;
                _appData.SelectedNode = x;
            });
            GlobalInfo.DataContext = viewModel;
        }

        /// <summary>
        /// Chooses a data template and a view model by the node's runtime type and wires the add,
        /// delete, type-change and, for end points, view commands to the model. Detach is called on
        /// the previous view model before the new one is bound. A null node empties the panel.
        /// </summary>
        private void DisplayNodeInfo(NodeBase? node)
        {
            // Dispose current content
            (NodeInfo.DataContext as IViewModel)?.Detach();

            // Set template
            switch (node)
            {
                case DisjunctiveNode x:
                    NodeInfo.ContentTemplate = Resources["DisjunctiveNodeDataTemplate"] as DataTemplate;
                    var vmDis = new DisjunctiveNodeInfoViewModel(_appData, x);

                    vmDis.AddChildCommand = new(_ => _appData.AddChildNode(x));
                    // CanDeleteNode serves as the command's CanExecute, so the delete control
                    // follows the model's rule for that node.
                    vmDis.DeleteNodeCommand = new(_ => _appData.DeleteNode(node!), _ => _appData.CanDeleteNode(node!));
                    // Switching between the two gate types asks for confirmation first; any other
                    // target type goes straight to SetNodeType. The node SetNodeType returns is
                    // what gets displayed afterwards.
                    vmDis.ChangeTypeCommand = new(n =>
                    {
                        // Example: a Disjunctive node asked to become Conjunctive prompts, while
                        // the same node asked to become any other type does not.
                        if (node!.Type == NodeBase.NodeTypeEnum.Disjunctive && n == NodeBase.NodeTypeEnum.Conjunctive
                            ||
                            node!.Type == NodeBase.NodeTypeEnum.Conjunctive && n == NodeBase.NodeTypeEnum.Disjunctive)
                        {
                            if (MessageBox.Show(
                                    "Switching between 'Or' and 'And' will delete all child nodes and cannot be undone. Continue?",
                                    "Gate Change Warning", MessageBoxButton.YesNo, MessageBoxImage.None,
                                    MessageBoxResult.No) != MessageBoxResult.Yes)
                            {
                                return;
                            }
                        }

                        var newNode = _appData.SetNodeType(node!, n);

                        // A node without a parent is a tree root, so the root visual and the
                        // subscriptions must be rebuilt through DisplayTree; otherwise only the
                        // panel is shown for the new node.
                        if (newNode.Parent == null)
                        {
                            DisplayTree(newNode);
                        }
                        else
                        {
                            DisplayNodeInfo(newNode);
                        }
                    });
                    NodeInfo.DataContext = vmDis;
                    break;

                // Same wiring as the disjunctive case, with the conjunctive template and view
                // model.
                case ConjunctiveNode x:
                    NodeInfo.ContentTemplate = Resources["ConjunctiveNodeDataTemplate"] as DataTemplate;
                    var vmCon = new ConjunctiveNodeInfoViewModel(_appData, x);

                    vmCon.AddChildCommand = new(_ => _appData.AddChildNode(x));
                    vmCon.DeleteNodeCommand = new(_ => _appData.DeleteNode(node!), _ => _appData.CanDeleteNode(node!));
                    vmCon.ChangeTypeCommand = new(n =>
                    {
                        if (node!.Type == NodeBase.NodeTypeEnum.Disjunctive && n == NodeBase.NodeTypeEnum.Conjunctive
                            ||
                            node!.Type == NodeBase.NodeTypeEnum.Conjunctive && n == NodeBase.NodeTypeEnum.Disjunctive)
                        {
                            if (MessageBox.Show(
                                    "Switching between 'Or' and 'And' will delete all child nodes and cannot be undone. Continue?",
                                    "Gate Change Warning", MessageBoxButton.YesNo, MessageBoxImage.None,
                                    MessageBoxResult.No) != MessageBoxResult.Yes)
                            {
                                return;
                            }
                        }

                        var newNode = _appData.SetNodeType(node!, n);

                        if (newNode.Parent == null)
                        {
                            DisplayTree(newNode);
                        }
                        else
                        {
                            DisplayNodeInfo(newNode);
                        }
                    });
                    NodeInfo.DataContext = vmCon;
                    break;

                // Diagnosed nodes get no add-child command, and their type change has no prompt
                // because the prompt only covers switching between the two gate types.
                case DiagnosedNode x:
                    NodeInfo.ContentTemplate = Resources["DiagnosedNodeDataTemplate"] as DataTemplate;
                    var vmDiagnosed = new DiagnosedNodeInfoViewModel(_appData, x);

                    vmDiagnosed.DeleteNodeCommand = new(_ => _appData.DeleteNode(node!), _ => _appData.CanDeleteNode(node!));
                    vmDiagnosed.ChangeTypeCommand = new(n =>
                    {
                        var newNode = _appData.SetNodeType(node!, n);

                        if (newNode.Parent == null)
                        {
                            DisplayTree(newNode);
                        }
                        else
                        {
                            DisplayNodeInfo(newNode);
                        }
                    });
                    NodeInfo.DataContext = vmDiagnosed;
                    break;

                // End points are wired like diagnosed nodes, plus a view command that opens the
                // tree they link to.
                case EndPointNode x:
                    NodeInfo.ContentTemplate = Resources["EndPointNodeDataTemplate"] as DataTemplate;
                    var vmEndpoint = new EndPointNodeInfoViewModel(_appData, x);

                    vmEndpoint.DeleteNodeCommand = new(_ => _appData.DeleteNode(node!), _ => _appData.CanDeleteNode(node!));
                    vmEndpoint.ChangeTypeCommand = new(n =>
                    {
                        var newNode = _appData.SetNodeType(node!, n);

                        if (newNode.Parent == null)
                        {
                            DisplayTree(newNode);
                        }
                        else
                        {
                            DisplayNodeInfo(newNode);
                        }
                    });
                    vmEndpoint.ViewCommand = new(_ =>
                    {
                        // The view button is enabled only while a tree is linked, so the link is a
                        // NodeBase here.
                        _appData.CurrentTree = x.Link as NodeBase;
                        // The linked root becomes the selection, as the group select command does.
                        _appData.SelectedNode = _appData.CurrentTree;
                    });
                    NodeInfo.DataContext = vmEndpoint;
                    break;

                // A null node clears both the template and the DataContext.
                case null:
                    NodeInfo.ContentTemplate = null;
                    NodeInfo.DataContext = null;
                    break;
            }
        }

        /// <summary>
        /// Saves to the known path, asking for one first when none is set. The whole model is
        /// serialized with MessagePack and written over any existing file. A cancelled dialog
        /// leaves the path and name unchanged.
        /// </summary>
        private void MiFileSave_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_currentProjectPath))
            {
                var dialog = new Microsoft.Win32.SaveFileDialog();
                dialog.Filter = "FTA files (*.fta)|*.fta";
                if (dialog.ShowDialog(this) != true)
                {
                    return;
                }

                // SafeFileName keeps the extension, so the title shows, for example, 'SafeTree
                // (plant.fta)', whereas a project opened at start-up shows its name without the
                // extension.
                _currentProjectName = dialog.SafeFileName;
                _currentProjectPath = dialog.FileName;
            }

            try
            {
                // Serialization finishes before the file is opened, so a serializer error leaves
                // the existing file untouched; FileMode.Create truncates it only once the bytes
                // are ready.
                var content = MessagePack.MessagePackSerializer.Serialize(_appData);
                using var fs = new FileStream(_currentProjectPath!, FileMode.Create);
                fs.Write(content, 0, content.Length);
                // Only a completed write clears the dirty flag; on failure the message is shown
                // and the flag stays set.
                MarkClean();
            }
            catch (Exception e2)
            {
                MessageBox.Show(e2.Message, "Save error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Always asks for a path, adopts it and updates the title before writing, then saves the
        /// same way as MiFileSave_Click. If the write fails, the new path stays current.
        /// </summary>
        private void MiFileSaveAs_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.Filter = "FTA files (*.fta)|*.fta";
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            _currentProjectName = dialog.SafeFileName;
            _currentProjectPath = dialog.FileName;
            SetTitle();

            try
            {
                var content = MessagePack.MessagePackSerializer.Serialize(_appData);
                using var fs = new FileStream(_currentProjectPath!, FileMode.Create);
                fs.Write(content, 0, content.Length);
                MarkClean();
            }
            catch (Exception e2)
            {
                MessageBox.Show(e2.Message, "Save error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Adopts the chosen path and name before Load, which refreshes the title through
        /// MarkClean.
        /// </summary>
        private void MiFileLoad_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = "FTA files (*.fta)|*.fta";
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            _currentProjectName = dialog.SafeFileName;
            _currentProjectPath = dialog.FileName;
            Load(_currentProjectPath);
        }

        /// <summary>
        /// Deserializes a whole AppDataModel from the file. Only on success are the handlers
        /// detached from the old model and the new model installed, subscribed, displayed and
        /// marked clean. On any exception the message is shown and the project path and name are
        /// cleared, while the current model and its subscriptions stay as they are.
        /// </summary>
        private void Load(string path)
        {
            AppDataModel newAppData;
            try
            {
                newAppData = MessagePack.MessagePackSerializer.Deserialize<AppDataModel>(File.ReadAllBytes(path));
                DisposeLogic();
            }
            catch (Exception e2)
            {
                MessageBox.Show(e2.Message, "Load error", MessageBoxButton.OK, MessageBoxImage.Error);
                ClearProject();
                return;
            }

            // InitLogic sets _willNormalize, so the loaded tree is refit on the repaint requested
            // below.
            _appData = newAppData!;
            InitLogic();

            DisplayDataInit();
            MarkClean();
            skViewport.InvalidateVisual();
        }

        /// <summary>
        /// Asks for confirmation only when there are unsaved changes. It then replaces the model
        /// with fresh default data using the constructor's sequence and clears the project path, so
        /// the next Save asks for one.
        /// </summary>
        private void MiFileNew_Click(object sender, RoutedEventArgs e)
        {
            if (_isDirty && MessageBox.Show("Discard unsaved changes?", "New File", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            DisposeLogic();
            InitData();
            InitLogic();
            DisplayDataInit();
            ClearProject();
            MarkClean();

            skViewport.InvalidateVisual();
        }

        /// <summary>
        /// Refits the view on the next paint, discarding any pan and zoom.
        /// </summary>
        private void MiResetView_Click(object sender, RoutedEventArgs e)
        {
            _willNormalize = true;
            skViewport.InvalidateVisual();
        }

        /// <summary>
        /// Builds a fixed document with one A4 landscape page per item reached by traversing each
        /// entry of TreeLinks. Each page holds a PrintDesign with the project name, node key,
        /// description, page number and a bitmap of the tree arranged from that node. The document
        /// then goes to the chosen printer. A bitmap failure abandons the whole job before anything
        /// is sent.
        /// </summary>
        private void MiFilePrint_Click(object sender, RoutedEventArgs e)
        {
            // Check if printer exists
            var dialog = new System.Windows.Controls.PrintDialog();
            // ShowDialog returns a nullable bool, so only an explicit false cancels.
            if (dialog.ShowDialog() == false)
            {
                return;
            }

            // Canvas dimensions (A4 landscape at 96 DPI, margins of 0.394 in)
            double pageWidth = 1122.24;
            double pageHeight = 793.92;
            // 75.648 is two margins of 37.824 (0.394 in each at 96 DPI), so the content area is
            // 1122.24 - 75.648 = 1046.592 units wide.
            double contentWidth = pageWidth - 75.648;
            double contentHeight = pageHeight - 75.648;

            var doc = new FixedDocument();
            
            // Calc total pages
            int totalPages = 0;
            // Pages are counted up front with the same traversal used below, so each page can show
            // its position against the total.
            foreach (var node in _appData.TreeLinks)
            {
                node.Traverse(x => totalPages++);
            }

            // The lambda captures page and increments it as each page is built, giving labels such
            // as '3/12'.
            int page = 1;
            foreach (var link in _appData.TreeLinks)
            {
                bool error = false;

                // A return inside this lambda leaves only the current node's callback. The error
                // flag makes the remaining callbacks return at once, and carries the failure out so
                // that the outer loop can stop and printing is abandoned.
                link.Traverse(item =>
                {
                    if (error)
                    {
                        return;
                    }
                    var pageContent = new PageContent();
                    var fixedPage = new FixedPage();

                    var design = new PrintDesign()
                    {
                        CanvasWidth = (int)contentWidth,
                        CanvasHeight = (int)contentHeight,
                        FontSize = 10,
                        Project = string.IsNullOrWhiteSpace(_currentProjectName) ? "Untitled project" : _currentProjectName!,
                        Reference = item.Node!.Key,
                        Page = $"{page++}/{totalPages}",
                        Description = item.Node!.Description,
                        Notes = null,
                    };

                    // Paint graph
                    var imageSize = design.ImageSize;
                    // imageSize comes from the design in device-independent units; PaintTreeBitmap
                    // scales it to 300 DPI.
                    try
                    {
                        design.GraphImage = PaintTreeBitmap(item.Node!, (int)imageSize.Width, (int)imageSize.Height, 300);
                    }
                    catch (Exception e2)
                    {
                        MessageBox.Show(e2.Message, "Print error", MessageBoxButton.OK, MessageBoxImage.Error);
                        error = true;
                        return;
                    }

                    // Offsetting by one margin on each side centres the content area on the page.
                    FixedPage.SetLeft(design, 37.824);
                    FixedPage.SetTop(design, 37.824);
                    fixedPage.Width = pageWidth;
                    fixedPage.Height = pageHeight;
                    fixedPage.Children.Add(design);
                    var size = new Size(pageWidth, pageHeight);
                    // The page is measured, arranged and updated explicitly before it is added to
                    // the document.
                    fixedPage.Measure(size);
                    fixedPage.Arrange(new Rect(new Point(), size));
                    fixedPage.UpdateLayout();
                    ((IAddChild)pageContent).AddChild(fixedPage);
                    doc.Pages.Add(pageContent);

                });
                if (error)
                {
                    return;
                }
            }

            try
            {
                // Any printing exception shows one fixed message about an open PDF target instead
                // of the exception's own text.
                dialog.PrintDocument(doc.DocumentPaginator, "SafeTree Document");
            }
            catch (Exception)
            {
                MessageBox.Show("If printing to PDF, check the file is not currently open.", "Print error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Renders the tree arranged from node into a new WriteableBitmap, converting the size from
        /// device-independent units to pixels at the given DPI and fitting it with the same
        /// normalization as the screen view. For example, 1000 x 600 units at 300 DPI give 3125 x
        /// 1875 pixels.
        /// </summary>
        private BitmapSource PaintTreeBitmap(NodeBase node, int pageWidth, int pageHeight, int dpi)
        {
            int width = (int)((double)pageWidth * dpi / 96);
            int height = (int)((double)pageHeight * dpi / 96);
            // The surface writes directly into the bitmap's memory, so its pixel layout has to
            // match the Pbgra32 format used below.
            var imageInfo = new SKImageInfo(width, height, SKImageInfo.PlatformColorType, SKAlphaType.Opaque);
            var writableBitmap = new WriteableBitmap(width, height, dpi, dpi, PixelFormats.Pbgra32, null);
            // Skia draws straight into the locked back buffer, and the surface is disposed when
            // the method returns. The buffer stride from the bitmap must be used, because the row
            // pitch can be larger than width * 4.
            writableBitmap.Lock();
            using var surface = SKSurface.Create(imageInfo, writableBitmap.BackBuffer, writableBitmap.BackBufferStride);
            var canvas = surface.Canvas;

            List<List<VisualNode<NodeBase?>>> visualNodes = new List<List<VisualNode<NodeBase?>>>();
            // A local layout list keeps printing from disturbing _visualNodes of the screen view.
            _treeArranger.Arrange(node, ref visualNodes);

            var size = new SKSize(width, height);
            var trans = _treePainter.GetNormalization(size, visualNodes);

            _treePainter.DrawCanvas(canvas, visualNodes, trans);
            // Marking the whole bitmap dirty before unlocking copies the drawing to the front
            // buffer.
            writableBitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
            writableBitmap.Unlock();

            return writableBitmap;
        }

        private void MiHelpAbout_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AboutDialog { Owner = this };
            dialog.ShowDialog();
        }

        private void MiHelpLicense_Click(object sender, RoutedEventArgs e)
        {
            App.LicenseManager.ShowLicenseManagement();
        }

        private void MiFileExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Reads a semicolon-separated CSV with a header row into items keyed by Id. The model's
        /// FmeaItems is replaced only if the whole file parses; AppData_PropertyChanged then clears
        /// the detail panel and marks the project dirty.
        /// </summary>
        private void miImportFmea_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = "SafeFMEA Export Files (*.csv)|*.csv";
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            string path = dialog.FileName;

            if (File.Exists(path) == false)
            {
                MessageBox.Show("File does not exist", "Open", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                return;
            }

            var newFmeaItems = new Dictionary<int, FmeaItemModel>();
            try
            {
                var config = new CsvHelper.Configuration.CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
                {
                    Delimiter = ";",
                };
                using (var streamReader = new StreamReader(path))
                using (var csv = new CsvHelper.CsvReader(streamReader, config, false))
                {
                    // Used for ModeRatio and ItemFit, the two decimal columns.
                    var doubleConverter = new FlexibleDoubleConverter();
                    // The first Read moves onto the header row, and ReadHeader takes it as the
                    // column names used by GetField.
                    csv.Read();
                    csv.ReadHeader();
                    while (csv.Read())
                    {
                        // The CSV column ItemFit fills BaseFit.
                        var item = new FmeaItemModel()
                        {
                            Id = csv.GetField<int>("Id"),
                            Name = csv.GetField<string>("Name"),
                            ModeRatio = csv.GetField<double>("ModeRatio", doubleConverter),
                            BaseFit = csv.GetField<double>("ItemFit", doubleConverter),
                        };
                        // Dictionary.Add throws on a repeated Id, so a file with duplicate Ids is
                        // rejected as a whole through the catch below.
                        newFmeaItems.Add(item.Id, item);
                    }
                }
            }
            catch (Exception e2)
            {
                MessageBox.Show(this, e2.Message, "Import FMEA", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                return;
            }
            _appData.FmeaItems = newFmeaItems;
        }

        private void MiFileSettings_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SettingsDialog { Owner = this };
            dialog.ShowDialog();
        }

        #region Utility subroutines

        /// <summary>
        /// Builds, for example, 'SafeTree (pump.fta) *' for a named dirty project, or 'SafeTree'
        /// for a clean unnamed one; a name that is only whitespace counts as no name.
        /// </summary>
        private void SetTitle()
        {
            string title = "SafeTree";
            if (!string.IsNullOrWhiteSpace(_currentProjectName))
            {
                title = $"{title} ({_currentProjectName})";
            }

            if (_isDirty)
            {
                title += " *";
            }

            Title = title;
        }

        /// <summary>
        /// Empty strings mean there is no project, which makes Save ask for a path.
        /// </summary>
        private void ClearProject()
        {
            _currentProjectName = "";
            _currentProjectPath = "";
            SetTitle();
        }

        /// <summary>
        /// Returns early when already dirty, so frequent node edits do not rebuild the title each
        /// time.
        /// </summary>
        private void MarkDirty()
        {
            if (_isDirty)
            {
                return;
            }

            _isDirty = true;
            SetTitle();
        }

        /// <summary>
        /// Always rewrites the title, so a change of project name or path is shown even when the
        /// flag was already clear.
        /// </summary>
        private void MarkClean()
        {
            _isDirty = false;
            SetTitle();
        }

        #endregion

        /// <summary>
        /// Forwards the New command to the menu handler, passing the routed arguments as the click
        /// arguments.
        /// </summary>
        private void NewCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            MiFileNew_Click(sender, e);
        }

        /// <summary>
        /// Save, Open and Print can execute exactly when their menu items are enabled, which
        /// follows the SafeFTA license state.
        /// </summary>
        private void SaveCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = miFileSave.IsEnabled;
        }

        private void SaveCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            MiFileSave_Click(sender, e);
        }

        private void OpenCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = miFileLoad.IsEnabled;
        }

        private void OpenCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            MiFileLoad_Click(sender, e);
        }

        private void PrintCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = miFilePrint.IsEnabled;
        }

        private void PrintCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            MiFilePrint_Click(sender, e);
        }
    }
}
