/*
 * Pairs a model node with layout data: links to other VisualNodes through Up, Down, Left and
 * Right, a level, a selection flag and Bounds, whose top-left corner gives the X and Y that
 * TreePainter draws at.
 */
using SkiaSharp;
using System.Collections.Generic;

namespace SafeTree.Graph
{
    public class VisualNode<T>
    {
        public T Node { get; set; }
        public VisualNode<T> Right { get; set; }
        public VisualNode<T> Left { get; set; }
        public VisualNode<T> Up { get; set; }
        public List<VisualNode<T>> Down { get; set; }
        public int Level { get; set; }
        public SKRect Bounds { get; set; }
        public float X => Bounds.Left;
        public float Y => Bounds.Top;
        public bool Selected { get; set; }
    }
}
