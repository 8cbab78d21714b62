using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using LotR.Releases.Hashing;

namespace Lotr.Updater.Core.Security
{
    /// <summary>The outcome of a signature check, with the sentence shown to the player.</summary>
    public sealed class SignatureCheck
    {
        /// <summary>True when a trusted key signed exactly these bytes.</summary>
        public bool Valid { get; set; }

        /// <summary>"Signed by a trusted release key (…)" or why it was refused.</summary>
        public string Message { get; set; }
    }

    /// <summary>
    /// Trusts a release only when its signature (RSA, SHA-256, PKCS#1 v1.5) checks against an
    /// embedded production key or, in a dev run, a key given with <c>--trust</c>.
    /// </summary>
    public sealed class ReleaseVerifier
    {
        // The team's release keys (PEM). None is embedded yet, so every production release is refused.
        private static readonly string[] ProductionKeysPem = new string[0];

        private readonly List<(string Fingerprint, RSAParameters Key)> _keys = new List<(string, RSAParameters)>();

        /// <summary>The production keys, plus the configured dev keys in a dev run.</summary>
        public ReleaseVerifier(UpdaterConfig config)
        {
            var pems = ProductionKeysPem.AsEnumerable();
            if (config.Dev) pems = pems.Concat(config.TrustedKeysPem);
            foreach (var pem in pems)
            {
                var der = PemPublicKey.Der(pem);
                _keys.Add((Fingerprint(der), PemPublicKey.RsaParameters(der)));
            }
        }

        /// <summary>"SHA256:" and the hex hash of each trusted key; empty means every release is refused.</summary>
        public IReadOnlyList<string> TrustedFingerprints => _keys.Select(k => k.Fingerprint).ToList();

        /// <summary>Checks a detached base64 signature over <paramref name="data"/>.</summary>
        public SignatureCheck Verify(byte[] data, string signatureBase64)
        {
            if (_keys.Count == 0)
                return new SignatureCheck { Message = "No release key embedded yet: the release cannot be trusted." };
            byte[] sig;
            try { sig = Convert.FromBase64String((signatureBase64 ?? "").Trim()); }
            catch (FormatException) { return new SignatureCheck { Message = "The release signature is unreadable." }; }
            foreach (var k in _keys)
            {
                using (var rsa = RSA.Create())
                {
                    rsa.ImportParameters(k.Key);
                    if (rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        return new SignatureCheck { Valid = true, Message = "Signed by a trusted release key (" + Short(k.Fingerprint) + ")." };
                }
            }
            return new SignatureCheck { Message = "The release signature does not match any trusted key: it was changed after signing, or signed by someone else." };
        }

        /// <summary>The fingerprint of a DER public key.</summary>
        public static string Fingerprint(byte[] der) => "SHA256:" + Sha256Util.Of(der);

        private static string Short(string fp) => fp.Length > 23 ? fp.Substring(0, 23) + "…" : fp;
    }
}
