/*
 * Decides whether the application may run by decrypting a license meant for this machine and
 * checking it against the running application. CreateLicenseRequest makes an ECDH key pair, writes
 * an encrypted request to the given path and stores the private key at LocalPrivateKeyPath.
 * LoadLicense later reads that key back, uses it with the remote public key to decrypt the license
 * at LicensePath, and sets LicenseState. LicensePath and LocalPrivateKeyPath must be set before
 * either call. LicenseState starts as NoLicense.
 */
using MessagePack;
using Microsoft.Win32;
using DraleMex.Security;
using System;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace DraleMex.Licensing
{
    public partial class LicenseManager
    {
        public enum LicenseStateEnum
        {
            NoLicense, LicenseRequested, DemoLicense, FullLicense, ExpiredLicense, InvalidLicense,
            MachineIdMismatch, AppNameMismatch, AppVersionMismatch
        }

        /// <summary>
        /// Set only by LoadLicense once the license file has decrypted, so ExpirationDate needs a
        /// successful load first.
        /// </summary>
        private LicenseModel _license;

        public LicenseStateEnum LicenseState { get; private set; }

        public string LicensePath { get; set; }
        public string LocalPrivateKeyPath { get; set; }

        public string AppName { get; private set; }
        public string AppVersion { get; private set; }

        public class LicenseException : Exception
        {
            public LicenseException()
            {
            }

            public LicenseException(string message) : base(message)
            {
            }

            public LicenseException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }

        /// <summary>
        /// Demo and Full both unlock the application; every other state keeps it locked.
        /// </summary>
        public bool IsAppUnlocked => LicenseState == LicenseStateEnum.FullLicense || LicenseState == LicenseStateEnum.DemoLicense;
        public DateTime ExpirationDate => _license.ExpirationDate;
        /// <summary>
        /// A stored private key marks that a request was made, even if no license file has arrived
        /// yet.
        /// </summary>
        public bool IsLicenseRequested => File.Exists(LocalPrivateKeyPath);

        public LicenseManager(string appName, string appVersion)
        {
            AppName = appName;
            AppVersion = appVersion;
        }

        /// <summary>
        /// The checks run in a fixed order, and the first one that fails sets the state and
        /// returns.
        /// </summary>
        public void LoadLicense(byte[] remotePublicKey)
        {
            // Without a private key no request was ever made, so there is nothing to decrypt.
            if (!IsLicenseRequested)
            {
                LicenseState = LicenseStateEnum.NoLicense;
                return;
            }
            var privateKeyBytes = File.ReadAllBytes(LocalPrivateKeyPath);
            try
            {
                // remotePublicKey is passed by ref: when it is null, OpenEncryptedPacket fills it
                // in with the public key stored in the license file.
                var privateKey = MessagePackSerializer.Deserialize<ECParameters>(privateKeyBytes);
                _license = Security.Security.OpenEncryptedPacket<LicenseModel>(LicensePath, privateKey, ref remotePublicKey);
            }
            catch (System.IO.FileNotFoundException )
            {
                // A missing license file while the private key exists means the request is still
                // waiting for an answer. Other exceptions, such as a decryption failure, are not
                // caught here and reach the caller.
                LicenseState = LicenseStateEnum.LicenseRequested;
                return;
            }

            if (!GetMachineId().Equals(_license.MachineId))
            {
                LicenseState = LicenseStateEnum.MachineIdMismatch;
                return;
            }
            if (!AppName.Equals(_license.AppName))
            {
                LicenseState = LicenseStateEnum.AppNameMismatch;
                return;
            }
            if (LicenseActions.GetMajorVersion(AppVersion) != LicenseActions.GetMajorVersion(_license.AppVersion))
            {
                LicenseState = LicenseStateEnum.AppVersionMismatch;
                return;
            }
            // Compares local time against the stored expiration date.
            if (DateTime.Now > _license.ExpirationDate)
            {
                LicenseState = LicenseStateEnum.ExpiredLicense;
                return;
            }

            if (_license.LicenseType == LicenseModel.LicenseTypesEnum.Demo)
                LicenseState = LicenseStateEnum.DemoLicense;
            else if (_license.LicenseType == LicenseModel.LicenseTypesEnum.Full)
                LicenseState = LicenseStateEnum.FullLicense;
            else
                throw new NotImplementedException();
        }
        /// <summary>
        /// Builds a machine identifier from the first baseboard serial number that WMI reports,
        /// plus the ProductId and MachineGuid registry values read through the 64-bit registry
        /// view.
        /// </summary>
        public static string GetMachineId()
        {
            string id = null;
            var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_baseboard");
            var collection = searcher.Get();
            foreach (var obj in collection)
            {
                id = obj["SerialNumber"] as string;
                // Only the first baseboard entry is used.
                break;
            }
            string productid = null;
            string machineguid = null;
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    productid = key?.GetValue("ProductId") as string;
                using (var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    machineguid = key?.GetValue("MachineGuid") as string;
            }
            // One value is enough, because null parts add nothing when the strings are joined. The
            // method throws only when all three are missing.
            if (id == null && productid == null && machineguid == null) throw new InvalidOperationException("Unable to obtain the Machine ID");

            // The SHA-1 of the joined ASCII text is Base64 encoded, giving a 28-character string
            // that must equal the MachineId in the license.
            return Security.Security.GetSHA1(Encoding.ASCII.GetBytes(id + productid + machineguid)).Base64Encode();
        }

        /// <summary>
        /// Joins AppName and AppVersion in the request's Id field.
        /// </summary>
        public const char IdSeparator = (char)0x10;
        public void CreateLicenseRequest(string path, LicenseRequestModel data, byte[] remotePublicKey)
        {
            // A fresh key pair is made for each request. Its private half must be kept until the
            // license arrives, because only it can derive the key that decrypts the license.
            var (privateKey, publicKey) = Security.Security.MakeECDHPair();
            var privateKeyBytes = MessagePackSerializer.Serialize(privateKey);
            // This goes into the packet's Id field, outside the encrypted data.
            var reqData = Security.Security.ObfuscateAscii(data.AppName + LicenseManager.IdSeparator + data.AppVersion);
            // Passing false keeps the local public key in the packet, and the receiver needs that
            // key to derive the same shared key.
            Security.Security.SaveEncryptedPacket(path, data, privateKey, remotePublicKey, reqData, false);
            // The key is written after the request file, so IsLicenseRequested becomes true only
            // once the request has been saved.
            File.WriteAllBytes(LocalPrivateKeyPath, privateKeyBytes);
            LicenseState = LicenseStateEnum.LicenseRequested;
        }
    }
}
