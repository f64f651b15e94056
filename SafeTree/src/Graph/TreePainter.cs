/*
 * Renders an already laid-out tree of VisualNode<NodeBase> rows onto a SkiaSharp canvas or into an
 * SVG file. GetNormalization computes one uniform scale and a translation that fit every block,
 * plus its selection margin, inside the padded canvas. DrawCanvas applies that matrix and draws
 * elbow connectors from each node to its Up node first. It then draws each block: box, gate
 * symbol, key, Fit value, description and, for diagnosed nodes, diagnostic coverage. Shapes are
 * SVG path data in a 180×150 design space scaled to BlockWidth×BlockHeight, and text is wrapped by
 * GetLinesMonospaced, which assumes fixed-width glyphs.
 */
using SafeTree.Graph;
using SafeTree.Models;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;


namespace SafeTree.Graph
{
    public class TreePainter
    {
        /// <summary>
        /// Outline paints: BlackStroke is used for enabled nodes and GrayStroke for disabled ones.
        /// </summary>
        public SKPaint BlackStroke { get; set; } = new SKPaint
        { Color = SKColor.Parse("000000"), IsStroke = true, IsAntialias = true, StrokeWidth = 1 };
        public SKPaint GrayStroke { get; set; } = new SKPaint
        { Color = SKColor.Parse("bebebe"), IsStroke = true, IsAntialias = true, StrokeWidth = 1 };

        /// <summary>
        /// Fills for gate symbols, chosen by node type in DrawObject; WhitePaint fills box
        /// interiors before their outlines are stroked.
        /// </summary>
        public SKPaint RedPaint { get; set; } = new SKPaint
        { Color = SKColor.Parse("c41919"), IsAntialias = true };
        public SKPaint GreenPaint { get; set; } = new SKPaint
        { Color = SKColor.Parse("34c522"), IsAntialias = true };
        public SKPaint YellowPaint { get; set; } = new SKPaint
        { Color = SKColor.Parse("f3e330"), IsAntialias = true };
        public SKPaint BluePaint { get; set; } = new SKPaint
        { Color = SKColor.Parse("4d78df"), IsAntialias = true };
        public SKPaint GrayPaint { get; set; } = new SKPaint
        { Color = SKColor.Parse("dddddd"), IsAntialias = true };
        public SKPaint WhitePaint { get; set; } = new SKPaint
        { Color = SKColor.Parse("ffffff"), IsAntialias = true };
        /// <summary>
        /// Stroke for the elbow connectors between a node and its Up node.
        /// </summary>
        public SKPaint ConnStroke { get; set; } = new SKPaint
        { Color = SKColor.Parse("000000"), IsStroke = true, IsAntialias = true, StrokeWidth = 1 };

        /// <summary>
        /// Consolas is fixed-width, which GetLinesMonospaced relies on when it treats the width of
        /// a space as the width of every character; GrayTextPaint is also used for every key.
        /// </summary>
        public SKPaint TextPaint { get; set; } = new SKPaint
        {
            Color = SKColor.Parse("000000"),
            Typeface = SKTypeface.FromFamilyName("consolas"),
            IsAntialias = true,
            TextSize = 14
        };
        public SKPaint GrayTextPaint { get; set; } = new SKPaint
        {
            Color = SKColor.Parse("dddddd"),
            Typeface = SKTypeface.FromFamilyName("consolas"),
            IsAntialias = true,
            TextSize = 14
        };
        /// <summary>
        /// Block size in layout units; DrawObject scales the 180×150 design space of the paths to
        /// it, so the defaults draw the paths at their own size.
        /// </summary>
        public float BlockWidth { get; set; } = 180;
        public float BlockHeight { get; set; } = 150;
        /// <summary>
        /// VerticalSpacing positions connector elbows half a gap below each parent and half a gap
        /// above each child.
        /// </summary>
        public float HorizontalSpacing { get; set; } = 20;
        public float VerticalSpacing { get; set; } = 50;
        /// <summary>
        /// Margins kept free on each canvas edge by GetNormalization.
        /// </summary>
        public float CanvasPaddingX { get; set; } = 4;
        public float CanvasPaddingY { get; set; } = 4;
        /// <summary>
        /// Gap between a block and its dashed selection outline.
        /// </summary>
        private const float _selectionPadding = 4;


        public TreePainter()
        {

        }

        public SKMatrix GetNormalization(SKSize canvasSize,
                                         List<List<VisualNode<NodeBase>>> nodes)
        {
            // Bounds start at opposite infinities so the first node sets them; with no nodes they
            // stay infinite, so at least one node is needed.
            var minX = float.PositiveInfinity;
            var maxX = float.NegativeInfinity;
            var minY = float.PositiveInfinity;
            var maxY = float.NegativeInfinity;
            foreach (var level in nodes)
            {
                foreach (var item in level)
                {
                    minX = Math.Min(minX, item.X);
                    minY = Math.Min(minY, item.Y);
                    maxX = Math.Max(maxX, item.X);
                    maxY = Math.Max(maxY, item.Y);
                }
            }

            // Content extent is the spread of top-left corners plus one block and a selection
            // margin on both sides; for example, X from 0 to 400 at default sizes gives 400 + 180
            // + 8 = 588 units.
            var shrinkX = (canvasSize.Width - 2 * CanvasPaddingX) / (maxX + BlockWidth - minX + _selectionPadding * 2);
            var shrinkY = (canvasSize.Height - 2 * CanvasPaddingY) / (maxY + BlockHeight - minY + _selectionPadding * 2);
            // A single scale keeps the aspect ratio. The width fit is used unless it makes the
            // content taller than the padded canvas; in that case the smaller height fit is used,
            // so the result fits both ways.
            var shrink = shrinkX;
            if (shrink * (maxY + BlockHeight - minY + _selectionPadding * 2) > canvasSize.Height - CanvasPaddingY * 2)
            {
                shrink = shrinkY;
            }

            // Maps the centre of the block area to the canvas centre. Example: an 800×600 canvas
            // with X from 0 to 400 and Y from 0 to 200 gives shrink = 792/588 ≈ 1.347, since 358 ×
            // 1.347 ≈ 482 fits within 592. Then transX = 400 − 1.347×290 ≈ 9.4 and transY = 300 −
            // 1.347×175 ≈ 64.3.
            var transX = canvasSize.Width / 2 - shrink * (minX + maxX + BlockWidth) / 2;
            var transY = canvasSize.Height / 2 - shrink * (minY + maxY + BlockHeight) / 2;

            var mat = new SKMatrix();
            mat.SetScaleTranslate(shrink, shrink, transX, transY);
            return mat;
        }

        /// <summary>
        /// Writes the tree to an SVG file of size canvasSize, fitted with GetNormalization.
        /// </summary>
        public void DrawSvg(string filename,
                            SKSize canvasSize,
                            List<List<VisualNode<NodeBase>>> nodes)
        {
            // The using declarations dispose in reverse order at method end: canvas, then XML
            // writer, then file stream, so the SVG canvas is completed while its writer and stream
            // are still open.
            using var sw = SKFileWStream.OpenStream(filename);
            using var xmlWriter = new SKXmlStreamWriter(sw);
            using var canvas = SKSvgCanvas.Create(SKRect.Create(canvasSize), xmlWriter);

            var mat = GetNormalization(canvasSize, nodes);
            DrawCanvas(canvas, nodes, mat);
        }

        /// <summary>
        /// Draws every node under transform, which is normally the result of GetNormalization; all
        /// coordinates below, including node positions, are in layout units.
        /// </summary>
        public void DrawCanvas(SKCanvas canvas,
                               List<List<VisualNode<NodeBase>>> nodes,
                               SKMatrix transform)
        {
            // Clearing comes before SetMatrix, and SetMatrix replaces rather than concatenates, so
            // any transform the caller already set on this canvas is discarded.
            canvas.Clear();
            canvas.SetMatrix(transform);

            // Geometry in the 180×150 design space: the rounded box body, the key tab at upper
            // left (x 0.3 to 90), the value tab at upper right (x 90 to 179.8), and gate symbols
            // near the bottom centre (x about 60 to 121, y about 90 to 145).
            using var eventBoxPath = SKPath.ParseSvgPathData("m 179.755,20.731865 0,62.77001 c 0,3.7672 -3.0328,6.8 -6.8,6.8 H 7.107067 c -3.7671996,0 -6.96036141,-3.036215 -6.79999964,-6.8 l 0.00356,-62.77004 z");
            using var eventKeyBoxPath = SKPath.ParseSvgPathData("m 7.220527,0.30196517 82.785054,-0.0109 0,20.44076983 H 0.31062736 l 2e-6,-13.3814498 c 0,-3.90489 3.08546304,-7.21899003 6.90989764,-7.04854003 z");
            using var eventValueBoxPath = SKPath.ParseSvgPathData("m 172.53648,0.30200517 -82.530899,-0.0109 V 20.731865 H 179.755 V 7.3504152 c 0,-3.90488 -3.08547,-7.21898003 -6.9099,-7.04854003 z");
            // SKRect.Create takes position and size, so the description area runs from just below
            // the tabs (y 20.73) down to about y 90.2, the bottom of the box.
            var eventDescriptionBounds = SKRect.Create(0.31f, 20.73f, 179.4f, 69.51f);
            var diagnosticCoverageBounds = SKRect.Create(120, 100, 70, 20);
            using var orGatePath = SKPath.ParseSvgPathData("m 60.005571,145.24706 c 0,-40.00003 15.000005,-50.000036 30.00001,-55.000039 15.000009,5.000003 30.000009,15.000009 30.000009,55.000039 -20.00002,-10.00003 -40.000038,-10.00003 -60.000019,0 z");
            using var andGatePath = SKPath.ParseSvgPathData("m 59.273649,136.77953 c 0,-22.40052 12.970602,-46.45386 30.533455,-46.477635 19.106896,-0.02556 31.240036,23.654805 31.240036,47.044505 0,6.36841 -0.66978,6.25184 -6.58954,6.25184 H 66.836904 c -7.134042,0 -7.563255,-0.15851 -7.563255,-6.81871 z");
            using var endPointPath = SKPath.ParseSvgPathData("m 65.304297,139.78265 c -2.058803,-1.10185 -4.417025,-2.68089 -4.953515,-4.95351 1.655267,-17.56897 19.814096,-44.702957 29.721127,-44.581714 9.90703,0.121176 31.400701,36.172924 29.721131,44.581714 -0.53649,2.27262 -2.89472,3.85166 -4.95352,4.95351 -7.42313,3.97274 -16.348232,4.95352 -24.767611,4.95352 -8.419379,0 -17.34448,-0.98078 -24.767612,-4.95352 z");
            using var linkEndPoint1 = SKPath.ParseSvgPathData("m 65.461093,139.87636 c -2.060424,-1.10271 -4.420483,-2.68298 -4.957399,-4.9574 0.525474,-5.57738 3.965919,-12.88924 3.965919,-12.88924 0,0 17.02846,-5.02481 25.778478,-4.9574 8.101898,0.0625 23.795519,4.9574 23.795519,4.9574 0,0 6.68584,9.19967 5.94888,12.88924 -0.53692,2.27442 -2.89698,3.85469 -4.9574,4.9574 -7.42895,3.97585 -16.361035,4.95739 -24.786999,4.95739 -8.425963,0 -17.358047,-0.98154 -24.786998,-4.95739 z");
            using var linkEndPoint2 = SKPath.ParseSvgPathData("m 68.435533,113.1064 c 0,0 11.897759,-22.925378 21.812558,-22.804041 9.914799,0.121338 21.812559,22.804041 21.812559,22.804041 0,0 -14.422504,-3.96592 -21.812559,-3.96592 -7.390055,0 -21.812558,3.96592 -21.812558,3.96592 z");


            // Draws one node at (x, y): fills, then outlines, then gate symbol, then texts. Save
            // and Restore confine the translate and scale to this node.
            void DrawObject(float x, float y, NodeBase node)
            {
                canvas.Save();
                canvas.Translate(x, y);
                // Maps the design space onto BlockWidth×BlockHeight; non-default sizes stretch
                // paths and text alike.
                canvas.Scale(BlockWidth / 180f, BlockHeight / 150f);
                canvas.DrawPath(eventBoxPath, WhitePaint);
                canvas.DrawPath(eventKeyBoxPath, WhitePaint);
                canvas.DrawPath(eventValueBoxPath, WhitePaint);
                var paint = node.Disabled ? GrayStroke : BlackStroke;
                canvas.DrawPath(eventBoxPath, paint);
                canvas.DrawPath(eventKeyBoxPath, paint);
                canvas.DrawPath(eventValueBoxPath, paint);
                // The first matching test wins. A LinkedTree end point gets null here, which
                // selects the two-part link symbol below; any other node, including end points of
                // other types, gets endPointPath.
                var gatePath =
                    node is DiagnosedNode ? andGatePath :
                    node is ConjunctiveNode ? andGatePath :
                    node is DisjunctiveNode ? orGatePath :
                    (node as EndPointNode)?.EndType == EndPointNode.EndPointTypeEnum.LinkedTree ? null :
                    endPointPath;
                // Disabled overrides every colour with gray. Otherwise DiagnosedNode and
                // ConjunctiveNode are green, DisjunctiveNode is red, Software end points are blue
                // and all remaining nodes are yellow.
                var gatePaint = node.Disabled ? GrayPaint :
                                node is DiagnosedNode ? GreenPaint :
                                node is ConjunctiveNode ? GreenPaint :
                                node is DisjunctiveNode ? RedPaint :
                                (node as EndPointNode)?.EndType == EndPointNode.EndPointTypeEnum.Software ? BluePaint :
                                YellowPaint;
                if (gatePath == null)
                {
                    canvas.DrawPath(linkEndPoint1, gatePaint);
                    canvas.DrawPath(linkEndPoint2, gatePaint);
                }
                else
                {
                    canvas.DrawPath(gatePath, gatePaint);
                }

                // The key is drawn with GrayTextPaint whether or not the node is disabled,
                // left-aligned and vertically centred in the key tab.
                eventKeyBoxPath.GetBounds(out var bounds);
                DrawText(canvas, node.Key, bounds.Standardized,
                            new Thickness(4, 0, 4, 0), -1, 0, GrayTextPaint);
                var textPaint = node.Disabled ? GrayTextPaint : TextPaint;
                eventValueBoxPath.GetBounds(out bounds);
                // G4 keeps at most four significant digits, so 4.321 stays 4.321 and 12345.6
                // becomes 1.235E+04. The value is right-aligned, and overflow is set so it never
                // gets an ellipsis.
                var lambdaText = $"{node.Fit:G4}";
                DrawText(canvas, lambdaText, bounds.Standardized,
                            new Thickness(4, 0, 4, 0), +1, 0, textPaint, true);

                bounds = eventDescriptionBounds;
                // Description wraps from the top-left inside a 4-unit margin; lines that do not
                // fit are dropped by GetLinesMonospaced.
                DrawText(canvas, node.Description, bounds.Standardized,
                            new Thickness(4, 4, 4, 4), -1, -1, textPaint);
                if (node is DiagnosedNode diagNode)
                {
                    bounds = diagnosticCoverageBounds;
                    // DiagnosticCoverage is scaled by 100 and rounded to a whole number, so 0.9
                    // prints as "DC: 90%".
                    lambdaText = $"DC: {diagNode.DiagnosticCoverage * 100.0:F0}%";
                    DrawText(canvas, lambdaText, bounds.Standardized,
                                new Thickness(0, 0, 0, 0), -1, -1, textPaint);
                }
                canvas.Restore();
            }

            // Connectors are drawn in a first pass so the blocks of the second pass cover their
            // ends; the first segment starts inside the parent's gate area, which is painted over
            // it.
            foreach (var level in nodes)
            {
                foreach (var node in level)
                {
                    if (node.Up != null)
                    {
                        var parent = node.Up;
                        var x0 = parent.X + BlockWidth / 2;
                        var y0 = parent.Y + BlockHeight;
                        var x1 = node.X + BlockWidth / 2;
                        var y1 = node.Y;
                        // Three segments form an elbow: down from the parent, across, then down
                        // into the child's top. With defaults, a parent at (0,0) and a child at
                        // (200,200) give (90,112.5)→(90,175)→(290,175)→(290,200). The middle
                        // segment is horizontal only when the child's top is exactly
                        // VerticalSpacing below the parent's bottom.
                        canvas.DrawLine(x0, y0 - BlockHeight / 4, x0, y0 + VerticalSpacing / 2, ConnStroke);
                        canvas.DrawLine(x0, y0 + VerticalSpacing / 2, x1, y1 - VerticalSpacing / 2, ConnStroke);
                        canvas.DrawLine(x1, y1 - VerticalSpacing / 2, x1, y1, ConnStroke);
                    }
                }
            }

            foreach (var level in nodes)
            {
                foreach (var node in level)
                {
                    DrawObject(node.X, node.Y, node.Node);
                    if (node.Selected)
                    {
                        // Selection outline sits _selectionPadding outside the block;
                        // GetNormalization reserves that margin.
                        canvas.DrawRect(node.X - _selectionPadding, node.Y - _selectionPadding,
                                        BlockWidth + _selectionPadding * 2, BlockHeight + _selectionPadding * 2,
                                        new SKPaint
                                        {
                                            Color = SKColors.Red,
                                            IsStroke = true,
                                            PathEffect = SKPathEffect.CreateDash([4, 4], 0)
                                        });
                    }
                }
            }
        }

        /// <summary>
        /// Draws str inside box less margin. xAlign and yAlign take 1 for right or bottom, 0 for
        /// centre and any other value (callers pass −1) for left or top; null or empty text draws
        /// nothing.
        /// </summary>
        private void DrawText(SKCanvas canvas, string str,
                                SKRect box, Thickness margin,
                                int xAlign, int yAlign, SKPaint paint,
                                bool overflow = false)
        {
            if (string.IsNullOrEmpty(str))
            {
                return;
            }

            var rect = box;
            // The margin shrinks the size and shifts the origin; a 4,0,4,0 margin on the roughly
            // 89.7-wide key tab leaves about 81.7 units.
            rect.Size = SKSize.Add(rect.Size, new SKSize(-(float)(margin.Left + margin.Right), -(float)(margin.Top + margin.Bottom)));
            rect.Location = SKPoint.Add(rect.Location, new SKPoint((float)margin.Left, (float)margin.Top));
            // Lines are spaced by TextSize, and each baseline sits 0.70 × TextSize below its line
            // top as an approximate ascent. For one 14-unit line in the 20.44-tall key tab, dy =
            // (20.44 − 14)/2 ≈ 3.2, so the baseline lands about 13 units below the tab top.
            var lineHeight = paint.TextSize;
            var lines = GetLinesMonospaced(str, rect, paint, lineHeight, overflow);
            var height = lines.Length * lineHeight;
            float dy = 0;
            if (yAlign == 1)
            {
                dy = rect.Height - height;
            }
            else if (yAlign == 0)
            {
                dy = (rect.Height - height) / 2;
            }
            int i = 0;
            foreach (var line in lines)
            {
                float dx = 0;
                if (xAlign == 1)
                {
                    dx = rect.Width - line.width;
                }
                else if (xAlign == 0)
                {
                    dx = (rect.Width - line.width) / 2;
                }
                canvas.DrawText(line.str, rect.Left + dx, rect.Top + dy + paint.TextSize * 0.70f + i * lineHeight, paint);
                i += 1;
            }
        }

        /// <summary>
        /// Splits text into lines that fit region and returns each line with its measured width, or
        /// null for null or empty text. Only "\r\n" starts a new source line. Characters per line
        /// are estimated as region.Width divided by the width of a space, which holds only for
        /// fixed-width fonts.
        /// </summary>
        public static (string str, float width)[] GetLinesMonospaced(
            string text,
            SKRect region,
            SKPaint textPaint,
            float lineSpacing,
            bool overflow = false)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            var strArr = text.Split(["\r\n"], StringSplitOptions.None);
            var blankWidth = textPaint.MeasureText(" ");
            var strings = new List<(string str, float width)>();
            // height includes the line about to be added, so it starts at one lineSpacing and each
            // check compares that line's bottom with region.Height.
            var maxHeight = lineSpacing;

            float height = lineSpacing;

            foreach (var str in strArr)
            {
                int start = 0;
                // Blank source lines are kept as empty entries and are added before the height
                // check below.
                if (string.IsNullOrEmpty(str))
                {
                    strings.Add((string.Empty, 0));
                    height += maxHeight;
                    continue;
                }

                var strWidth = textPaint.MeasureText(str);
                // Once the height is used up, all remaining source lines are skipped.
                if (height > region.Height)
                {
                    break;
                }

                // A line narrower than the region is kept whole without wrapping.
                if (strWidth < region.Width)
                {
                    strings.Add((str, strWidth));
                    height += maxHeight;
                    continue;
                }

                do
                {
                    // Example: a region 80 wide with a space 8 wide allows 10 characters. For
                    // "aaaa bbbb cccc", end = 10 and the last space at or before index 10 is 9,
                    // giving "aaaa bbbb". Start then moves to 10, and the rest, "cccc", fits.
                    var end = start + (int)(region.Width / blankWidth);

                    if (end >= str.Length)
                    {
                        end = str.Length;
                        var t = str.Substring(start, end - start);
                        var w = textPaint.MeasureText(t);
                        strings.Add((t, w));
                        start = end;
                    }
                    else
                    {
                        // LastIndexOf searches backward from end, so the break falls on the last
                        // space within the allowed width, and that space belongs to neither line.
                        var nl = str.LastIndexOf(' ', end);
                        // No space, or only the space just before start, means the current word is
                        // longer than the width. The whole remainder then stays on one line,
                        // possibly wider than the region, and this source line ends.
                        if (nl == -1 || (nl + 1) == start)
                        {
                            var t = str.Substring(start);
                            var w = textPaint.MeasureText(t);
                            strings.Add((t, w));
                            break;
                        }
                        var t2 = str.Substring(start, nl - start);
                        var w2 = textPaint.MeasureText(t2);
                        strings.Add((t2, w2));
                        start = nl + 1;
                    }
                    height += maxHeight;
                } while (start < str.Length && height < region.Height);
            }
            // Unless overflow is set, a marker is applied when the last kept line is not the end
            // of the last source line, meaning the height limit cut the text. The last four
            // characters become " ...", so "consectetur" becomes "consect ..."; lines of four or
            // fewer characters get " ..." appended. The stored width stays the width measured
            // before the marker.
            if (!overflow)
            {
                if (!strArr.Last().EndsWith(strings.Last().str))
                {
                    var (line, width) = strings.Last();
                    int c = line.Length - 4;
                    if (c < 1)
                    {
                        strings[strings.Count - 1] = ($"{line} ...", width);
                    }
                    else
                    {
                        strings[strings.Count - 1] = ($"{line.Substring(0, c)} ...", width);
                    }
                }
            }
            return strings.ToArray();
        }

        /// <summary>
        /// Returns the tail of LoremIpsum from a random word. A random index moves to just after
        /// the nearest space at or before it (or to 0 if there is none), and the first letter is
        /// upper-cased; index 8, inside "ipsum", moves to 6 and gives "Ipsum dolor sit amet, ...".
        /// </summary>
        private static string CutOnSpace(string str, Random rand)
        {
            var n = rand.Next(LoremIpsum.Length);
            n = LoremIpsum.LastIndexOf(' ', n) + 1;
            n = Math.Max(0, n);
            var arr = LoremIpsum.Substring(n).ToCharArray();
            arr[0] = Char.ToUpper(arr[0]);
            return new string(arr);
        }

        /// <summary>
        /// Text source for CutOnSpace.
        /// </summary>
        public static string LoremIpsum =
            "Lorem ipsum dolor sit amet, consectetur adipiscing " +
            "elit, sed eiusmod tempor incidunt ut labore et dolore " +
            "magna aliqua. Ut enim ad minim veniam, quis nostrud " +
            "exercitation ullamco laboris nisi ut aliquid ex ea " +
            "commodi consequat. Quis aute iure reprehenderit in " +
            "voluptate velit esse cillum dolore eu fugiat nulla pariatur. " +
            "Excepteur sint obcaecat cupiditat non proident, " +
            "sunt in culpa qui officia deserunt mollit anim id est laborum.";
    }
}
