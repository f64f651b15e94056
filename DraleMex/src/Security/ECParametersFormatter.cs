/*
 * Writes and reads an ECParameters key as three MessagePack values in a row: the curve, the
 * private scalar D and the public point Q. The curve and the point go through the resolver's
 * ECCurve and ECPoint formatters, which Security.Init registers, so those must be registered
 * before any key is serialized. Deserialize has to read the values in the exact order Serialize
 * writes them.
 */
using MessagePack;
using MessagePack.Formatters;
using System.Security.Cryptography;

namespace DraleMex.Security
{
    public sealed class ECParametersFormatter : IMessagePackFormatter<ECParameters>
    {
        public int Serialize(ref byte[] bytes, int offset, ECParameters value, IFormatterResolver formatterResolver)
        {
            int initialOffset = offset;

            var curveFormatter = formatterResolver.GetFormatterWithVerify<ECCurve>();
            // Each write returns the number of bytes it used, and adding that to offset places the
            // next value right after it.
            offset += curveFormatter.Serialize(ref bytes, offset, value.Curve, formatterResolver);

            offset += MessagePackBinary.WriteBytes(ref bytes, offset, value.D);

            var pointFormatter = formatterResolver.GetFormatterWithVerify<ECPoint>();
            offset += pointFormatter.Serialize(ref bytes, offset, value.Q, formatterResolver);

            return offset - initialOffset;
        }

        public ECParameters Deserialize(byte[] bytes, int offset, IFormatterResolver formatterResolver, out int readSize)
        {
            int initialOffset = offset;

            var curveFormatter = formatterResolver.GetFormatterWithVerify<ECCurve>();
            var curve = curveFormatter.Deserialize(bytes, offset, formatterResolver, out readSize);
            offset += readSize;

            // readSize is reused at every step and reset to the total before returning, so the
            // caller sees the full span that was consumed.
            var d = MessagePackBinary.ReadBytes(bytes, offset, out readSize);
            offset += readSize;

            var pointFormatter = formatterResolver.GetFormatterWithVerify<ECPoint>();
            var point = pointFormatter.Deserialize(bytes, offset, formatterResolver, out readSize);
            offset += readSize;

            readSize = offset - initialOffset;
            return new ECParameters { Curve = curve, D = d, Q = point };
        }


    }
}
