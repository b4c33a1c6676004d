/*
 * Turns PEM text into an X509Certificate2 that carries its RSA private key, and creates a
 * self-signed RSA identity as PEM. certificate decodes both blocks with der and rsaKey, then picks
 * one of three ways to attach the key depending on which runtime types are present. rsaKey and
 * rsaPublicKey walk DER with the nested Reader; selfSigned builds the certificate by hand from
 * small encoders (der, seq, set, oid, bit, integer, derTime), signs the to-be-signed part with
 * sign and wraps the results with block. The PEM that selfSigned writes is in the forms der and
 * rsaKey read back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Reflection;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// PEM/DER and X.509 helpers for mutual-TLS pairing/remote connections: load a certificate
    /// together with its RSA private key from PEM, read RSA keys, and generate a self-signed
    /// identity when none exists.
    /// </summary>
    public static partial class SOLNOTECPem
    {
        /// <summary>
        /// X509Certificate2 with the private key attached, from a certificate PEM and an RSA
        /// private key PEM (PKCS#1 or PKCS#8); null on failure.
        /// </summary>
        public static X509Certificate2 certificate(string certificatePem, string privateKeyPem,
            Action<string> onConsole = null, Action<string, Exception> onException = null)
        {
            if (onConsole != null) { onConsole("[SOLNOTECPem] certificate"); }
            try
            {
                // A missing block throws FormatException, which the catch below turns into a null
                // result.
                byte[] raw = der(certificatePem, "CERTIFICATE");
                RSAParameters rsa = rsaKey(privateKeyPem);
                // Type.GetType returns null rather than throwing when the type is absent, so this
                // probes for a System.Security that has X509CertificateCore; this check runs first
                // and wins over the runtime check below.
                if (Type.GetType("System.Security.Cryptography.X509Certificates.X509CertificateCore, System.Security") != null)
                {
                    return certificateReflected(raw, rsa, onConsole);
                }
                // The core library assembly is named System.Private.CoreLib on .NET Core and .NET
                // 5+, which selects the CopyWithPrivateKey path; every other runtime falls through
                // to the framework path.
                if (typeof(Object).Assembly.GetName().Name == "System.Private.CoreLib")
                {
                    // netstandard/.NET5+: RSACryptoServiceProvider is Windows-only
                    return certificateCore(raw, rsa, onConsole);
                }
                /* .Net Frameworks/.Net */
                return certificateFramework(raw, rsa, onConsole);
            }
            catch (Exception ex)
            {
                // Failures from any of the three paths, including missing reflection members, end
                // here with null.
                if (onException != null) { onException("[SOLNOTECPem] certificate", ex); }
                return null;
            }
        }

        /// <summary>
        /// Attaches the key through a persisted RSACryptoServiceProvider and X509Certificate2.PrivateKey.
        /// </summary>
        private static X509Certificate2 certificateFramework(byte[] der, RSAParameters rsa, Action<string> onConsole)
        {
            if (onConsole != null) { onConsole("[SOLNOTECPem] certificate .NETFX"); }
                X509Certificate2 cert = new X509Certificate2(der);
                // The container name comes from the thumbprint, so loading the same certificate
                // again reuses one key container instead of creating another.
                RSACryptoServiceProvider key = new RSACryptoServiceProvider(new CspParameters
                {
                    KeyContainerName = "SOLNOTECPem_" + cert.Thumbprint
                })
                {
                    // Keeps the imported key in the container after this provider object is
                    // released.
                    PersistKeyInCsp = true
                };
                key.ImportParameters(rsa);
                // Assigning PrivateKey ties the certificate to the container-held key, which makes
                // HasPrivateKey true in the log below.
                cert.PrivateKey = key;
                if (onConsole != null) { onConsole("[SOLNOTECPem] certificate .NETFX <<< " + cert.Subject + " hasKey=" + cert.HasPrivateKey); }
                return cert;
        }

        /// <summary>
        /// Attaches the key with CopyWithPrivateKey and re-imports the result through a PKCS#12 export.
        /// </summary>
        private static X509Certificate2 certificateCore(byte[] der, RSAParameters rsa, Action<string> onConsole)
        {
            if (onConsole != null) { onConsole("[SOLNOTECPem] certificate .NetCore"); }
            // The key, the plain certificate and the keyed copy are all disposed when these using
            // blocks end, so the returned certificate is rebuilt from a PKCS#12 export with an
            // empty password and holds its own key; Exportable lets that key be exported again.
            using (RSA key = RSA.Create())
            using (X509Certificate2 plain = new X509Certificate2(der))
            {
                key.ImportParameters(rsa);
                using (X509Certificate2 with = plain.CopyWithPrivateKey(key))
                {
                    X509Certificate2 cert = new X509Certificate2(with.Export(X509ContentType.Pfx, ""), "", X509KeyStorageFlags.Exportable);
                    if (onConsole != null) { onConsole("[SOLNOTECPem] certificate .NetCore <<< " + cert.Subject + " hasKey=" + cert.HasPrivateKey); }
                    return cert;
                }
            }
        }

        /// <summary>
        /// Builds the certificate by reflection on the System.Security assembly
        /// (ImportCertificate/SetPrivateKey) and re-imports its export.
        /// </summary>
        private static X509Certificate2 certificateReflected(byte[] der, RSAParameters rsa, Action<string> onConsole)
        {
            if (onConsole != null) { onConsole("[SOLNOTECPem] certificate NEXP"); }
            // GetType with throwOnError true makes a missing type throw instead of returning null,
            // which ends in certificate's catch.
            Assembly platform = Assembly.Load("System.Security");
            Type certType = platform.GetType("System.Security.Cryptography.X509Certificates.X509Certificate2", true);
            Type certCoreType = platform.GetType("System.Security.Cryptography.X509Certificates.X509CertificateCore", true);

            RSA key = RSA.Create();
            key.ImportParameters(rsa);
            // Steps: set an empty Password, import the DER through a new X509CertificateCore,
            // attach the key, then Export with no arguments; the exported bytes are re-read with
            // the same empty password.
            object reflected = Activator.CreateInstance(certType);
            certType.GetProperty("Password").SetValue(reflected, "", null);
            certType.GetMethod("ImportCertificate", new Type[] { certCoreType }).Invoke(
                reflected, new object[] { Activator.CreateInstance(certCoreType, new object[] { der }) });
            certType.GetMethod("SetPrivateKey", new Type[] { typeof(AsymmetricAlgorithm) }).Invoke(reflected, new object[] { key });

            X509Certificate2 credential = new X509Certificate2(
                (byte[])certType.GetMethod("Export", Type.EmptyTypes).Invoke(reflected, null),
                "",
                X509KeyStorageFlags.Exportable);

            if (onConsole != null) { onConsole("[SOLNOTECPem] certificate NEXP <<< " + credential.Subject + " hasKey=" + credential.HasPrivateKey); }
            return credential;
        }

        /// <summary>
        /// Base64 body of the first PEM block with the given label, as DER bytes.
        /// </summary>
        public static byte[] der(string pem, string label)
        {
            string begin = "-----BEGIN " + label + "-----";
            string end = "-----END " + label + "-----";
            // Only the first BEGIN block counts, and its END is searched from the BEGIN position,
            // so an END marker earlier in the text is ignored. Null pem behaves like empty text
            // and throws FormatException.
            int start = (pem ?? string.Empty).IndexOf(begin, StringComparison.Ordinal);
            int stop = start < 0 ? -1 : pem.IndexOf(end, start, StringComparison.Ordinal);
            if (start < 0 || stop < 0)
            {
                throw new FormatException("PEM block " + label + " not found");
            }
            // The text between the markers has CR, LF and spaces removed before Base64 decoding.
            return Convert.FromBase64String(pem.Substring(start + begin.Length, stop - start - begin.Length)
                .Replace("\r", string.Empty).Replace("\n", string.Empty).Replace(" ", string.Empty));
        }

        /// <summary>
        /// RSAParameters from either PEM form: PKCS#1 "RSA PRIVATE KEY" is read directly;
        /// PKCS#8 "PRIVATE KEY" is unwrapped first.
        /// </summary>
        public static RSAParameters rsaKey(string pem)
        {
            int half;
            byte[] pkcs1;
            // The PKCS#1 marker is tested first; any other text is read as a PKCS#8 "PRIVATE KEY"
            // block, and der throws if that block is missing too.
            if ((pem ?? string.Empty).Contains("BEGIN RSA PRIVATE KEY"))
            {
                pkcs1 = der(pem, "RSA PRIVATE KEY"); // PKCS#1
            }
            else
            {
                /*
                PKCS#8: { INTEGER version, SEQUENCE algorithm, OCTET STRING key }
                    where key holds the PKCS#1 blob
                */

                SOLNOTECPem.Reader r = new SOLNOTECPem.Reader(der(pem, "PRIVATE KEY"));
                r.open(0x30);
                //version
                r.next();
                // algorithm identifier
                r.skip();

                pkcs1 = r.next(0x04);
            }

            SOLNOTECPem.Reader reader = new SOLNOTECPem.Reader(pkcs1);
            reader.open(0x30);
            // version
            reader.next();
            // Fields are read in PKCS#1 RSAPrivateKey order: modulus, public exponent, private
            // exponent, the two primes, the two CRT exponents and the coefficient.
            byte[] modulus = reader.next();
            byte[] exponent = reader.next();
            byte[] d = reader.next();
            byte[] p = reader.next();
            byte[] q = reader.next();
            byte[] dp = reader.next();
            byte[] dq = reader.next();
            byte[] inverseQ = reader.next();
            // DER integers carry no spare leading zeros, so D is padded to the modulus length and
            // the prime-sized values to half of it, rounded up. Example: a 256-byte modulus gives
            // half 128, and a 127-byte DP becomes 128 bytes with one leading zero; values already
            // long enough are kept as they are.
            half = (modulus.Length + 1) / 2;
            return new RSAParameters
            {
                Modulus = modulus,
                Exponent = exponent,
                D = zeroPad(d, modulus.Length),
                P = zeroPad(p, half),
                Q = zeroPad(q, half),
                DP = zeroPad(dp, half),
                DQ = zeroPad(dq, half),
                InverseQ = zeroPad(inverseQ, half)
            };
        }

        /// <summary>
        /// Modulus and exponent of a certificate's RSA public key.
        /// </summary>
        public static RSAParameters rsaPublicKey(X509Certificate cert)
        {
            if (cert == null) { throw new ArgumentNullException("cert"); }
            // The public key bytes are read as a sequence of modulus then exponent; only these two
            // fields are set in the result.
            SOLNOTECPem.Reader reader = new SOLNOTECPem.Reader(cert.GetPublicKey());
            reader.open(0x30);
            byte[] modulus = reader.next();
            byte[] exponent = reader.next();
            return new RSAParameters
            {
                Modulus = modulus,
                Exponent = exponent
            };
        }

        /// <summary>
        /// RSA self-signed X.509 v3 certificate (+ PKCS#1 private key PEM) for the device that
        /// serves a mutual-TLS endpoint
        /// </summary>
        public static bool selfSigned(string commonName, out string certificatePem, out string privateKeyPem,
            int years = 10, int bits = 2048, Action<string> onConsole = null, Action<string, Exception> onException = null)
        {
            if (onConsole != null) { onConsole("[SOLNOTECPem] selfSigned >>> CN=" + commonName + " bits=" + bits + " years=" + years); }
            // Both outputs start empty, so a false return leaves them as empty strings.
            certificatePem = String.Empty;
            privateKeyPem = String.Empty;
            try
            {
                using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(bits))
                {
                    // The provider generates a fresh key pair of the requested size;
                    // ExportParameters(true) includes the private parts needed for the key PEM.
                    RSAParameters param = key.ExportParameters(true);
                    // A null commonName falls back to "Edge Module". The same name encoding is
                    // used as both issuer and subject, which makes the certificate self-signed.
                    byte[] subject = seq(set(seq(oid(0x55, 0x04, 0x03), der(12, Encoding.UTF8.GetBytes(commonName ?? "Edge Module")))));
                    byte[] signatureAlgorithm = seq(oid(0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x0B), der(5, new byte[0]));
                    DateTime now = DateTime.UtcNow;
                    byte[] spki = seq(seq(oid(0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01), der(5, new byte[0])), bit(seq(integer(param.Modulus), integer(param.Exponent))));
                    // The extension is marked critical, and its value, wrapped in an octet string,
                    // is a sequence holding a true boolean and the integer 0.
                    byte[] basicConstraints = seq(oid(0x55, 0x1D, 0x13), der(1, new byte[] { 0xFF }), der(4, seq(der(1, new byte[] { 0xFF }), integer(new byte[] { 0 }))));
                    byte[] serial = new byte[8];
                    RandomNumberGenerator random = RandomNumberGenerator.Create();
                    try
                    {
                        random.GetBytes(serial);
                    }
                    finally
                    {
                        if (random != null) { random.Dispose(); }
                    }
                    // Clears the top bit so the serial is positive, and sets 0x40 so integer never
                    // strips the first byte. 0xC7 becomes 0x47, and the serial always stays 8
                    // bytes.
                    serial[0] = (byte)((serial[0] & 0x3F) | 0x40);
                    // To-be-signed order: explicit [0] version value 2, serial, signature
                    // algorithm, issuer, validity, subject, public key info, and explicit [3]
                    // extensions. Validity starts one day before now and ends the given number of
                    // years after it.
                    byte[] tbs = seq(der(0xA0, integer(new byte[] { 2 })), integer(serial), signatureAlgorithm, subject, seq(derTime(now.AddDays(-1)), derTime(now.AddYears(years))), subject, spki, der(0xA3, seq(basicConstraints)));
                    byte[] sig = sign(key, tbs);
                    // The outer certificate repeats the signature algorithm and carries the
                    // signature as a bit string.
                    byte[] certDer = seq(tbs, signatureAlgorithm, bit(sig));
                    // PKCS#1 layout with version 0, the form rsaKey reads back directly.
                    byte[] pkcs1 = seq(integer(new byte[] { 0 }), integer(param.Modulus), integer(param.Exponent), integer(param.D), integer(param.P), integer(param.Q), integer(param.DP), integer(param.DQ), integer(param.InverseQ));
                    certificatePem = block(certDer, "CERTIFICATE");
                    privateKeyPem = block(pkcs1, "RSA PRIVATE KEY");
                    if (onConsole != null) { onConsole("[SOLNOTECPem] selfSigned <<< der=" + certDer.Length); }
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (onException != null) { onException("[SOLNOTECPem] selfSigned", ex); }
                return false;
            }
        }

        /// <summary>
        /// Signs with SHA-256 and PKCS#1 v1.5 padding; when SignData rejects these arguments,
        /// RSAPKCS1SignatureFormatter produces the same kind of signature over a hash computed
        /// here.
        /// </summary>
        private static byte[] sign(RSACryptoServiceProvider key, byte[] data)
        {
            try
            {
                return key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (Exception ex) when (ex is NotSupportedException || ex is NotImplementedException || ex is CryptographicException)
            {
                /* PKCS#1/SHA-256 fallback */
                using (SHA256 hash = SHA256.Create())
                {
                    RSAPKCS1SignatureFormatter formatter = new RSAPKCS1SignatureFormatter(key);
                    formatter.SetHashAlgorithm("SHA256");
                    return formatter.CreateSignature(hash.ComputeHash(data));
                }
            }
        }

        private static string block(byte[] data, string label)
        {
            // Base64 is wrapped at 64 characters per line, with every line and the END marker
            // ending in "\n"; 100 characters of Base64 give lines of 64 and 36.
            string text = Convert.ToBase64String(data);
            StringBuilder pem = new StringBuilder();
            pem.Append("-----BEGIN " + label + "-----\n");
            for (int pos = 0; pos < text.Length; pos = pos + 64)
            {
                pem.Append(text.Substring(pos, Math.Min(64, text.Length - pos)) + "\n");
            }
            pem.Append("-----END " + label + "-----\n");
            return pem.ToString();
        }

        private static byte[] der(int tag, byte[] content)
        {
            // Tag byte, then length: one byte below 128, otherwise 0x80 plus the count of
            // big-endian length bytes. Example: 300 bytes of content give 82 01 2C. Null content
            // encodes as an empty value.
            content = content ?? new byte[0];
            List<byte> header = new List<byte>();
            int size = content.Length;
            byte[] result;
            if (size < 128)
            {
                header.Add((byte)size);
            }
            else
            {
                List<byte> octets = new List<byte>();
                while (size > 0)
                {
                    octets.Insert(0, (byte)size);
                    size = size >> 8;
                }
                header.Add((byte)(0x80 | octets.Count));
                header.AddRange(octets);
            }

            result = new byte[1 + header.Count + content.Length];
            result[0] = (byte)tag;
            header.CopyTo(result, 1);
            Buffer.BlockCopy(content, 0, result, 1 + header.Count, content.Length);
            return result;
        }

        private static byte[] der(byte[][] parts)
        {
            // Plain concatenation with no header, used to join the members of a sequence or set.
            List<byte> all = new List<byte>();
            foreach (byte[] part in parts)
            {
                all.AddRange(part);
            }
            return all.ToArray();
        }

        private static byte[] seq(params byte[][] parts)
        {
            return der(0x30, der(parts));
        }
        private static byte[] set(params byte[][] parts)
        {
            return der(0x31, der(parts));
        }
        private static byte[] oid(params byte[] content)
        {
            return der(0x06, content);
        }
        private static byte[] bit(byte[] content)
        {
            // Prepends the unused-bits count, which is 0 because whole bytes are wrapped.
            return der(0x03, der(new byte[][] { new byte[1], content }));
        }

        private static byte[] integer(byte[] value)
        {
            // Leading zero bytes are trimmed down to at least one byte, then a zero is put back
            // when the top bit is set so the value stays positive. Examples: 00 00 85 gives 02 02
            // 00 85, and a single 00 stays 02 01 00.
            int skip = 0;
            while (skip < value.Length - 1 && value[skip] == 0)
            {
                skip = skip + 1;
            }
            byte[] trimmed = new byte[value.Length - skip];
            Buffer.BlockCopy(value, skip, trimmed, 0, trimmed.Length);
            if ((trimmed[0] & 0x80) != 0)
            {
                trimmed = der(new byte[][] { new byte[1], trimmed });
            }
            return der(2, trimmed);
        }

        private static byte[] derTime(DateTime time)
        {
            // Invariant culture keeps the digits and calendar fixed; callers pass UTC times,
            // matching the Z suffix.
            CultureInfo culture = CultureInfo.InvariantCulture;
            // Years from 2050 on use the four-digit form under tag 24, earlier ones the two-digit
            // form under tag 23.
            if (time.Year >= 2050)
            {
                return der(24, Encoding.ASCII.GetBytes(time.ToString("yyyyMMddHHmmss", culture) + "Z"));
            }
            return der(23, Encoding.ASCII.GetBytes(time.ToString("yyMMddHHmmss", culture) + "Z"));
        }

        private static byte[] zeroPad(byte[] value, int size)
        {
            // Left-pads with zeros: 12 34 padded to size 4 gives 00 00 12 34; input of equal or
            // greater length returns the same array.
            if (value.Length >= size)
            {
                return value;
            }
            byte[] padded = new byte[size];
            Buffer.BlockCopy(value, 0, padded, size - value.Length, value.Length);
            return padded;
        }

        private sealed partial class Reader
        {
            /// <summary>
            /// Keeps the caller's array rather than a copy; pos is the read cursor and starts at 0.
            /// </summary>
            private readonly byte[] data;
            private int pos;

            public Reader(byte[] source)
            {
                data = source;
            }
        }
    }
}
