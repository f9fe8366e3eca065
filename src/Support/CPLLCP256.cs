using System;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Minimal P-256 (secp256r1) ECDSA with SHA-256: key generation, signing
    /// and verification in managed code.
    /// </summary>
    public class CPLLCP256
    {
        /// <summary>Secp256r1 prime.</summary>
        private static readonly BigInteger Prime = FromHex("ffffffff00000001000000000000000000000000ffffffffffffffffffffffffL");
        /// <summary>Curve coefficient a (= p - 3 for secp256r1).</summary>
        private static readonly BigInteger CurveA = Prime - 3;

        /// <summary>Group order n.</summary>
        private static readonly BigInteger Order = FromHex("ffffffff00000000ffffffffffffffffbce6faada7179e84f3b9cac2fc632551L");
        /// <summary>Generator x coordinate.</summary>
        private static readonly BigInteger Gx = FromHex("6b17d1f2e12c4247f8bce6e563a440f277037d812deb33a0f4a13945d898c296L");
        /// <summary>Generator y coordinate.</summary>
        private static readonly BigInteger Gy = FromHex("4fe342e2fe1a7f9b8ee7eb4a7c0f9e162bce33576b315ececbb6406837bf51f5L");
        /// <summary>
        /// The private scalar is in [1, n-1]: create draws it there, and fromPrivate rejects zero
        /// and values of n or above.
        /// </summary>
        private BigInteger _d;
        private byte[] _x;

        /// <summary>
        /// Public point X coordinate (32 bytes, big-endian).
        /// </summary>
        public byte[] x
        {
            get { return _x; }
        }

        private void SetX(byte[] b) { _x = b; }
        private byte[] _y;

        /// <summary>
        /// Public point Y coordinate (32 bytes, big-endian).
        /// </summary>
        public byte[] y
        {
            get { return _y; }
        }

        private void SetY(byte[] b) { _y = b; }

        /// <summary>
        /// Base64url-without-padding private scalar - persist this to restore the keypair with fromPrivate.
        /// </summary>
        public string privateKey
        {
            // 32 bytes give 44 base64 characters with one '='. Trimmed, that is 43 characters.
            get { return base64Url(ToBytes32(_d)); }
        }

        /// <summary>
        /// Fresh random keypair.
        /// </summary>
        public static CPLLCP256 create()
        {
            return new CPLLCP256(RandomScalar());
        }

        /// <summary>
        /// Restore a persisted keypair; null when d is not a valid scalar.
        /// </summary>
        public static CPLLCP256 fromPrivate(string d)
        {
            try
            {
                byte[] bytes = fromBase64Url(d);
                // Exactly 32 decoded bytes are required. A shorter big-endian value is not
                // accepted, even if it would be valid once padded.
                if (bytes == null || bytes.Length != 32) return null;
                BigInteger k = FromBigEndian(bytes);
                if (k.IsZero || k >= Order) return null;
                return new CPLLCP256(k);
            }
            catch
            {
                // Any decode failure yields null rather than an exception.
                return null;
            }
        }

        /// <summary>
        /// ECDSA P-256/SHA-256 signature as r||s (64 bytes, fixed-width big-endian).
        /// </summary>
        public byte[] sign(byte[] data)
        {
            for (;;) // re-roll the (astronomically rare) r==0 / s==0 cases
            {
                BigInteger k = RandomScalar();
                // k is in [1, n-1], so kG is never the point at infinity and ToAffine gets a
                // nonzero z.
                BigInteger r = Mod(ToAffine(Multiply(k, new[] { Gx, Gy, BigInteger.One }))[0], Order);
                if (r.IsZero) continue; // negligible odds; second roll
                // SHA-256 has the same 256-bit length as n, so the whole hash is used without
                // truncation. e may exceed n; the Mod below reduces it.
                BigInteger e = HashToInt(data);
                BigInteger s = Mod(Inverse(k, Order) * (e + r * _d), Order);
                if (s.IsZero) continue; // signature must be verifiable
                // Each half is padded to 32 bytes, so a small r or s still fills its whole slot.
                byte[] sig = new byte[64];
                Buffer.BlockCopy(ToBytes32(r), 0, sig, 0, 32);
                Buffer.BlockCopy(ToBytes32(s), 0, sig, 32, 32);
                return sig;
            }
        }

        /// <summary>
        /// Verify an r||s signature over data against a public point (x, y).
        /// </summary>
        public static bool verify(byte[] x, byte[] y, byte[] data, byte[] signature)
        {
            try
            {
                if (x == null || y == null || signature == null || signature.Length != 64) return false;
                BigInteger r = FromBigEndian(Slice32(signature, 0));
                BigInteger s = FromBigEndian(Slice32(signature, 32));
                // Values outside [1, n-1] are never valid signatures. Rejecting them early also
                // keeps Inverse away from zero.
                if (r.IsZero || s.IsZero || r >= Order || s >= Order) return false;
                BigInteger w = Inverse(s, Order);
                BigInteger e = HashToInt(data);
                // Compute u1·G + u2·Q with u1 = e·w and u2 = r·w. The signature holds when the x
                // of the sum, mod n, equals r.
                BigInteger[] P = Add(
                    Multiply(Mod(e * w, Order), new[] { Gx, Gy, BigInteger.One }),
                    Multiply(Mod(r * w, Order), new[] { FromBigEndian(x), FromBigEndian(y), BigInteger.One }));
                // The point at infinity has no affine form. Inverse(0) yields 0, which would give
                // an x of 0.
                if (P[2].IsZero) return false;
                return Mod(ToAffine(P)[0], Order) == r;
            }
            catch
            {
                return false;
            }
        }

        private CPLLCP256(BigInteger k)
        {
            _d = k;
            // Q = d·G. Its coordinates are stored padded to 32 bytes each.
            BigInteger[] q = ToAffine(Multiply(
                k, new[] { Gx, Gy, BigInteger.One }));
            this.SetX(ToBytes32(q[0]));
            this.SetY(ToBytes32(q[1]));
        }

        /// <summary>
        /// Jacobian point doubling.
        /// </summary>
        private static BigInteger[] Double(BigInteger[] p)
        {
            // z = 0 encodes the point at infinity, here (1, 1, 0). A point with y = 0 doubles to
            // infinity as well.
            if (p[2].IsZero || p[1].IsZero)
                return new[] { BigInteger.One, BigInteger.One, BigInteger.Zero };
            BigInteger ysq = Mod(p[1] * p[1], Prime);
            BigInteger s = Mod(4 * p[0] * ysq, Prime);
            BigInteger z = Mod(p[2] * p[2], Prime);
            // This is m = 3x² + a·z⁴, with a = p - 3.
            BigInteger m = Mod(3 * p[0] * p[0] + CurveA * z * z, Prime);
            BigInteger x = Mod(m * m - 2 * s, Prime);
            BigInteger y = Mod(m * (s - x) - 8 * ysq * ysq, Prime);
            BigInteger zz = Mod(2 * p[1] * p[2], Prime);
            return new[] { x, y, zz };
        }

        /// <summary>
        /// Jacobian point addition.
        /// </summary>
        private static BigInteger[] Add(BigInteger[] p, BigInteger[] q)
        {
            if (p[2].IsZero) return q;
            if (q[2].IsZero) return p;
            BigInteger z1z1 = Mod(p[2] * p[2], Prime);
            BigInteger z2z2 = Mod(q[2] * q[2], Prime);
            BigInteger u1 = Mod(p[0] * z2z2, Prime);
            BigInteger u2 = Mod(q[0] * z1z1, Prime);
            BigInteger s1 = Mod(p[1] * z2z2 * q[2], Prime);
            BigInteger s2 = Mod(q[1] * z1z1 * p[2], Prime);
            // When the x values match, either P = -Q, whose sum is infinity, or P = Q. In the P =
            // Q case h would be 0 and the addition formula fails, so doubling is used.
            if (u1 == u2)
            {
                if (s1 != s2) return new[] { BigInteger.One, BigInteger.One, BigInteger.Zero };
                return Double(p); // same point: doubling
            }
            BigInteger h = Mod(u2 - u1, Prime);
            BigInteger R = Mod(s2 - s1, Prime);
            BigInteger h2 = Mod(h * h, Prime);
            BigInteger h3 = Mod(h2 * h, Prime);
            BigInteger x = Mod(R * R - h3 - 2 * u1 * h2, Prime);
            BigInteger y = Mod(R * (u1 * h2 - x) - s1 * h3, Prime);
            BigInteger z = Mod(h * p[2] * q[2], Prime);
            return new[] { x, y, z };
        }

        /// <summary>
        /// Double-and-add scalar multiplication over the 256 scalar bits.
        /// </summary>
        private static BigInteger[] Multiply(BigInteger k, BigInteger[] p)
        {
            BigInteger[] r = { BigInteger.One, BigInteger.One, BigInteger.Zero };
            byte[] bytes = ToBytes32(k);
            // There are always 256 steps, from the top bit of byte 0 down. k must be below 2^256,
            // since ToBytes32 keeps only 32 bytes. Leading zero bits only double infinity.
            for (int n = 0; n < 256; n++)
            {
                r = Double(r);
                if ((bytes[n / 8] & (0x80 >> (n % 8))) != 0) r = Add(r, p);
            }
            return r;
        }

        /// <summary>
        /// Jacobian -> affine (x, y).
        /// </summary>
        private static BigInteger[] ToAffine(BigInteger[] p)
        {
            // p must not be infinity, because z = 0 has no inverse.
            BigInteger zInv = Inverse(p[2], Prime);
            BigInteger zInv2 = Mod(zInv * zInv, Prime);
            return new[] { Mod(p[0] * zInv2, Prime), Mod(p[1] * zInv2 * zInv, Prime) };
        }

        private static BigInteger Mod(BigInteger v, BigInteger m)
        {
            // C# % takes the sign of the dividend: -5 % 7 is -5, which is lifted here to 2.
            BigInteger r = v % m;
            return r.Sign >= 0 ? r : r + m;
        }

        // Fermat inverse: a^(m-2) mod m for a prime modulus.
        private static BigInteger Inverse(BigInteger a, BigInteger m)
        {
            // This needs a prime m, which both p and n are. An a of 0 mod m gives 0 rather than an
            // error.
            return BigInteger.ModPow(Mod(a, m), m - 2, m);
        }

        private static BigInteger HashToInt(byte[] b)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // A null input is hashed as empty input.
                return FromBigEndian(sha.ComputeHash(b ?? new byte[0]));
            }
        }

        /// <summary>
        /// Random scalar in [1, n-1]: 320 random bits reduced mod n-1.
        /// </summary>
        private static BigInteger RandomScalar()
        {
            // Reducing a 320-bit value mod n-1, which is about 2^256, leaves a bias near 2^-64.
            // Adding 1 puts the result in [1, n-1].
            byte[] bytes = new byte[40]; // 320 bits keep the reduction bias negligible
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }
            return Mod(FromBigEndian(bytes), Order - 1) + 1;
        }

        private static BigInteger FromHex(string hex)
        {
            // The constants end in 'L': 65 characters halve to 32 bytes, so the last character is
            // never read.
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return FromBigEndian(bytes);
        }

        /// <summary>
        /// Big-endian bytes -> little-endian BigInteger magnitude.
        /// </summary>
        private static BigInteger FromBigEndian(byte[] b)
        {
            // The extra top zero byte keeps the sign bit clear, so the value is never negative.
            byte[] le = new byte[b.Length + 1];
            for (int i = 0; i < b.Length; i++) le[i] = b[b.Length - 1 - i];
            return new BigInteger(le);
        }

        /// <summary>
        /// BigInteger -> 32-byte big-endian, zero-padded.
        /// </summary>
        private static byte[] ToBytes32(BigInteger v)
        {
            // ToByteArray is little-endian and may add a zero sign byte. The loop reverses the
            // order and keeps only the low 32 bytes.
            byte[] le = v.ToByteArray();
            byte[] be = new byte[32];
            for (int i = 0; i < 32 && i < le.Length; i++) be[31 - i] = le[i];
            return be;
        }

        private static byte[] Slice32(byte[] source, int offset)
        {
            byte[] slice = new byte[32];
            Buffer.BlockCopy(source, offset, slice, 0, 32);
            return slice;
        }

        /// <summary>
        /// JWT segment encoding (unpadded, url-safe).
        /// </summary>
        public static string base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Standard base64 with url-safe alphabet, padding optional.
        /// </summary>
        public static byte[] fromBase64Url(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            string b64 = s.Replace('-', '+').Replace('_', '/');
            // A length of 2 or 3 mod 4 gets '==' or '=' back, and 0 needs none. A length of 1 mod
            // 4 is never valid, and FromBase64String throws.
            switch (b64.Length % 4)
            {
                case 2:
                    b64 += "==";
                    break;

                case 3:
                    b64 += "=";
                    break;
            }
            return System.Convert.FromBase64String(b64);
        }
    }
}
