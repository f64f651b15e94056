/*
 * Builds three sample trees of NodeBase-derived nodes: a lone DisjunctiveNode, a small tree with
 * keys only, and a deeper tree whose nodes also get random descriptions and Lambda values. Each
 * tree is built top-down with AddChild. Deeper nodes are then reached back through Children
 * indexes, so the order of the AddChild calls decides where later nodes attach. Every call
 * constructs new nodes, so a caller may change a returned tree without affecting later calls.
 */
using SafeTree.Graph;
using SafeTree.Models;
using SafeTree.Support;
using System;


namespace SafeTree.Definitions
{
    public static class TestData
    {
        /// <summary>
        /// Filler text for node descriptions; GetNewData2 passes it, with its shared Random, to
        /// StringHelper.CutOnSpace.
        /// </summary>
        public const string LoremIpsum =
            "Lorem ipsum dolor sit amet, consectetur adipiscing " +
            "elit, sed eiusmod tempor incidunt ut labore et dolore " +
            "magna aliqua. Ut enim ad minim veniam, quis nostrud " +
            "exercitation ullamco laboris nisi ut aliquid ex ea " +
            "commodi consequat. Quis aute iure reprehenderit in " +
            "voluptate velit esse cillum dolore eu fugiat nulla pariatur. " +
            "Excepteur sint obcaecat cupiditat non proident, " +
            "sunt in culpa qui officia deserunt mollit anim id est laborum.";

        /// <summary>
        /// Smallest tree: a single root with only its key set and no children.
        /// </summary>
        public static DisjunctiveNode GetNewData0()
        {
            return new DisjunctiveNode
            {
                Key = "Event 1",
            };
        }

        /// <summary>
        /// Three-level tree with keys only. The root has two DiagnosedNode children and one
        /// EndPointNode; Event 1.1 gets two end points and Event 1.2 gets one, so every leaf is an
        /// EndPointNode.
        /// </summary>
        public static NodeBase GetNewData1()
        {
            var root = new DisjunctiveNode
            {
                Key = "Event 1"
            };
            root.AddChild(new DiagnosedNode
            {
                Key = "Event 1.1"
            });
            root.AddChild(new DiagnosedNode
            {
                Key = "Event 1.2"
            });
            root.AddChild(new EndPointNode
            {
                Key = "Event 1.3"
            });
            // Children[0] is taken to be Event 1.1 because it was added first; reordering the
            // AddChild calls above would attach these end points under a node whose key does not
            // match their numbering.
            root.Children[0].AddChild(new EndPointNode
            {
                Key = "Event 1.1.1"
            });
            root.Children[0].AddChild(new EndPointNode
            {
                Key = "Event 1.1.2"
            });
            root.Children[1].AddChild(new EndPointNode
            {
                Key = "Event 1.2.1"
            });
            return root;
        }
        /// <summary>
        /// Four-level tree of 19 nodes. Only the root is a DisjunctiveNode, every other inner node
        /// is a DiagnosedNode, and all 10 leaves are EndPointNodes; each node also gets a
        /// description and a Lambda.
        /// </summary>
        public static NodeBase GetNewData2()
        {
            // One Random feeds both local helpers, so all descriptions and Lambda values in a tree
            // are drawn from a single sequence.
            var rand = new Random();
            string GetLorem() => StringHelper.CutOnSpace(LoremIpsum, rand);
            // rand.Next(10_000) yields 0 to 9999, so Lambda ranges from 0.000 to 9.999 in steps of
            // 0.001; a draw of 4321 gives 4.321.
            double GetFit() => (double)rand.Next(10_000) / 1_000;
            var root = new DisjunctiveNode
            {
                Key = "Event 1",
                Description = GetLorem(),
                Lambda = GetFit()
            };
            root.AddChild(new DiagnosedNode
            {
                Key = "Event 1.1",
                Description = GetLorem(),
                Lambda = GetFit()
            });
            root.AddChild(new DiagnosedNode
            {
                Key = "Event 1.2",
                Description = GetLorem(),
                Lambda = GetFit()
            });
            root.AddChild(new DiagnosedNode
            {
                Key = "Event 1.3",
                Description = GetLorem(),
                Lambda = GetFit()
            });
            root.Children[0].AddChild(new DiagnosedNode
            {
                Key = "Event 1.1.1",
                Description = GetLorem(),
                Lambda = GetFit()
            });
            root.Children[0].AddChild(new DiagnosedNode
            {
                Key = "Event 1.1.2",
                Description = GetLorem(),
                Lambda = GetFit()
            });
            root.Children[1].AddChild(new DiagnosedNode
            {
                Key = "Event 1.2.1",
                Description = GetLorem(),
                Lambda = GetFit()
            });
            // Event 1.3 mixes child kinds: this end point is the only leaf above the bottom level,
            // while its two DiagnosedNode siblings receive children of their own further down.
            root.Children[2].AddChild(new EndPointNode
            {
                Key = "Event 1.3.1",
                Description = GetLorem(),
                Lambda = GetFit()
            });
            root.Children[2].AddChild(new DiagnosedNode
            {
                Key = "Event 1.3.2",
                Description = GetLorem(),
                Lambda = GetFit()
            });
            root.Children[2].AddChild(new DiagnosedNode
            {
                Key = "Event 1.3.3",
                Description = GetLorem(),
                Lambda = GetFit()
            });
            // Grandchildren are held in locals before each receives two or three end points; these
            // indexes also follow the AddChild order above.
            var event111 = root.Children[0].Children[0];
            event111.AddChild(new EndPointNode
            {
                Key = "Event 1.1.1.1",
                Description = GetLorem(),
                Lambda = GetFit()
            });
            event111.AddChild(new EndPointNode
            {
                Key = "Event 1.1.1.2",
                Description = GetLorem(),
                Lambda = GetFit()
            });
            var event112 = root.Children[0].Children[1];
            event112.AddChild(new EndPointNode
            {
                Key = "Event 1.1.2.1",
                Description = GetLorem(),
                Lambda = GetFit()
            });
            event112.AddChild(new EndPointNode
            {
                Key = "Event 1.1.2.2",
                Description = GetLorem(),
                Lambda = GetFit()
            });
            root.Children[1].Children[0].AddChild(new EndPointNode
            {
                Key = "Event 1.2.1.1",
                Description = GetLorem(),
                Lambda = GetFit()
            });
            var event132 = root.Children[2].Children[1];
            event132.AddChild(new EndPointNode
            {
                Key = "Event 1.3.2.1",
                Description = GetLorem(),
                Lambda = GetFit()
            });
            event132.AddChild(new EndPointNode
            {
                Key = "Event 1.3.2.2",
                Description = GetLorem(),
                Lambda = GetFit()
            });
            event132.AddChild(new EndPointNode
            {
                Key = "Event 1.3.2.3",
                Description = GetLorem(),
                Lambda = GetFit()
            });
            root.Children[2].Children[2].AddChild(new EndPointNode
            {
                Key = "Event 1.3.3.1",
                Description = GetLorem(),
                Lambda = GetFit()
            });
            return root;
        }
    }
}
