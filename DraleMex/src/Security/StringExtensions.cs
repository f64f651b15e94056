/*
 * Implements an RC4-style stream cipher over strings with a Base64 wrapper, plus Base64 helpers
 * that go through UTF-8. The constructor runs the key schedule once, and every call to RC4 starts
 * from a clone of that box. So Encrypt and Decrypt begin from the same state, and the same input
 * always gives the same output.
 */
using System;
using System.Text;

namespace DraleMex.Security
{
    public class Base64RC4
    {
        public string Key { get; private set; }
        /// <summary>
        /// Holds the permutation of 0 to 255 built by the key schedule; it stays unchanged after
        /// construction.
        /// </summary>
        readonly int[] _box = new int[256];

        public Base64RC4(string key)
        {
            int i;
            int j = 0;
            for (i = 0; i < 256; i++)
            {
                _box[i] = i;
            }
            for (i = 0; i < 256; i++)
            {
                // The key characters repeat in turn, so a 5-character key uses key[0] to key[4]
                // and starts over. The key must not be empty, because its length is the divisor.
                j = (key[i % key.Length] + _box[i] + j) % 256;
                int tmp = _box[i];
                _box[i] = _box[j];
                _box[j] = tmp;
            }
        }

        public string Encrypt(string input)
        {
            // The scrambled characters pass through UTF-8 before Base64, and Decrypt undoes these
            // steps in reverse order.
            return RC4(input, Key).Base64Encode();
        }

        public string Decrypt(string input)
        {
            return RC4(input.Base64Decode(), Key);
        }

        private string RC4(string input, string key)
        {
            var output = new StringBuilder();
            int i, j = 0;
            int k, l;
            int x = 0;
            // Cloning leaves _box untouched, so no state carries over from one call to the next.
            var box = _box.Clone() as int[];
            for (i = 0; i < input.Length; i++)
            {
                // x cycles through 0 to 255 as the input position advances.
                x = i % 256;
                j = (box[x] + j) % 256;
                k = box[x];
                box[x] = box[j];
                box[j] = k;
                // Keystream values are 0 to 255, so only the low eight bits of each char change,
                // and applying the same keystream again restores the text.
                l = input[i] ^ box[(box[x] + box[j]) % 256];
                output.Append((char)l);
            }
            return output.ToString();
        }
    }

    public static class StringExtensions
    {
        /// <summary>
        /// The text is UTF-8 encoded first, so "é" becomes two bytes before Base64 encoding.
        /// </summary>
        public static string Base64Encode(this string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        public static string Base64Encode(this byte[] data)
        {
            return Convert.ToBase64String(data);
        }
        
        public static string Base64Decode(this string base64EncodedData)
        {
            // Throws a FormatException for input that is not valid Base64.
            var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
        }
    }
}
