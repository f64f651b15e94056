/*
 * Holds the data sent in a license request and the license issued for it, both serialized with
 * MessagePack by integer key. The Key numbers fix the stored layout, so renumbering them breaks
 * files already written. The two classes keep LicenseType under different keys, 4 in the request
 * and 3 in the license.
 */
using System;
using System.Security.Cryptography;
using MessagePack;

namespace DraleMex.Licensing
{
    [MessagePackObject]
    public class LicenseRequestModel
    {
        [Key(0)]
        public string AppVersion { get; set; }
        [Key(1)]
        public string AppName { get; set; }
        [Key(2)]
        public string MachineId { get; set; }
        [Key(3)]
        public string OrderId { get; set; }
        [Key(4)]
        public LicenseModel.LicenseTypesEnum LicenseType { get; set; }
    }

    [MessagePackObject]
    public class LicenseModel
    {
        /// <summary>
        /// Demo is stored as 0 and Full as 1.
        /// </summary>
        public enum LicenseTypesEnum { Demo, Full }

        [Key(0)]
        public string AppVersion { get; set; }
        [Key(1)]
        public string AppName { get; set; }
        [Key(2)]
        public string MachineId { get; set; }
        [Key(3)]
        public LicenseTypesEnum LicenseType { get; set; }
        [Key(4)]
        public DateTime GrantDate { get; set; }
        [Key(5)]
        public DateTime ExpirationDate { get; set; }

        /// <summary>
        /// Copies the request fields and dates the grant now. A Demo license expires 14 days later
        /// and a Full license 1000 years later.
        /// </summary>
        public LicenseModel(LicenseRequestModel data)
        {
            AppVersion = data.AppVersion;
            AppName = data.AppName;
            MachineId = data.MachineId;
            LicenseType = data.LicenseType;
            GrantDate = DateTime.Now;
            ExpirationDate = data.LicenseType == LicenseTypesEnum.Demo ? GrantDate.AddDays(14) : GrantDate.AddYears(1000);

        }

        public LicenseModel()
        {
        }
    }
}
