/*
 * Builds a sample tree of And, Or and Endpoint nodes and lays it out with a row-centering and
 * push-right scheme, storing each block's top-left corner in plain X and Y fields. MainFunc gets
 * the data through GetNewData. CalcTreeLayout seeds the root, and CalcTreeLayoutRecursive grows
 * the level lists depth first. Each time a node's children are placed, it calls DrawSvg to write a
 * snapshot file numbered by the static iteration counter. DrawSvg fits every block into a 1024
 * square page and draws the connectors first. Each block then gets its gate symbol, a filler
 * description wrapped by GetLinesMonospaced and a random Q value.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;
using System.Linq;

namespace SafeTree.GraphStandalone
{
    internal class StandaloneDiagrammer
    {
        /// <summary>
        /// These must be const so they can act as constant patterns in DrawObject's switch
        /// expressions.
        /// </summary>
        const TreeNode.NodeTypeEnum OrGate = TreeNode.NodeTypeEnum.Or;
        const TreeNode.NodeTypeEnum AndGate = TreeNode.NodeTypeEnum.And;
        const TreeNode.NodeTypeEnum EndPoint = TreeNode.NodeTypeEnum.Endpoint;

        /// <summary>
        /// Block size and gaps in layout units; the drawing offsets in DrawSvg, such as the
        /// connector lengths and gate positions, are worked out from these values.
        /// </summary>
        const float blockWidth = 180f;
        const float blockHeight = 150f;
        const float horizontalSpacing = 20f;
        const float verticalSpacing = 50f;


        /// <summary>
        /// The layout itself is not printed; its visible result is the SVG files written during
        /// CalcTreeLayout.
        /// </summary>
        static void MainFunc(string[] args)
        {
            Console.WriteLine("Start");
            TreeNode dat = GetNewData();

            List<List<VisualNode>> visualNodes = new List<List<VisualNode>>();

            CalcTreeLayout(dat, visualNodes);

            Console.WriteLine("End");
        }

        /// <summary>
        /// Numbers the snapshot files graph0.svg, graph1.svg and so on. It is static and never
        /// reset, so a second layout in the same process would continue the numbering.
        /// </summary>
        static int iteration = 0;

        static TreeNode GetNewData()
        {
            return GetNewData2();
        }

        static TreeNode GetNewData1()
        {
            TreeNode tree = new TreeNode("Event 1", TreeNode.NodeTypeEnum.Or);
            tree.AddChild(new TreeNode("Event 1.1", TreeNode.NodeTypeEnum.And));
            tree.AddChild(new TreeNode("Event 1.2", TreeNode.NodeTypeEnum.And));
            tree.AddChild(new TreeNode("Event 1.3", TreeNode.NodeTypeEnum.Endpoint));

            tree.Children[0].AddChild(new TreeNode("Event 1.1.1", TreeNode.NodeTypeEnum.Endpoint));
            tree.Children[0].AddChild(new TreeNode("Event 1.1.2", TreeNode.NodeTypeEnum.Endpoint));

            tree.Children[1].AddChild(new TreeNode("Event 1.2.1", TreeNode.NodeTypeEnum.Endpoint));
            return tree;
        }

        /// <summary>
        /// Four levels with uneven branching: the root has three children, and those have two, one
        /// and three children of their own.
        /// </summary>
        static TreeNode GetNewData2()
        {
            TreeNode tree = new TreeNode("Event 1", TreeNode.NodeTypeEnum.Or);
            tree.AddChild(new TreeNode("Event 1.1", TreeNode.NodeTypeEnum.And));
            tree.AddChild(new TreeNode("Event 1.2", TreeNode.NodeTypeEnum.And));
            tree.AddChild(new TreeNode("Event 1.3", TreeNode.NodeTypeEnum.And));

            tree.Children[0].AddChild(new TreeNode("Event 1.1.1", TreeNode.NodeTypeEnum.And));
            tree.Children[0].AddChild(new TreeNode("Event 1.1.2", TreeNode.NodeTypeEnum.And));

            tree.Children[1].AddChild(new TreeNode("Event 1.2.1", TreeNode.NodeTypeEnum.And));

            tree.Children[2].AddChild(new TreeNode("Event 1.3.1", TreeNode.NodeTypeEnum.Endpoint));
            tree.Children[2].AddChild(new TreeNode("Event 1.3.2", TreeNode.NodeTypeEnum.And));
            tree.Children[2].AddChild(new TreeNode("Event 1.3.3", TreeNode.NodeTypeEnum.And));


            TreeNode child = tree.Children[0].Children[0];
            child.AddChild(new TreeNode("Event 1.1.1.1", TreeNode.NodeTypeEnum.Endpoint));
            child.AddChild(new TreeNode("Event 1.1.1.2", TreeNode.NodeTypeEnum.Endpoint));

            child = tree.Children[0].Children[1];
            child.AddChild(new TreeNode("Event 1.1.2.1", TreeNode.NodeTypeEnum.Endpoint));
            child.AddChild(new TreeNode("Event 1.1.2.2", TreeNode.NodeTypeEnum.Endpoint));

            tree.Children[1].Children[0].AddChild(new TreeNode("Event 1.2.1.1", TreeNode.NodeTypeEnum.Endpoint));

            child = tree.Children[2].Children[1];
            child.AddChild(new TreeNode("Event 1.3.2.1", TreeNode.NodeTypeEnum.Endpoint));
            child.AddChild(new TreeNode("Event 1.3.2.2", TreeNode.NodeTypeEnum.Endpoint));
            child.AddChild(new TreeNode("Event 1.3.2.3", TreeNode.NodeTypeEnum.Endpoint));

            tree.Children[2].Children[2].AddChild(new TreeNode("Event 1.3.3.1", TreeNode.NodeTypeEnum.Endpoint));
            return tree;
        }

        static string LoremIpsum = "Lorem ipsum dolor sit amet, consectetur adipiscing elit, sed eiusmod tempor incidunt ut labore et dolore magna aliqua. Ut enim ad minim veniam, quis nostrud exercitation ullamco laboris nisi ut aliquid ex ea commodi consequat. Quis aute iure reprehenderit in voluptate velit esse cillum dolore eu fugiat nulla pariatur. Excepteur sint obcaecat cupiditat non proident, sunt in culpa qui officia deserunt mollit anim id est laborum.";

        /// <summary>
        /// Wraps text for a fixed-width font by treating the width of one space as the width of
        /// every character. offsetHeight tracks the height used so far and starts at one
        /// lineSpacing, which accounts for the first line.
        /// </summary>
        static string[] GetLinesMonospaced(string text, SKRect region, SKPaint textPaint, float lineSpacing)
        {

            string[] lines = text.Split('\n');

            float singleWidth = textPaint.MeasureText(" ");

            List<string> linesNew = new List<string>();
            float lineOffset = lineSpacing;
            float offsetHeight = lineOffset;

            foreach (var line in lines)
            {

                var currOffsetIndex = 0;

                // With a region 71 high and lineSpacing 12, five lines fit, at used heights 12,
                // 24, 36, 48 and 60; the sixth check sees 72 and stops.
                if (offsetHeight > region.Height)
                {
                    break;
                }

                // A line narrower than the region is kept whole and costs one lineSpacing.
                if (textPaint.MeasureText(line) < region.Width)
                {
                    linesNew.Add(line);
                    offsetHeight += lineOffset;
                    continue;
                }
                else
                {
                    while (true)
                    {
                        int idx;
                        // The furthest cut the width allows: with a region 176 wide and a space 8
                        // wide, this is 22 characters past the current start.
                        int maxPos = currOffsetIndex + ((int)(region.Width / singleWidth));
                        if (maxPos >= line.Length)
                        {
                            maxPos = line.Length;
                            idx = maxPos;
                            linesNew.Add(line.Substring(currOffsetIndex));
                        }
                        else
                        {
                            // Searching backwards from maxPos keeps whole words. With no space
                            // after the current start, the rest of the line is kept whole and may
                            // overflow the width.
                            idx = line.LastIndexOf(' ', maxPos);
                            if (idx < currOffsetIndex)
                            {
                                linesNew.Add(line.Substring(currOffsetIndex));
                                break;
                            }

                            linesNew.Add(line.Substring(currOffsetIndex, idx - currOffsetIndex));
                        }
                        // Skips the space at the cut so the next chunk does not begin with it.
                        // When the remainder was taken, idx equals the line length and the loop
                        // ends below.
                        currOffsetIndex = idx + 1;
                        offsetHeight += lineOffset;

                        // Leaves this input line once it is used up or once the region has no
                        // height left.
                        if (!(currOffsetIndex < line.Length && offsetHeight < region.Height))
                        {
                            break;
                        }
                    }
                }
            }

            // If the last output line is not the tail of the last input line, text was cut off, so
            // its last three characters become an ellipsis. This needs at least one output line,
            // which means the region height must be at least one lineSpacing.
            if (!lines.Last().EndsWith(linesNew.Last()))
            {
                var lastline = linesNew.Last();
                linesNew[linesNew.Count - 1] = lastline.Substring(0, lastline.Length - 3) + "...";
            }

            return linesNew.ToArray();
        }

        static void DrawSvg(string filename, List<List<VisualNode>> nodes)
        {

            SKWStream stream = SKFileWStream.OpenStream(filename);
            SKXmlStreamWriter writer = new SKXmlStreamWriter(stream);
            SKCanvas canvas = SKSvgCanvas.Create(SKRect.Create(1024, 1024), writer);

            var blackPaint = new SKPaint()
            {
                Color = SKColor.Parse("000000"),
                IsStroke = true,
            };
            var redPaint = new SKPaint()
            {
                Color = SKColor.Parse("c41919"),
            };
            var greenPaint = new SKPaint()
            {
                Color = SKColor.Parse("0db70a"),
            };
            var yellowPaint = new SKPaint()
            {
                Color = SKColor.Parse("f3e330"),
            };

            var arrowPaint = new SKPaint()
            {
                Color = SKColor.Parse("000000"),
                IsStroke = true,
            };

            var textPaint = new SKPaint()
            {
                Color = SKColor.Parse("000000"),
                Typeface = SKTypeface.FromFamilyName("consolas"),
            };

            // Bounding box of the blocks' top-left corners; the block size is added when the scale
            // is computed.
            var marginLeft = float.PositiveInfinity;
            var marginTop = float.PositiveInfinity;

            var marginRight = float.NegativeInfinity;
            var marginBottom = float.NegativeInfinity; ;

            foreach (var nodeLevel in nodes)
            {
                foreach (var node in nodeLevel)
                {
                    marginLeft = Math.Min(marginLeft, node.X);
                    marginTop = Math.Min(marginTop, node.Y);
                    marginRight = Math.Max(marginRight, node.X);
                    marginBottom = Math.Max(marginBottom, node.Y);
                }
            }

            // Moves the leftmost block to x = 4. No vertical shift is needed because the root sits
            // at Y = 0 and every child is placed below its parent.
            var x = -marginLeft + 4;
            var y = 4f;

            // Fits the width into 1016 units, and switches to fitting the height if that scale
            // would make the drawing too tall. For example, corners from -400 to 400 give a width
            // of 980 and a scale of about 1.04. A depth of 600 plus 150 then needs about 778
            // units, which fits, so the width-based scale is kept.
            var scale = (1024 - 4 * 2) / (marginRight + blockWidth - marginLeft);
            if (scale * (marginBottom + blockHeight - marginTop) > 1024 - 4 * 2)
            {
                scale = (1024 - 4 * 2) / (marginBottom + blockHeight - marginTop);
            }

            // Scaling before translating puts the translation in layout units, so the 4-unit
            // margin is scaled as well.
            canvas.Scale(scale);
            canvas.Translate(x, y);

            // Block parts relative to the block's top-left corner: a 15-high name strip with a
            // 75-high description box below it. rectProb contributes only its height of 55, used
            // to place the Q box.
            SKRect eventNameRect = SKRect.Create(blockWidth, 15);
            SKRect eventDescRect = SKRect.Create(0, 15, blockWidth, 75);
            SKRect rectProb = SKRect.Create(60f, 0, 60, 55);

            // Gate outlines in block coordinates. They span x 60 to 120 and sit between y 90 and
            // 145, in the lower part of the 150-high block.
            var orGatePath = SKPath.ParseSvgPathData("m 60,145 c 0,-40 15,-50 30,-55 15,5 30,15 30,55 -20,-10 -40,-10 -60,0 z");
            var andGatePath = SKPath.ParseSvgPathData("m 60,135 c 0,-25 12,-45 30,-45 18,0 30,20 30,45 0,10 0,10 -10,10 l -40,0 c -10,0 -10,0 -10,-10 z");
            var endPointPath = SKPath.ParseSvgPathData("m 90,90 -30,55 60,0 -30,-55");

            foreach (var nodeLevel in nodes)
            {
                foreach (var node in nodeLevel)
                {
                    if (node.Up != null)
                    {
                        VisualNode up = node.Up;
                        float upMidX = up.X + blockWidth / 2;
                        float upMidY = up.Y + blockHeight;

                        float downMidX = node.X + blockWidth / 2;
                        float downMidY = node.Y;

                        // Each connector starts inside the parent's gate, 37.5 above its bottom,
                        // and runs down to 25 below the parent. It then goes across to the child's
                        // center line and down to the child's top, so with a 50-unit gap the
                        // horizontal run lies midway. Blocks are painted later, over the start of
                        // the line.
                        canvas.DrawLine(upMidX, upMidY - 37.5f, upMidX, upMidY + 25, arrowPaint);
                        canvas.DrawLine(upMidX, upMidY + 25, downMidX, downMidY - 25, arrowPaint);
                        canvas.DrawLine(downMidX, downMidY - 25, downMidX, downMidY, arrowPaint);
                    }
                }
            }

            Random rand = new Random();

            // Draws one block's frames and gate at its top-left corner, with Or in green, And in
            // red and anything else in yellow. Save and Restore keep the translation from carrying
            // over to the next block.
            void DrawObject(float x, float y, string label, TreeNode.NodeTypeEnum type)
            {
                canvas.Save();
                canvas.Translate(x, y);
                canvas.Scale(1, 1);


                canvas.DrawRect(eventNameRect, blackPaint);
                canvas.DrawRect(eventDescRect, blackPaint);
                var gatePath = type switch
                {
                    OrGate => orGatePath,
                    AndGate => andGatePath,
                    _ => endPointPath,
                };
                var gatePaint = type switch
                {
                    OrGate => greenPaint,
                    AndGate => redPaint,
                    _ => yellowPaint,
                };
                canvas.DrawPath(gatePath, gatePaint);
                canvas.Restore();
            }

            // Returns a random tail of LoremIpsum that starts at a space. If no space precedes the
            // random index, LastIndexOf returns -1, which is clamped to 0 so the whole text is
            // returned.
            string CutOnSpace(string str)
            {
                var idx = rand.Next(LoremIpsum.Length);
                idx = LoremIpsum.LastIndexOf(' ', idx);
                idx = Math.Max(0, idx);
                return LoremIpsum.Substring(idx);
            }

            foreach (var nodeLevel in nodes)
            {
                foreach (var node in nodeLevel)
                {
                    DrawObject(node.X, node.Y, node.Node.Name, node.Node.NodeType);

                    SKRect textRect = new SKRect();
                    textPaint.MeasureText(node.Node.Name, ref textRect);

                    // The baseline is the measured text height plus half the leftover space, which
                    // centers the name vertically in the 15-high strip.
                    canvas.DrawText(node.Node.Name,
                        node.X + 4,
                        node.Y + textRect.Height +
                        ((eventNameRect.Height - textRect.Height) / 2),
                        textPaint);

                    var lineoffset = textPaint.TextSize * 1;

                    var matrix = canvas.TotalMatrix;


                    // The wrap region is the description box shrunk by 4 in each direction, 176 by
                    // 71, and the red outline shows it at a 2-unit inset.
                    var rect = SKRect.Create(eventDescRect.Size);
                    rect.Size = SKSize.Add(rect.Size, new SKSize(-4, -4));

                    var lines = GetLinesMonospaced(
                        CutOnSpace(LoremIpsum),
                        rect,
                        textPaint,
                        lineoffset);

                    int i = 0;
                    foreach (var line in lines)
                    {
                        // The first baseline sits one TextSize below the top of the description
                        // box plus the 2-unit inset, and later lines follow in lineoffset steps.
                        canvas.DrawText(line,
                            node.X + 2,
                            node.Y + 2 + eventNameRect.Height + textPaint.TextSize + (i * lineoffset),
                            textPaint);
                        i++;
                    }

                    canvas.DrawRect(node.X + 2, node.Y + eventNameRect.Height + 2, rect.Width, rect.Height
                        , new SKPaint
                        {
                            Color = SKColors.Red,
                            IsStroke = true,
                        });

                    // The Q box is 60% of the block width and centered, so it starts 180 * 0.2 =
                    // 36 from the left and is 108 wide and 15 high. Its top is at Y + 15 + 75 +
                    // 27.5 - 7.5 = Y + 110.
                    var probBox = SKRect.Create(node.X + (eventNameRect.Width * 0.4f / 2),
                        node.Y + eventNameRect.Height + eventDescRect.Height + rectProb.Height / 2 - eventNameRect.Height / 2,
                        (eventNameRect.Width * 0.6f),
                        eventNameRect.Height);
                    // The white fill covers what was painted beneath, including the lower part of
                    // the gate and the connector start at Y + 112.5, before the black outline is
                    // drawn.
                    canvas.DrawRect(probBox, new SKPaint
                    {
                        Color = SKColors.White,
                    });
                    canvas.DrawRect(probBox, new SKPaint
                    {
                        Color = SKColors.Black,
                        IsStroke = true
                    });


                    // A random value from 0 to 9.999 in steps of 0.001; for example, 4271 becomes
                    // "Q: 4.271".
                    var probString = $"Q: {rand.Next(10000) / 1000.0:G4}";
                    textPaint.MeasureText(probString, ref textRect);
                    canvas.DrawText(
                        probString,
                        probBox.Left + (probBox.Width - textRect.Width) / 2,
                        probBox.Top + textRect.Height + (probBox.Height - textRect.Height) / 2 - 1,
                        textPaint);

                }
            }
            // Disposing the canvas first completes the SVG document before the writer and the file
            // stream are closed.
            canvas.Dispose();
            writer.Dispose();
            stream.Dispose();
        }

        /// <summary>
        /// Adds the root at the origin as level 0 of the caller's list, then expands it. The list
        /// is appended to, not replaced.
        /// </summary>
        static void CalcTreeLayout(TreeNode treeNode, List<List<VisualNode>> visualNodes)
        {
            VisualNode visualNode = new VisualNode();
            visualNode.Node = treeNode;
            visualNode.Level = 0;
            visualNode.X = 0;
            visualNode.Y = 0;
            visualNodes.Add(new List<VisualNode> { visualNode });

            CalcTreeLayoutRecursive(visualNode, visualNodes, 0);
        }

        static void CalcTreeLayoutRecursive(VisualNode visualNode, List<List<VisualNode>> visualNodes, int level)
        {


            var node = visualNode.Node;
            float childrenWidths = (node.Children.Count) * blockWidth + (node.Children.Count - 1) * horizontalSpacing;
            int childrenAdded = 0;
            int nextLvl = visualNode.Level + 1;


            if (node.Children.Count == 0)
            {
                return;
            }


            if (nextLvl >= visualNodes.Count)
            {
                visualNodes.Add(new List<VisualNode>());
                visualNodes[nextLvl] = new List<VisualNode>();
            }

            foreach (var child in node.Children)
            {
                VisualNode visualChild = new VisualNode();
                visualChild.Node = child;
                visualChild.Level = nextLvl;
                // Centers the row on the parent's X: for 2 children of a parent at X = 0, the row
                // is 380 wide, so the children get X = -100 and 100.
                visualChild.X = visualNode.X - childrenWidths / 2 + (childrenAdded) * (blockWidth + horizontalSpacing) + blockWidth / 2;
                visualChild.Y = visualNode.Y + blockHeight + verticalSpacing;
                visualChild.Up = visualNode;
                visualNodes[nextLvl].Add(visualChild);
                childrenAdded++;
            }

            if (visualNodes[nextLvl].Count > 1)
            {
                int newCount = visualNodes[nextLvl].Count;
                for (int nodeVisibleIdx = newCount - childrenAdded; nodeVisibleIdx < (newCount) - 1; nodeVisibleIdx++)
                {
                    visualNodes[nextLvl][nodeVisibleIdx].Right = visualNodes[nextLvl][nodeVisibleIdx + 1];
                    visualNodes[nextLvl][nodeVisibleIdx + 1].Left = visualNodes[nextLvl][nodeVisibleIdx];
                }

                // Joins the last block placed earlier on this level, under a parent further left,
                // to the first new child.
                if (newCount != childrenAdded)
                {
                    visualNodes[nextLvl][newCount - childrenAdded - 1].Right = visualNodes[nextLvl][newCount - childrenAdded];
                    visualNodes[nextLvl][newCount - childrenAdded].Left = visualNodes[nextLvl][newCount - childrenAdded - 1];
                }
            }



            var currLvlNodes = visualNodes[nextLvl];
            // Applies only when an older block precedes the new row. If the left edges are closer
            // than 200, the row moves right by the shortfall, so a gap of 150 gives toMove = 50.
            if (childrenAdded + 1 <= currLvlNodes.Count)
            {
                var firstNewChild = currLvlNodes[currLvlNodes.Count - childrenAdded];
                var leftNeighbour = currLvlNodes[currLvlNodes.Count - childrenAdded - 1];
                var distance = firstNewChild.X - leftNeighbour.X;

                if (distance < blockWidth + horizontalSpacing)
                {
                    var toMove = blockWidth + horizontalSpacing - distance;

                    for (var i = currLvlNodes.Count - childrenAdded; i < currLvlNodes.Count; i++)
                    {
                        currLvlNodes[i].X += toMove;
                    }

                    // The expanded node moves by the full amount so it stays centered over its
                    // row, and every block to its right on its level moves with it. Higher
                    // ancestors and their right neighbours follow with weights of 1/2, 1/4 and so
                    // on as offsetLvl grows.
                    var parent = currLvlNodes.Last().Up;
                    float multiplier = 1;
                    int offsetLvl = 1;
                    bool hit = false;
                    while (parent != null)
                    {

                        parent.X += toMove * multiplier;
                        var right = parent.Right;
                        while (right != null)
                        {
                            right.X += toMove * multiplier;
                            right = right.Right;
                        }

                        parent = parent.Up;

                        if (parent == null)
                        {
                            break;
                        }

                        // The weight halves at an ancestor with a left neighbour only if that
                        // ancestor has more than one child; it also halves once, at the first
                        // ancestor with no left neighbour.
                        if (parent.Left != null)
                        {
                            if (parent.Node.Children.Count > 1)
                            {
                                offsetLvl += 1;
                                multiplier = (float)Math.Pow(0.5, offsetLvl - 1);
                            }
                            continue;
                        }
                        else if (!hit)
                        {
                            offsetLvl += 1;
                            hit = true;
                            multiplier = (float)Math.Pow(0.5, offsetLvl - 1);
                            continue;
                        }
                        else
                        {
                            continue;
                        }
                    }

                }
            }

            // Saves a snapshot after this node's row is placed and any push is applied, before any
            // of its children are expanded.
            DrawSvg($"graph{iteration}.svg", visualNodes);
            iteration += 1;



            // Goes depth first over the new children. The recursion appends only to deeper levels,
            // so this level's count stays the same throughout the loop.
            for (int i = visualNodes[level + 1].Count - childrenAdded; i < visualNodes[level + 1].Count; i++)
            {
                CalcTreeLayoutRecursive(visualNodes[level + 1][i], visualNodes, level + 1);

            }
        }
    }


    /// <summary>
    /// Placement record for one tree node. X and Y are the block's top-left corner and Up is the
    /// parent's record. Left and Right link neighbours on the same level, even when those
    /// neighbours have different parents.
    /// </summary>
    class VisualNode
    {
        internal TreeNode Node { get; set; }
        public VisualNode? Right { get; set; }
        public VisualNode? Left { get; set; }
        public VisualNode? Up { get; set; }
        public List<VisualNode>? Down { get; set; }

        public float X { get; set; }
        public float Y { get; set; }
        public int Level { get; set; }

    }

    /// <summary>
    /// Tree data for the layout. AddChild sets the child's Parent as it adds it, and the
    /// constructor uses an empty child list when none is given.
    /// </summary>
    class TreeNode
    {
        public enum NodeTypeEnum
        {
            And,
            Or,
            Endpoint,
        };

        public NodeTypeEnum NodeType { get; set; }
        public string Name { get; set; }

        public TreeNode? Parent { get; set; }
        public List<TreeNode> Children { get; set; }

        public TreeNode(string name, NodeTypeEnum type = NodeTypeEnum.Endpoint, TreeNode? parent = null, List<TreeNode>? children = null)
        {
            Name = name;
            NodeType = type;
            Parent = parent;
            Children = children ?? new List<TreeNode>();
        }

        public void AddChild(TreeNode node)
        {
            node.Parent = this;
            Children.Add(node);
        }
    }
}
