/*
 * Computes a top-down tree layout. Arrange starts a fresh list of levels with the root block at
 * the origin. CalcTreeLayoutRecursive then expands nodes depth first, appending each node's
 * children to the list for the next depth. Each row of children is centered under its parent and
 * linked to its level neighbours through Left and Right, so a level list reads left to right
 * across different parents. When a new row would crowd the block to its left, the row is pushed
 * right, and the push is passed up the ancestors with a shrinking weight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace SafeTree.Graph
{
    public class TreeArranger<T> where T : SafeTree.Models.NodeBase
    {
        public float BlockWidth { get; set; } = 180;
        public float BlockHeight { get; set; } = 150;
        public float HorizontalSpacing { get; set; } = 20;
        public float VerticalSpacing { get; set; } = 50;

        /// <summary>
        /// Counts only the nodes that had children during the last Arrange, because leaves return
        /// before the increment.
        /// </summary>
        public int Iterations { get; private set; }

        public TreeArranger()
        {
            
        }

        /// <summary>
        /// Replaces the list the caller passed with a new one, so any earlier layout in that
        /// variable is dropped; index i of the result holds the blocks at depth i.
        /// </summary>
        public void Arrange(
            T treeNode, 
            ref List<List<VisualNode<T>>> visualNodes)
        {
            Iterations = 0;
            visualNodes = new List<List<VisualNode<T>>>();
            VisualNode<T> visualNode = new VisualNode<T>();
            visualNode.Node = treeNode;
            visualNode.Level = 0;
            visualNode.Bounds = new SKRect(0, 0, BlockWidth, BlockHeight);
            visualNodes.Add(new List<VisualNode<T>> { visualNode });

            CalcTreeLayoutRecursive(visualNode, visualNodes, 0);
        }

        void CalcTreeLayoutRecursive(
            VisualNode<T> visualNode, 
            List<List<VisualNode<T>>> visualNodes, 
            int level)
        {
            var node = visualNode.Node;
            // Width of the whole child row: for 3 children with the defaults, 3 * 180 + 2 * 20 =
            // 580.
            float childrenWidths = (node.Children.Count) * BlockWidth + (node.Children.Count - 1) * HorizontalSpacing;
            int childrenAdded = 0;
            int nextLvl = visualNode.Level + 1;


            if (node.Children.Count == 0)
            {
                return;
            }


            // Creates the next depth's list the first time any node at that depth gets children;
            // later parents append to the same list.
            if (nextLvl >= visualNodes.Count)
            {
                visualNodes.Add(new List<VisualNode<T>>());
                visualNodes[nextLvl] = new List<VisualNode<T>>();
            }

            foreach (var child in node.Children)
            {
                VisualNode<T> visualChild = new VisualNode<T>();
                visualChild.Node = (T)child;
                visualChild.Level = nextLvl;

                // Left edges step by BlockWidth + HorizontalSpacing and are centered on the
                // parent's X. With parent X = 0 and 3 children they are -200, 0 and 200, so the
                // middle child sits straight below the parent.
                var childBounds = SKRect.Create(
                    visualNode.X - childrenWidths / 2 + (childrenAdded) * (BlockWidth + HorizontalSpacing) + BlockWidth / 2,
                    visualNode.Y + BlockHeight + VerticalSpacing,
                    BlockWidth,
                    BlockHeight
                    );

                visualChild.Bounds = childBounds;
                visualChild.Up = visualNode;

                visualNodes[nextLvl].Add(visualChild);
                childrenAdded++;
            }
            
            var newNodes = visualNodes[nextLvl];
            if (newNodes.Count > 1)
            {
                int newCount = newNodes.Count;
                for (int nodeVisibleIdx = newCount - childrenAdded; nodeVisibleIdx + 1 < (newCount); nodeVisibleIdx++)
                {
                    newNodes[nodeVisibleIdx].Right = newNodes[nodeVisibleIdx + 1];
                    newNodes[nodeVisibleIdx + 1].Left = newNodes[nodeVisibleIdx];
                }

                // When the level already held blocks from parents further left, the last of them
                // is joined to the first new child, so Right walks the whole level.
                if (newCount != childrenAdded)
                {
                    newNodes[newCount - childrenAdded - 1].Right = newNodes[newCount - childrenAdded];
                    newNodes[newCount - childrenAdded].Left = newNodes[newCount - childrenAdded - 1];
                }
            }
            

            // Applies only when an older block precedes the new row. Left edges must be at least
            // BlockWidth + HorizontalSpacing apart, so with the defaults a gap of 120 gives toMove
            // = 80.
            if (childrenAdded + 1 <= newNodes.Count)
            {
                var firstNewChild = newNodes[newNodes.Count - childrenAdded];
                var leftNeighbour = newNodes[newNodes.Count - childrenAdded - 1];
                var distance = firstNewChild.X - leftNeighbour.X;

                if (distance < BlockWidth + HorizontalSpacing)
                {
                    var toMove = BlockWidth + HorizontalSpacing - distance;

                    for (var i = newNodes.Count - childrenAdded; i < newNodes.Count; i++)
                    {
                        // SKRect is a struct, so each rectangle is copied, offset and assigned
                        // back; offsetting the property's value directly would only change a copy.
                        var bounds = newNodes[i].Bounds;
                        bounds.Offset(toMove, 0);
                        newNodes[i].Bounds = bounds;
                    }

                    // The node being expanded is Up of every new child. On the first pass it moves
                    // by the full toMove, which keeps it centered over its shifted row, and every
                    // block to its right on its level moves with it.
                    var parent = newNodes.Last().Up;
                    float multiplier = 1;
                    int offsetLvl = 1;
                    bool hit = false;
                    while (parent != null)
                    {
                        var bounds = parent.Bounds;
                        bounds.Offset(toMove * multiplier, 0);
                        parent.Bounds = bounds;

                        var right = parent.Right;
                        while (right != null)
                        {
                            bounds = right.Bounds;
                            bounds.Offset(toMove * multiplier, 0);
                            right.Bounds = bounds;
                            right = right.Right;
                        }
                                                
                        parent = parent.Up;

                        if (parent == null)
                        {
                            break;
                        }

                        // The weight halves at each ancestor that has a left neighbour and more
                        // than one child, and once at the first ancestor with no left neighbour.
                        // For example, multiplier becomes 0.5 at offsetLvl 2 and 0.25 at offsetLvl
                        // 3.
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

            Iterations += 1;

            // Recurses into the new children from left to right. The recursive calls append only
            // to deeper levels, so this loop's bounds stay fixed while it runs.
            for (int i = visualNodes[level + 1].Count - childrenAdded; i < visualNodes[level + 1].Count; i++)
            {
                var newNode = visualNodes[level + 1][i];
                CalcTreeLayoutRecursive(newNode, visualNodes, level + 1);

            }
        }
    }
}
