/*
 * Tests BlackBox's key setup and its two ciphers. The key numbers come from generateVars or are
 * handed in, the byte-block encode and decode are reached through EncryptionRoutine, and oldEncode
 * and oldDecode work on whole numbers. The tests also check which inputs each cipher refuses.
 */
using System;
using EncryptionUtils;
using Xunit;

namespace Security.Tests
{
    public class BlackBoxTests
    {
        [Fact]
        public void GenerateVarsMakesAKeyFromTwoPrimes()
        {
            BlackBox bb = new BlackBox();
            bb.generateVars(29, 41, 3);
            // With p = 29, q = 41 and e = 3: n = 29·41 = 1189, b = lcm(28, 40) = 280, and d = 187
            // since 3·187 = 561 = 2·280 + 1.
            Assert.Equal(1189, bb.n);
            Assert.Equal(280, bb.b);
            Assert.Equal(187, bb.d);
            Assert.Equal(1, bb.gcd);

            // A key as large as the data stores need: n above 31,122,359 and below 2^32
            bb.generateVars(65521, 65519, 65537);
            // 65521·65519 = 65520² − 1 = 4,292,870,399, just under 2^32 = 4,294,967,296.
            Assert.Equal(4292870399L, bb.n);
            Assert.Equal(1, bb.gcd);
            Assert.Equal(31122359L, bb.oldDecode(bb.oldEncode(31122359L)));
        }

        [Fact]
        public void AKnownKeyHandedInIsTheOneUsed()
        {
            BlackBox handedIn = new BlackBox(61, 53, 3233, 17, 2753);
            // 61·53 = 3233 and 17·2753 = 46801 = 15·3120 + 1, where 3120 = 60·52, so 65 encodes to
            // 2790 and decodes back to 65.
            Assert.Equal(2790L, handedIn.oldEncode(65));
            Assert.Equal(65L, handedIn.oldDecode(2790));

            BlackBox set = new BlackBox();
            set.setVars(61, 53, 3233, 17, 2753);
            Assert.Equal(2790L, set.oldEncode(65));
            Assert.Equal(65L, set.oldDecode(2790));
        }

        [Fact]
        public void EncodeAndDecodeTakeTwoFourAndEightByteBlocksOnly()
        {
            BlackBox key = new BlackBox();
            key.generateVars(65521, 65519, 65537);
            EncryptionRoutine bb = key;

            byte[][] blocks = { BitConverter.GetBytes((ushort)65535), BitConverter.GetBytes(31122359u), BitConverter.GetBytes(4000000000UL) };
            foreach (byte[] block in blocks)
            {
                byte[] encoded = bb.encode(block);
                // Widen zero-pads the 2- and 4-byte blocks to 8 bytes, so they can be compared
                // with the 8-byte results as the same number.
                Assert.NotEqual(BitConverter.ToUInt64(Widen(block), 0), BitConverter.ToUInt64(encoded, 0));
                Assert.Equal(BitConverter.ToUInt64(Widen(block), 0), BitConverter.ToUInt64(bb.decode(encoded), 0));
            }

            Assert.Null(bb.encode(new byte[3]));
            Assert.Null(bb.decode(new byte[1]));

            // A block not below n cannot come back, so it is refused
            Assert.Throws<ArgumentOutOfRangeException>(() => bb.encode(BitConverter.GetBytes(4292870399UL)));

            // A modulus above 2^32 squares numbers above 2^32 without overflow
            key.generateVars(2147483647, 2147483629, 65537);
            // 5,000,000,000 is above 2^32 and below the new n, so it must survive the round trip
            // unchanged.
            Assert.Equal(5000000000UL, BitConverter.ToUInt64(bb.decode(bb.encode(BitConverter.GetBytes(5000000000UL))), 0));
        }

        [Fact]
        public void OldEncodeAndOldDecodeGiveWholeNumbersBack()
        {
            BlackBox bb = new BlackBox();
            // The default key is used here; stepping by 97 samples values from 0 up to n − 1.
            for (long b = 0; b < bb.n; b += 97)
            {
                Assert.Equal(b, bb.oldDecode(bb.oldEncode(b)));
            }
            Assert.Throws<ArgumentOutOfRangeException>(() => bb.oldEncode(bb.n));
        }

        private static byte[] Widen(byte[] block)
        {
            byte[] wide = new byte[8];
            Array.Copy(block, wide, block.Length);
            return wide;
        }
    }
}
