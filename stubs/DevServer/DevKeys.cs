// Stand-in for the team's release server (stubs/): the dev signing key.
using System;
using System.IO;
using System.Security.Cryptography;

namespace LotR.DevServer
{
    /// <summary>
    /// The dev server's signing key: made on first start in the data folder (dev-key.pem, private)
    /// with its public half beside it (dev-key.pub.pem), which the updater's <c>--trust</c> takes.
    /// </summary>
    public sealed class DevKeys
    {
        private readonly RSA _rsa;

        private DevKeys(RSA rsa) { _rsa = rsa; }

        /// <summary>The public key file for <c>--trust</c>.</summary>
        public static string PublicKeyFile(string dataDir) => Path.Combine(dataDir, "dev-key.pub.pem");

        /// <summary>Loads the key from <paramref name="dataDir"/>, making one the first time.</summary>
        public static DevKeys LoadOrCreate(string dataDir)
        {
            Directory.CreateDirectory(dataDir);
            var priv = Path.Combine(dataDir, "dev-key.pem");
            var rsa = RSA.Create();
            if (File.Exists(priv))
            {
                rsa.ImportFromPem(File.ReadAllText(priv));
            }
            else
            {
                rsa.KeySize = 2048;
                File.WriteAllText(priv, rsa.ExportPkcs8PrivateKeyPem());
            }
            File.WriteAllText(PublicKeyFile(dataDir), rsa.ExportSubjectPublicKeyInfoPem());
            return new DevKeys(rsa);
        }

        /// <summary>The detached signature of <paramref name="data"/> (RSA, SHA-256, PKCS#1 v1.5), base64.</summary>
        public string Sign(byte[] data)
        {
            lock (_rsa) return Convert.ToBase64String(_rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
    }
}
