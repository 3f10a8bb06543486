/*
 * Implements textbook RSA over 64-bit integers, so each block's value must be below the modulus n.
 * Key material sits in public fields, either set directly by setVars or the five-argument
 * constructor, or derived by generateVars. Derivation uses an extended Euclidean routine that
 * leaves its Bézout coefficients in shared fields, and generateVars reads them afterwards. encode
 * and decode turn a 2-, 4- or 8-byte block into an integer, raise it to e or d modulo n with
 * modpow, and return the 8 bytes of the result.
 */
using System;
using System.Numerics;
using System.Text;

namespace EncryptionUtils
{
    public abstract class EncryptionRoutine
    {
        public abstract byte[] encode(byte[] src);
        public abstract byte[] decode(byte[] src);
    }
    public class BlackBox : EncryptionRoutine
    {
        /// <summary>
        /// Square-and-multiply: each set bit of the exponent multiplies the current power into
        /// result. Products go through BigInteger so that squaring a value near 2^64 cannot wrap
        /// before the modulo. Example: base 2, exponent 3 (binary 11), modulus 1189 gives result 2
        /// and then 2·4 = 8.
        /// </summary>
        private UInt64 modpow(ulong b, Int64 e, Int64 m)
        {
            ulong power = b;
            ulong exponent = (ulong)e;
            ulong modulus = (ulong)m;
            ulong result = 1;
            while (exponent > 0)
            {
                if ((exponent & 1) > 0)
                {
                    result = (ulong)((BigInteger)result * power % modulus);
                }
                exponent >>= 1;
                power = (ulong)((BigInteger)power * power % modulus);
            }
            return result;
        }
        /// <summary>
        /// The defaults are a consistent key: 29·41 = 1189, lcm(28, 40) = 280, and 3·187 = 561 =
        /// 2·280 + 1.
        /// </summary>
        public Int64 p1 = 29, p2 = 41, n = 1189, e = 3, b = 280, d = 187, gcd = 0, lcm = 0;
        public string debug = "";
        public void setVars(Int64 P1, Int64 P2, Int64 N, Int64 E, Int64 D)
        {
            p1 = P1;
            p2 = P2;
            n = N;
            e = E;
            d = D;
        }
        public void generateVars(Int64 P1, Int64 P2, Int64 E)
        {
            p1 = P1;
            p2 = P2;
            n = p1 * p2;
            e = E;
            // findLcm also calls findGcd and overwrites lastX, so this gcd call must come after it
            // for lastX to hold the coefficient of e.
            b = findLcm(p1 - 1, p2 - 1);
            gcd = findGcd(e, b);
            d = lastX;
            Int64 attempts = 0;
            // lastX satisfies e·lastX ≡ gcd (mod b), so adding multiples of b keeps that property
            // while making d non-negative. The first pass uses attempts = 0 and leaves d
            // unchanged.
            while (d < 0)
            {
                d = lastX + b * attempts++;
            }
        }
        public Int64 lastX = 1, lastY = 0, X = 0, Y = 1, quotient = 0;
        public Int64 lres = 0;
        private Int64 findLcm(long a, long b)
        {
            return (a * b) / findGcd(a, b);
        }
        private Int64 findGcd2(Int64 a, Int64 b)
        {
            Int64 x = 1, y = 0, lastx = 0, lasty = 1;
            while (b != 0)
            {
                Int64 q = a / b;
                Int64 newB = a % b;
                a = b;
                b = newB;
                Int64 tmpx = lastx;
                lastx = x - q * lastx;
                x = tmpx;
                Int64 tmpy = lasty;
                lasty = y - q * lasty;
                y = tmpy;
            }
            lastX = x;
            lastY = y;
            return a;
        }
        /// <summary>
        /// Extended Euclid: lastX and lastY end as the coefficients with a·lastX + b·lastY = gcd.
        /// temp holds the last nonzero divisor, so the method returns 0 when b is 0 on entry.
        /// </summary>
        private Int64 findGcd(Int64 a, Int64 b)
        {
            Int64 temp = 0;
            Int64 swap = 0;
            quotient = 0;
            X = 0;
            lastX = 1;
            Y = 1;
            lastY = 0;
            while (b != 0)
            {
                temp = b;
                quotient = a / b;
                b = a % b;
                a = temp;
                swap = X;
                X = lastX - quotient * X;
                lastX = swap;
                swap = Y;
                Y = lastY - quotient * Y;
                lastY = swap;
            }
            return temp;
        }
        public BlackBox()
        {

        }
        public BlackBox(Int64 P1, Int64 P2, Int64 N, Int64 E, Int64 D)
        {
            p1 = P1;
            p2 = P2;
            n = N;
            e = E;
            d = D;
        }
        public Int64 oldEncode(Int64 b)
        {
            // The unsigned cast makes a negative value look huge, so it is rejected together with
            // values ≥ n.
            if ((ulong)b >= (ulong)n)
            {
                throw new ArgumentOutOfRangeException("b", "Only values from 0 to n - 1 can be decoded again");
            }
            return (Int64)modpow((ulong)b, e, n);
        }
        public Int64 oldDecode(Int64 b)
        {
            return (Int64)modpow((ulong)b, d, n);
        }
        public override byte[] encode(byte[] b)
        {
            ulong input;
            // BitConverter reads the bytes in the machine's byte order. Any length other than 2, 4
            // or 8 yields null rather than an exception.
            if (b.Length == 8)
            {
                input = BitConverter.ToUInt64(b, 0);
            }
            else if (b.Length == 4)
            {
                input = BitConverter.ToUInt32(b, 0);
            }
            else if (b.Length == 2)
            {
                input = BitConverter.ToUInt16(b, 0);
            }
            else
            {
                return null;
            }
            if (input >= (ulong)n)
            {
                throw new ArgumentOutOfRangeException("b", "Only blocks whose value is below n can be decoded again");
            }
            // GetBytes on a ulong always returns 8 bytes, so decode receives an 8-byte block
            // whatever the input size was.
            return BitConverter.GetBytes(modpow(input, e, n));
        }
        public override byte[] decode(byte[] b)
        {
            ulong input;
            if (b.Length == 8)
            {
                input = BitConverter.ToUInt64(b, 0);
            }
            else if (b.Length == 4)
            {
                input = BitConverter.ToUInt32(b, 0);
            }
            else if (b.Length == 2)
            {
                input = BitConverter.ToUInt16(b, 0);
            }
            else
            {
                return null;
            }
            // Unlike encode, this path does not check input against n.
            return BitConverter.GetBytes(modpow(input, d, n));
        }
    }
}
