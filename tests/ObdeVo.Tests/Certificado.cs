/*
 * Creates a self-signed RSA certificate with openssl once per process, loads it from a PFX, adds
 * it to the current user's personal store and copies its private key into a persisted key
 * container. Instalar starts the creation on its first call and returns the same certificate after
 * that. openssl must be on the PATH.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ObdeVo.Tests
{
    /// <summary>
    /// A self-signed certificate with the company's CNPJ in its subject, in the current user's
    /// personal store, as the signing step looks it up.
    /// </summary>
    public static class Certificado
    {
        public const string Cnpj = "12345678000195";

        private static readonly Lazy<X509Certificate2> _instalado = new Lazy<X509Certificate2>(() =>
        {
            string pasta = Path.Combine(Path.GetTempPath(), "obdevo-cert");
            Directory.CreateDirectory(pasta);
            OpenSsl(pasta, "req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=EMPRESA_TESTE_LTDA:" + Cnpj + " -keyout chave.pem -out cert.pem");
            // Encrypts the PFX with the older SHA1/3DES PKCS#12 algorithms and a SHA1 MAC instead
            // of openssl's defaults.
            OpenSsl(pasta, "pkcs12 -export -inkey chave.pem -in cert.pem -out cert.pfx -passout pass:teste -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            X509Certificate2 cert = new X509Certificate2(Path.Combine(pasta, "cert.pfx"), "teste",
                X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
            store.Close();
            // Mono's store keeps only the certificate; it reads the private key from the key
            // container named after the SHA-256 hash of the certificate's signed part.
            byte[] der = cert.RawData;
            // DER length of the outer SEQUENCE: in long form, skip its length bytes, so inicio is
            // where the inner signed SEQUENCE begins.
            int inicio = der[1] > 0x80 ? 2 + (der[1] & 0x7f) : 2;
            // Example with 30 82 01 0A at inicio: tamanho is a 4-byte header, the loop builds
            // corpo = 0x010A = 266, and 270 bytes are hashed. In short form tamanho is already the
            // whole element and corpo stays 0.
            int tamanho = der[inicio + 1] < 0x80 ? 2 + der[inicio + 1] : 2 + (der[inicio + 1] & 0x7f);
            int corpo = 0;
            for (int i = inicio + 2; der[inicio + 1] > 0x80 && i < inicio + tamanho; i++)
                corpo = corpo * 256 + der[i];
            byte[] hash = SHA256.Create().ComputeHash(der, inicio, tamanho + corpo);
            RSACryptoServiceProvider chave = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = BitConverter.ToString(hash).Replace("-", "") });
            chave.ImportParameters(((RSA)cert.PrivateKey).ExportParameters(true));
            chave.PersistKeyInCsp = true;
            return cert;
        });

        private static void OpenSsl(string pasta, string argumentos)
        {
            Process p = Process.Start(new ProcessStartInfo("openssl", argumentos) { WorkingDirectory = pasta, UseShellExecute = false, RedirectStandardError = true });
            // Reads stderr before waiting so a full pipe cannot block the process. The text is
            // thrown away.
            p.StandardError.ReadToEnd();
            p.WaitForExit();
        }

        public static X509Certificate2 Instalar()
        {
            return _instalado.Value;
        }
    }
}
