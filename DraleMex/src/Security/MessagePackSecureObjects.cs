/*
 * Defines envelopes for encrypted and signed payloads, laid out by integer MessagePack keys.
 * EncryptedDataModel carries the sender's public key and the AES IV beside the ciphertext, so the
 * receiver can derive the key and decrypt. Its Id field sits outside the encryption.
 */
using MessagePack;

namespace DraleMex.Security
{
    [MessagePackObject]
    public class EncryptedDataModel
    {
        [Key(0)]
        public byte[] Id { get; set; }
        [Key(1)]
        public byte[] PublicKey { get; set; }
        [Key(2)]
        public byte[] IV { get; set; }
        [Key(3)]
        public byte[] Data { get; set; }
    }
    [MessagePackObject]
    public class SignedDataModel
    {
        [Key(0)]
        public byte[] Id { get; set; }
        [Key(1)]
        public byte[] PublicKey { get; set; }
        [Key(2)]
        public byte[] Data { get; set; }
        [Key(3)]
        public byte[] DataSignature { get; set; }
    }

}
