/*
 * Provides key generation, encryption, hashing and signing helpers built on MessagePack and the
 * CNG crypto classes. An ECDH private key combined with the other side's public key derives key
 * material that becomes the AES key. SaveEncryptedPacket serializes an object, encrypts it under
 * that key and wraps it in an EncryptedDataModel file, and OpenEncryptedPacket reverses these
 * steps. Init must run before any ECParameters is serialized, because it registers the custom EC
 * formatters as the default resolver. It also holds RSA signature helpers, ASCII byte scrambling
 * and a masked console reader.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using MessagePack;
using MessagePack.Resolvers;
using MessagePack.Formatters;

namespace DraleMex.Security
{
    public static class Security
    {
        public static void Init()
        {
            // The custom formatters are consulted first, then the standard and contractless
            // resolvers. This replaces the process-wide default, so it affects every later
            // MessagePackSerializer call.
            CompositeResolver.RegisterAndSetAsDefault(GetRequiredFormatters(), new IFormatterResolver[] { StandardResolver.Instance, ContractlessStandardResolver.Instance });
        }

        public static IMessagePackFormatter[] GetRequiredFormatters()
        {
            return new IMessagePackFormatter[] { new ECParametersFormatter(), new ECCurveFormatter(), new ECPointFormatter() };
        }

        /// <summary>
        /// Writes the private key as serialized ECParameters and the public key as a CNG public
        /// blob, named "PrivateKey" and "PublicKey" plus the suffix. It returns the bare file
        /// names, not the paths joined with outputPath.
        /// </summary>
        public static (string privateKeyPath, string publicKeyPath) SaveECDHPair(string outputPath = null, string fileSuffix = null)
            {
            // A null outputPath becomes empty, and Path.Combine then leaves the file name
            // unchanged, so the files go to the current directory.
            outputPath = outputPath ?? string.Empty;

            using (var ecdh = new ECDiffieHellmanCng())
            {
                // The shared secret is hashed with SHA-256 to produce the key material.
                ecdh.KeyDerivationFunction = ECDiffieHellmanKeyDerivationFunction.Hash;
                ecdh.HashAlgorithm = CngAlgorithm.Sha256;
                // Needs Init to have run first, so that ECParameters has a formatter.
                var privateKeyBytes = MessagePackSerializer.Serialize(ecdh.ExportParameters(true));
                var privateKeyPath = "PrivateKey" + fileSuffix;
                File.WriteAllBytes(Path.Combine(outputPath, privateKeyPath), privateKeyBytes);
                var publicKeyBytes = ecdh.PublicKey.ToByteArray();
                var publicKeyPath = "PublicKey" + fileSuffix;
                File.WriteAllBytes(Path.Combine(outputPath, publicKeyPath), publicKeyBytes);
                return (privateKeyPath, publicKeyPath);
            }
        }

        /// <summary>
        /// Uses the same key setup as SaveECDHPair but returns the pair in memory. The public key
        /// bytes are in the blob format that the packet methods pass to CngKey.Import.
        /// </summary>
        public static (ECParameters privateKey, byte[] publicKey) MakeECDHPair()
        {
            using (var ecdh = new ECDiffieHellmanCng())
            {
                ecdh.KeyDerivationFunction = ECDiffieHellmanKeyDerivationFunction.Hash;
                ecdh.HashAlgorithm = CngAlgorithm.Sha256;
                var privateKey = ecdh.ExportParameters(true);
                var publicKeyBytes = ecdh.PublicKey.ToByteArray();
                return (privateKey, publicKeyBytes);
            }
        }

        /// <summary>
        /// Recovers the public blob from a full private key, for example one loaded from a
        /// PrivateKey file, and writes it to path.
        /// </summary>
        public static void ExportPublicKey(string path, ECParameters privateKey)
        {
            using (var ecdh = new ECDiffieHellmanCng())
            {
                ecdh.ImportParameters(privateKey);
                var publicKeyBytes = ecdh.PublicKey.ToByteArray();
                File.WriteAllBytes(path, publicKeyBytes);
            }
        }

        /// <summary>
        /// Both sides derive the same key: here from the sender's private key and the receiver's
        /// public key, and in OpenEncryptedPacket from the receiver's private key and the sender's
        /// public key.
        /// </summary>
        public static void SaveEncryptedPacket<T>(string path, T data, ECParameters localPrivateKey, byte[] remotePublicKey, byte[] id = null, bool omitPublicKey = false)
        {
            byte[] encryptedData = null;
            byte[] iv = null;
            byte[] localPublicKey = null;
            using (var ecdh = new ECDiffieHellmanCng())
            {
                ecdh.ImportParameters(localPrivateKey);
                // When omitPublicKey is set, the packet carries no public key, so the reader must
                // already know the sender's key and pass it in.
                localPublicKey = omitPublicKey ? null : ecdh.PublicKey.ToByteArray();
                var key = ecdh.DeriveKeyMaterial(CngKey.Import(remotePublicKey, CngKeyBlobFormat.EccPublicBlob));

                // data is serialized before encryption, so T must be serializable by the default
                // resolver.
                var dataBytes = MessagePackSerializer.Serialize(data);
                Encrypt(key, dataBytes, out encryptedData, out iv);
            }

            var result = MessagePackSerializer.Serialize(new EncryptedDataModel()
            {
                Id = id,
                PublicKey = localPublicKey,
                IV = iv,
                Data = encryptedData
            });
            File.WriteAllBytes(path, result);
        }

        /// <summary>
        /// Reads the whole file and unwraps the EncryptedDataModel before decrypting.
        /// </summary>
        public static T OpenEncryptedPacket<T>(string path, ECParameters localPrivateKey, ref byte[] remotePublicKey)
        {
            var secureData = MessagePackSerializer.Deserialize<EncryptedDataModel>(File.ReadAllBytes(path));
            return OpenEncryptedPacket<T>(secureData, localPrivateKey, ref remotePublicKey);
        }

        public static T OpenEncryptedPacket<T>(EncryptedDataModel secureData, ECParameters localPrivateKey, ref byte[] remotePublicKey)
        {
            // A non-null key from the caller takes precedence over the one stored in the packet. A
            // null one is replaced and handed back through ref, so the caller learns which sender
            // key was used.
            if (remotePublicKey == null) remotePublicKey = secureData.PublicKey;
            var iv = secureData.IV;
            var encryptedData = secureData.Data;
            byte[] decryptedData = null;

            using (var ecdh = new ECDiffieHellmanCng())
            {
                ecdh.ImportParameters(localPrivateKey);
                var key = ecdh.DeriveKeyMaterial(CngKey.Import(remotePublicKey, CngKeyBlobFormat.EccPublicBlob));

                decryptedData = Decrypt(encryptedData, iv, key);
            }

            return MessagePackSerializer.Deserialize<T>(decryptedData);
        }

        public static byte[] GetSHA1(byte[] input)
        {
            using (var provider = new SHA1CryptoServiceProvider())
            {
                // ComputeHash also stores its result in Hash, which is returned: 20 bytes for
                // SHA-1.
                provider.ComputeHash(input);
                return provider.Hash;
            }
        }

        /// <summary>
        /// Signs the SHA-1 hash of data with a newly generated RSA key and hands back only the
        /// public part through key, for use with VerifySignature.
        /// </summary>
        public static byte[] CreateSignature(byte[] data, out RSAParameters key)
        {
            byte[] hash;
            using (var sha1 = new SHA1CryptoServiceProvider())
            {
                hash = sha1.ComputeHash(data);
            }
            using (var rsa = new RSACryptoServiceProvider())
            {
                // Passing false exports only the modulus and exponent, so the private key is
                // discarded along with the provider.
                key = rsa.ExportParameters(false);
                var sig = new RSAPKCS1SignatureFormatter(rsa);
                sig.SetHashAlgorithm("SHA1");
                return sig.CreateSignature(hash);
            }
        }

        /// <summary>
        /// Recomputes the SHA-1 of data and checks the PKCS#1 signature against it using the given
        /// public key.
        /// </summary>
        public static bool VerifySignature(byte[] data, byte[] signature, RSAParameters key)
        {
            byte[] hash;
            using (var sha1 = new SHA1CryptoServiceProvider())
            {
                hash = sha1.ComputeHash(data);
            }

            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(key);

                var def = new RSAPKCS1SignatureDeformatter(rsa);
                def.SetHashAlgorithm("SHA1");

                return def.VerifySignature(hash, signature);
            }
        }

        /// <summary>
        /// A new provider creates a random IV, which the caller must keep with the ciphertext. key
        /// must be a valid AES key length.
        /// </summary>
        public static void Encrypt(byte[] key, byte[] data, out byte[] encryptedData, out byte[] iv)
        {
            using (var aes = new AesCryptoServiceProvider())
            {
                aes.Key = key;
                iv = aes.IV;
                using (var outStream = new MemoryStream())
                {
                    using (var encryptionStream = new CryptoStream(outStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        encryptionStream.Write(data, 0, data.Length);
                        // Closing writes the final padded block into outStream; reading the array
                        // before this would miss that block.
                        encryptionStream.Close();
                        encryptedData = outStream.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Needs the same key and IV that Encrypt used, and relies on the provider's default mode
        /// and padding on both sides.
        /// </summary>
        public static byte[] Decrypt(byte[] data, byte[] iv, byte[] key)
        {
            byte[] decryptedData = null;
            using (Aes aes = new AesCryptoServiceProvider())
            {
                aes.Key = key;
                aes.IV = iv;

                using (var outStream = new MemoryStream())
                {
                    using (var decryptionStream = new CryptoStream(outStream, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        decryptionStream.Write(data, 0, data.Length);

                        // Close processes the last block and removes the padding before the result
                        // is read.
                        decryptionStream.Close();
                        decryptedData = outStream.ToArray();
                    }
                }
            }
            return decryptedData;
        }

        /// <summary>
        /// a weak obfuscation, does not need external dependency, return a byte array
        /// </summary>
        public static byte[] ObfuscateAscii(string text)
        {
            // Each byte is doubled in place, so "A" (65) becomes 130.
            var data = System.Text.Encoding.ASCII.GetBytes(text);
            for (int i = 0; i < data.Length; i++)
            {
                data[i] *= 2;
            }
            return data;
        }

        /// <summary>
        /// a weak deobfuscation, does not need external dependency, takes a byte array
        /// </summary>
        public static string RevertObfuscatedAscii(byte[] data)
        {
            // Halves each byte in place, so the caller's array is changed too: 130 gives back 65.
            for (int i = 0; i < data.Length; i++)
            {
                data[i] /= 2;
            }
            return System.Text.Encoding.ASCII.GetString(data);
        }


        /// <summary>
        /// Reads and hides the standard input (eg. password) from the console screen
        /// </summary>
        /// <returns>the input from the console, or null if the Escape key is hit</returns>
        public static string PasswordReadLine()
        {
            string result = "";
            while (true)
            {
                // Passing true keeps the key from being echoed; only the asterisk is shown.
                var keyInfo = Console.ReadKey(true);
                if (keyInfo.Key != ConsoleKey.Backspace && keyInfo.Key != ConsoleKey.Enter && keyInfo.Key != ConsoleKey.Escape)
                {
                    result += keyInfo.KeyChar;
                    Console.Write("*");
                }
                else
                if (keyInfo.Key == ConsoleKey.Backspace && result.Length > 0)
                {
                    result = result.Substring(0, result.Length - 1);
                    // Backspace, space, backspace erases the last asterisk on screen. A backspace
                    // on empty input matches none of the branches and does nothing.
                    Console.Write("\b \b");
                }
                else
                if (keyInfo.Key == ConsoleKey.Escape)
                {
                    // Escape discards everything typed so far.
                    result = null;
                    break;
                }
                else
                if (keyInfo.Key == ConsoleKey.Enter) break;
                
                
            }
            Console.WriteLine();
            return result;
        }
    }
   
}
