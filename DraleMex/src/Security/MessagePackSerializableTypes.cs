/*
 * Provides MessagePack formatters for ECCurve, ECPoint and HashAlgorithmName. Each formatter
 * writes its fields as a flat run of values with no header or count, and its Deserialize reads
 * them back in the same order, advancing offset by each readSize. ECCurveFormatter hands the
 * generator point to the ECPoint formatter it gets from the resolver. On reading, a named curve is
 * rebuilt from its OID alone, while an unnamed curve is rebuilt from its stored parameters.
 */
using MessagePack;
using MessagePack.Formatters;
using System.Linq;
using System.Security.Cryptography;

namespace DraleMex.Security
{
    public sealed class ECCurveFormatter : IMessagePackFormatter<ECCurve>
    {
        public int Serialize(ref byte[] bytes, int offset, ECCurve value, IFormatterResolver formatterResolver)
        {
            int initialOffset = offset;

            // Every field is written even when the curve does not use it, so the positions stay
            // the same for every curve type.
            offset += MessagePackBinary.WriteBytes(ref bytes, offset, value.A);
            offset += MessagePackBinary.WriteBytes(ref bytes, offset, value.B);
            offset += MessagePackBinary.WriteBytes(ref bytes, offset, value.Cofactor);
            // The enum is written as its integer value and cast back on reading.
            offset += MessagePackBinary.WriteInt32(ref bytes, offset, (int)value.CurveType);

            var pointFormatter = formatterResolver.GetFormatterWithVerify<ECPoint>();
            offset += pointFormatter.Serialize(ref bytes, offset, value.G, formatterResolver);

            // A nil string stands for a curve with no hash; on reading it turns back into a null
            // HashAlgorithmName.
            offset += MessagePackBinary.WriteString(ref bytes, offset, value.Hash is HashAlgorithmName ? value.Hash.Value.Name : null);
            offset += MessagePackBinary.WriteBytes(ref bytes, offset, value.Order);
            offset += MessagePackBinary.WriteBytes(ref bytes, offset, value.Polynomial);
            offset += MessagePackBinary.WriteBytes(ref bytes, offset, value.Prime);
            offset += MessagePackBinary.WriteBytes(ref bytes, offset, value.Seed);

            // Both OID slots are always written, as nil when the curve is not named, so the reader
            // finds the same number of values either way.
            if (value.IsNamed)
            {
                offset += MessagePackBinary.WriteString(ref bytes, offset, value.Oid.FriendlyName);
                offset += MessagePackBinary.WriteString(ref bytes, offset, value.Oid.Value);
            }
            else
            {
                offset += MessagePackBinary.WriteString(ref bytes, offset, null);
                offset += MessagePackBinary.WriteString(ref bytes, offset, null);
            }

            return offset - initialOffset;
        }

        public ECCurve Deserialize(byte[] bytes, int offset, IFormatterResolver formatterResolver, out int readSize)
        {
            int initialOffset = offset;

            var a = MessagePackBinary.ReadBytes(bytes, offset, out readSize);
            offset += readSize;
            var b = MessagePackBinary.ReadBytes(bytes, offset, out readSize);
            offset += readSize;
            var cofactor = MessagePackBinary.ReadBytes(bytes, offset, out readSize);
            offset += readSize;
            var curveType = (ECCurve.ECCurveType)MessagePackBinary.ReadInt32(bytes, offset, out readSize);
            offset += readSize;

            var pointFormatter = formatterResolver.GetFormatterWithVerify<ECPoint>();
            var g = pointFormatter.Deserialize(bytes, offset, formatterResolver, out readSize);
            offset += readSize;

            var hashName = MessagePackBinary.ReadString(bytes, offset, out readSize);
            offset += readSize;
            HashAlgorithmName? hash = hashName is string ? new HashAlgorithmName(hashName) : default(HashAlgorithmName?);

            var order = MessagePackBinary.ReadBytes(bytes, offset, out readSize);
            offset += readSize;
            var polynomial = MessagePackBinary.ReadBytes(bytes, offset, out readSize);
            offset += readSize;
            var prime = MessagePackBinary.ReadBytes(bytes, offset, out readSize);
            offset += readSize;
            var seed = MessagePackBinary.ReadBytes(bytes, offset, out readSize);
            offset += readSize;

            var oidFriendlyName = MessagePackBinary.ReadString(bytes, offset, out readSize);
            offset += readSize;
            var oidValue = MessagePackBinary.ReadString(bytes, offset, out readSize);
            offset += readSize;
            ECCurve curve;
            // The friendly name takes precedence over the OID value. Either one discards the
            // explicit parameters read above, which still had to be read to move offset forward.
            if (oidFriendlyName != null)
            {
                curve = ECCurve.CreateFromFriendlyName(oidFriendlyName);
            }
            else
            if (oidValue != null)
            {
                curve = ECCurve.CreateFromValue(oidValue);
            }
            else
            {
                // Only a curve with neither OID string keeps the explicit parameters.
                curve = new ECCurve() { A = a, B = b, Cofactor = cofactor, CurveType = curveType, G = g, Hash = hash, Order = order, Polynomial = polynomial, Prime = prime, Seed = seed };
            }

            // Each read overwrote readSize, so it is set to the total here to tell the caller how
            // many bytes the whole curve took.
            readSize = offset - initialOffset;
            return curve;
        }


    }

    public class ECPointFormatter : IMessagePackFormatter<ECPoint>
    {
        public int Serialize(ref byte[] bytes, int offset, ECPoint value, IFormatterResolver formatterResolver)
        {
            int initialOffset = offset;

            // X is written first, then Y, each as a byte array.
            offset += MessagePackBinary.WriteBytes(ref bytes, offset, value.X);
            offset += MessagePackBinary.WriteBytes(ref bytes, offset, value.Y);

            return offset - initialOffset;
        }

        public ECPoint Deserialize(byte[] bytes, int offset, IFormatterResolver formatterResolver, out int readSize)
        {
            int initialOffset = offset;

            var x = MessagePackBinary.ReadBytes(bytes, offset, out readSize);
            offset += readSize;
            var y = MessagePackBinary.ReadBytes(bytes, offset, out readSize);
            offset += readSize;

            readSize = offset - initialOffset;
            return new ECPoint { X = x, Y = y };
        }


    }

    public sealed class HashAlgorithmNameFormatter : IMessagePackFormatter<HashAlgorithmName>
    {
        public int Serialize(ref byte[] bytes, int offset, HashAlgorithmName value, IFormatterResolver formatterResolver)
        {
            // Only the algorithm name is written, and Deserialize builds a HashAlgorithmName from
            // that name alone.
            return MessagePackBinary.WriteString(ref bytes, offset, value.Name);
        }

        public HashAlgorithmName Deserialize(byte[] bytes, int offset, IFormatterResolver formatterResolver, out int readSize)
        {
            return new HashAlgorithmName(MessagePackBinary.ReadString(bytes, offset, out readSize));
        }


    }

}
