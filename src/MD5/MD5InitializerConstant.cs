/*
 * Names four unsigned 32-bit starting words under the letters A to D.
 */
namespace MD5
{
    public enum MD5InitializerConstant : uint
    {
        A = 0x67452301,
        B = 0xefcdab89,
        C = 0x98badcfe,
        D = 0x10325476
    }
}
