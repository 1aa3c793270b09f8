/*
 * Hashes Value again on every read of FingerPrint, and nothing is cached between reads; a null
 * Value is hashed like an empty one. The getter pads the UTF-8 bytes to whole 64-byte blocks. Over
 * 64 rounds it mixes each block into four 32-bit state words, which start from
 * MD5InitializerConstant. It then writes the final words out as hex.
 */
using System;
using System.Text;

namespace MD5
{
    /// <summary>
    /// Computes the MD5 digest of Value, taken as UTF-8 bytes; FingerPrint gives it as 32
    /// upper-case hex digits.
    /// </summary>
    public class MD5
    {
        /// <summary>
        /// Four rotate amounts for each group of 16 rounds; round 17 reads entry 17 / 16 * 4 + 17 %
        /// 4 = 5, which is 9.
        /// </summary>
        static readonly int[] shifts = { 7, 12, 17, 22, 5, 9, 14, 20, 4, 11, 16, 23, 6, 10, 15, 21 };

        public string Value { get; set; } = "";

        public string FingerPrint
        {
            get
            {
                byte[] input = Encoding.UTF8.GetBytes(Value ?? "");
                // The message is padded with 0x80, zeros and its length in bits to whole 64-byte blocks.
                int length = ((input.Length + 8) / 64 + 1) * 64;
                // The 8 reserves room for the length: 55 input bytes give ((55 + 8) / 64 + 1) * 64
                // = 64, but 56 give 128, since 56 bytes plus 0x80 plus 8 length bytes exceed one
                // block.
                byte[] message = new byte[length];
                Array.Copy(input, message, input.Length);
                message[input.Length] = 0x80;
                // The bit count fills the last 8 bytes low byte first; empty input still makes one
                // block of 0x80, zeros and a zero length.
                ulong bits = (ulong)input.Length * 8;
                for (int i = 0; i < 8; i++)
                {
                    message[length - 8 + i] = (byte)(bits >> (8 * i));
                }

                uint[] state = { (uint)MD5InitializerConstant.A, (uint)MD5InitializerConstant.B, (uint)MD5InitializerConstant.C, (uint)MD5InitializerConstant.D };
                uint[] words = new uint[16];
                for (int offset = 0; offset < length; offset += 64)
                {
                    for (int i = 0; i < 16; i++)
                    {
                        words[i] = (uint)(message[offset + i * 4] | message[offset + i * 4 + 1] << 8 | message[offset + i * 4 + 2] << 16 | message[offset + i * 4 + 3] << 24);
                    }
                    uint a = state[0], b = state[1], c = state[2], d = state[3];
                    for (int i = 0; i < 64; i++)
                    {
                        uint f;
                        int g;
                        // g picks the message word; round 17, in the second group, reads word (5 *
                        // 17 + 1) % 16 = 6.
                        if (i < 16) { f = (b & c) | (~b & d); g = i; }
                        else if (i < 32) { f = (d & b) | (~d & c); g = (5 * i + 1) % 16; }
                        else if (i < 48) { f = b ^ c ^ d; g = (3 * i + 5) % 16; }
                        else { f = c ^ (b | ~d); g = (7 * i) % 16; }
                        // The round constant floor(|sin(i + 1)| * 2^32) is computed again on every
                        // round of every block.
                        uint k = (uint)(long)Math.Floor(Math.Abs(Math.Sin(i + 1)) * 4294967296.0);
                        f = f + a + k + words[g];
                        int s = shifts[i / 16 * 4 + i % 4];
                        // a, c and d only shift places while b takes the rotated sum; uint
                        // additions wrap modulo 2^32, which the digest needs.
                        a = d;
                        d = c;
                        c = b;
                        b = b + (f << s | f >> (32 - s));
                    }
                    state[0] += a;
                    state[1] += b;
                    state[2] += c;
                    state[3] += d;
                }

                var hex = new StringBuilder();
                foreach (uint word in state)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        hex.Append(((byte)(word >> (8 * i))).ToString("X2"));
                    }
                }
                return hex.ToString();
            }
        }
    }
}
