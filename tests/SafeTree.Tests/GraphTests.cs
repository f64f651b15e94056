/*
 * Tests the tree layout and painting: TreeArranger places nodes row by row, and TreePainter scales
 * the rows onto a canvas and wraps label text. Gate builds Or gates of a given width, and Arrange
 * collects the rows, which the tests index by depth.
 */
using System.Reflection;
using SafeTree.Graph;
using SafeTree.GraphStandalone;
using SafeTree.Models;
using SkiaSharp;

namespace SafeTree.Tests;

public class GraphTests
{
    private static DisjunctiveNode Gate(int childCount)
    {
        // A new Or gate already holds one end point.
        var gate = new DisjunctiveNode();
        // Starting at 1 counts the end point the gate already holds, so Gate(3) has three children
        // and Gate(1) has only its own.
        for (var i = 1; i < childCount; i++)
        {
            gate.AddChild(new EndPointNode());
        }
        return gate;
    }

    private static List<List<VisualNode<NodeBase>>> Arrange(NodeBase root)
    {
        var rows = new List<List<VisualNode<NodeBase>>>();
        new TreeArranger<NodeBase>().Arrange(root, ref rows);
        return rows;
    }

    [Fact]
    public void ChildrenAreCentredUnderTheirParentOneSlotApart()
    {
        // Made only to read the default sizes, which match those of the arranger that Arrange
        // creates.
        var arranger = new TreeArranger<NodeBase>();
        var rows = Arrange(Gate(3));

        var parent = Assert.Single(rows[0]);
        var children = rows[1];
        Assert.Equal(3, children.Count);
        Assert.Equal(parent.X, children.Average(c => c.X), 3);
        Assert.All(children, c => Assert.Equal(parent.Y + arranger.BlockHeight + arranger.VerticalSpacing, c.Y));
        // Each gap between neighbours, divided by one slot of BlockWidth plus HorizontalSpacing,
        // must be exactly 1; three children give two gaps.
        Assert.Equal(new[] { 1f, 1f }, children.Zip(children.Skip(1), (l, r) => (r.X - l.X) / (arranger.BlockWidth + arranger.HorizontalSpacing)));
    }

    [Fact]
    public void NoTwoNodesOfARowOverlap()
    {
        var root = Gate(1);
        root.AddChild(Gate(3));
        root.AddChild(Gate(3));
        root.AddChild(Gate(2));
        ((DisjunctiveNode)root.Children[2]).AddChild(Gate(3));

        // Children[2] is the second Gate(3), because the root's own end point sits at index 0; the
        // rows are then the root, 4 children, 3+4+2 = 9 grandchildren and the 3 end points of the
        // nested gate.
        var rows = Arrange(root);

        var blockWidth = new TreeArranger<NodeBase>().BlockWidth;
        Assert.Equal(4, rows.Count);
        foreach (var row in rows)
        {
            var xs = row.Select(n => n.X).Order().ToArray();
            // Sorted X values that lie at least BlockWidth apart mean that no two blocks in a row
            // overlap.
            Assert.All(xs.Zip(xs.Skip(1)), pair => Assert.True(pair.Second - pair.First >= blockWidth));
        }
    }

    [Fact]
    public void NormalizationFitsTheWholeTreeInsideTheCanvas()
    {
        var root = Gate(3);
        root.AddChild(Gate(2));
        var rows = Arrange(root);
        var painter = new TreePainter();

        // One canvas is limited by its height, the other by its width.
        foreach (var size in new[] { new SKSize(1200, 300), new SKSize(300, 1200) })
        {
            var matrix = painter.GetNormalization(size, rows);

            // One scale for both axes keeps the tree's proportions.
            Assert.Equal(matrix.ScaleX, matrix.ScaleY);
            foreach (var node in rows.SelectMany(row => row))
            {
                var bounds = matrix.MapRect(node.Bounds);
                Assert.True(bounds.Left >= 0 && bounds.Top >= 0 && bounds.Right <= size.Width && bounds.Bottom <= size.Height, $"{bounds} outside {size}");
            }
        }
    }

    [Fact]
    public void LinesWrapAtSpacesAndACutTextEndsWithAnEllipsis()
    {
        using var paint = new SKPaint { TextSize = 10 };
        // The width holds twelve spaces; counting each character as one space, "alpha beta" (10)
        // fits, adding " gamma" would make 16, and "gamma delta" (11) fits on the next line.
        var width = paint.MeasureText(" ") * 12;

        var lines = TreePainter.GetLinesMonospaced("alpha beta gamma delta", SKRect.Create(width, 100), paint, 10);
        var cut = TreePainter.GetLinesMonospaced("alpha beta gamma delta", SKRect.Create(width, 15), paint, 10);

        Assert.Equal(new[] { "alpha beta", "gamma delta" }, lines.Select(line => line.str));
        // A height of 15 leaves room for only one line, so the text is cut, and that line, still
        // ten characters wide, ends with the ellipsis.
        Assert.Equal("alpha  ...", Assert.Single(cut).str);

        // The prototype keeps a word longer than the line whole, also after the first line.
        var standalone = typeof(StandaloneDiagrammer).GetMethod("GetLinesMonospaced", BindingFlags.NonPublic | BindingFlags.Static)!;
        // The private static method is reached through reflection and returns plain strings rather
        // than tuples with str.
        var wrapped = (string[])standalone.Invoke(null, ["alpha beta gammadeltaepsilon", SKRect.Create(width, 100), paint, 10f])!;
        Assert.Equal(new[] { "alpha beta", "gammadeltaepsilon" }, wrapped);
    }
}
