/*
 * Holds a mission time that defaults to 1000.0 and is serialized under key 0; the node Lambda
 * methods take this model as their context.
 */
using System.ComponentModel;

namespace SafeTree.Models
{
    using MessagePack;

    [MessagePackObject]
    public class TreeContextModel : INotifyPropertyChanged
    {
        [Key(0)]
        public double MissionTime
        {
            get { return _missionTime; }
            set
            {
                // Equal values return early, so no change event is raised.
                if (_missionTime == value)
                {
                    return;
                }
                _missionTime = value;
                this.RaisePropChanged("MissionTime");
            }
        }
        double _missionTime = 1000.0;

        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropChanged(string propName)
            => PropertyChanged?.Invoke(this, new(propName));

    }
}
