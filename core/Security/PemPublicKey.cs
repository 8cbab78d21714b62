using System;
using System.Security.Cryptography;
using System.Text;

namespace Lotr.Updater.Core.Security
{
    /// <summary>
    /// Reads an RSA public key from PEM ("PUBLIC KEY", X.509 SubjectPublicKeyInfo, or "RSA PUBLIC
    /// KEY", PKCS#1). netstandard2.0 has no PEM import, so the little DER this needs is read here.
    /// </summary>
    public static class PemPublicKey
    {
        /// <summary>The DER bytes inside the first PEM block.</summary>
        public static byte[] Der(string pem)
        {
            var sb = new StringBuilder();
            bool inside = false;
            foreach (var raw in (pem ?? "").Split('\n'))
            {
                var line = raw.Trim();
                if (line.StartsWith("-----BEGIN", StringComparison.Ordinal)) { inside = true; continue; }
                if (line.StartsWith("-----END", StringComparison.Ordinal)) break;
                if (inside) sb.Append(line);
            }
            if (sb.Length == 0) throw new CryptographicException("Not a PEM public key.");
            return Convert.FromBase64String(sb.ToString());
        }

        /// <summary>The modulus and exponent of a SubjectPublicKeyInfo or PKCS#1 RSA key.</summary>
        public static RSAParameters RsaParameters(byte[] der)
        {
            var r = new DerReader(der);
            var outer = r.Enter(0x30);
            // SubjectPublicKeyInfo starts with an algorithm SEQUENCE; PKCS#1 starts with the modulus.
            if (outer.PeekTag() == 0x30)
            {
                outer.Skip();
                var bits = outer.Read(0x03);
                // The BIT STRING's first byte counts unused bits (always 0 here).
                var inner = new DerReader(bits, 1, bits.Length - 1);
                outer = inner.Enter(0x30);
            }
            var n = outer.Read(0x02);
            var e = outer.Read(0x02);
            return new RSAParameters { Modulus = Unsigned(n), Exponent = Unsigned(e) };
        }

        // DER integers carry a leading zero when the top bit is set; RSAParameters wants none.
        private static byte[] Unsigned(byte[] v)
        {
            int i = 0;
            while (i < v.Length - 1 && v[i] == 0) i++;
            var r = new byte[v.Length - i];
            Array.Copy(v, i, r, 0, r.Length);
            return r;
        }

        private sealed class DerReader
        {
            private readonly byte[] _b;
            private int _p;
            private readonly int _end;

            public DerReader(byte[] b) : this(b, 0, b.Length) { }

            public DerReader(byte[] b, int start, int length)
            {
                _b = b; _p = start; _end = start + length;
            }

            public int PeekTag() => _p < _end ? _b[_p] : -1;

            public DerReader Enter(int tag)
            {
                var (start, len) = Header(tag);
                _p = start + len;
                return new DerReader(_b, start, len);
            }

            public byte[] Read(int tag)
            {
                var (start, len) = Header(tag);
                var v = new byte[len];
                Array.Copy(_b, start, v, 0, len);
                _p = start + len;
                return v;
            }

            public void Skip()
            {
                var (start, len) = Header(PeekTag());
                _p = start + len;
            }

            private int Next()
            {
                if (_p >= _end) throw new CryptographicException("The public key is cut short.");
                return _b[_p++];
            }

            private (int, int) Header(int tag)
            {
                if (_p >= _end || _b[_p] != tag) throw new CryptographicException("Unexpected data in the public key.");
                _p++;
                int len = Next();
                if (len >= 0x80)
                {
                    int n = len & 0x7F;
                    if (n < 1 || n > 4) throw new CryptographicException("Bad length in the public key.");
                    len = 0;
                    for (int i = 0; i < n; i++) len = (len << 8) | Next();
                }
                if (len < 0 || _p + len > _end) throw new CryptographicException("The public key is cut short.");
                return (_p, len);
            }
        }
    }
}
