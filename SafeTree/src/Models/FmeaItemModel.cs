/*
 * Serializable failure-mode record: a name, the ratio of this mode, and a base FIT rate.
 */
namespace SafeTree.Models
{
    using MessagePack;

    [MessagePackObject]
    public class FmeaItemModel
    {
        [Key(0)]
        public int Id { get; set; }
        [Key(1)]
        public string? Name { get; set; }
        [Key(2)]
        public double ModeRatio { get; set; }
        [Key(3)]
        public double BaseFit { get; set; }
        /// <summary>
        /// Derived and not serialized. Example: ratio 0.4 and base 50 give 20.
        /// </summary>
        [IgnoreMember]
        public double Fit => ModeRatio * BaseFit;
        public FmeaItemModel()
        {

        }
    }
}
