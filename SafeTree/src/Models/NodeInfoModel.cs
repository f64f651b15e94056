/*
 * Wraps a TreeNode. Name reads and writes the node's Name, SiblingCount and Depth are stored here,
 * and the node's change events are raised again from this model.
 */
using System.ComponentModel;

namespace SafeTree.Models
{
    public class NodeInfoModel : INotifyPropertyChanged
    {
        private TreeNode _node;

        public string Name { get => _node.Name; set => _node.Name = value; }
        public TreeNode Node => _node;

        private int _siblingCount = 0;
        public int SiblingCount
        {
            get => _siblingCount;
            // Raises the change event on every set, even when the value is unchanged.
            set { _siblingCount = value; PropertyChanged?.Invoke(this, new(nameof(SiblingCount))); }
        }

        private int _depth = 0;
        public int Depth
        {
            get => _depth;
            set { _depth = value; PropertyChanged?.Invoke(this, new(nameof(Depth))); }
        }

        public NodeInfoModel(TreeNode node)
        {
            _node = node;
            // The node's event keeps this model reachable as long as the node lives; nothing here
            // unsubscribes.
            node.PropertyChanged += Node_PropertyChanged;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Node_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Forwards with this model as sender, so listeners on the model find it.
            PropertyChanged?.Invoke(this, e);
        }
    }
}
