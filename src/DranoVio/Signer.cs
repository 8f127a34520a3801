/*
 * Signs files with a certificate from the current user's store and fetches timestamp tokens,
 * converting between .NET and BouncyCastle certificate types. pickCert supplies the certificate
 * that signFile uses for a detached SHA-256 CMS signature, which it writes next to the file.
 * getBcChain builds a certificate's chain and re-parses each element as a BouncyCastle
 * certificate. getTimestamp posts a hash-only query to a timestamp authority and returns the
 * encoded reply. The class has no fields, so calls share no state.
 */
namespace DranoVio
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using System.Security.Cryptography.Pkcs;
    using System.Security.Cryptography.X509Certificates;
    using KPDFCore;
    using Org.BouncyCastle.Asn1.Cmp;
    using Org.BouncyCastle.Math;
    using Org.BouncyCastle.Tsp;
    using Org.BouncyCastle.X509;

    public static class Signer
    {
        /// <summary>
        /// Continues from wherever the given enumerator already stands and never resets it, so the
        /// sequence can be walked only once.
        /// </summary>
        public static IEnumerable<T> iterate<T>(IEnumerator<T> @enum)
        {
            while (@enum.MoveNext())
            {
                yield return @enum.Current;
            }
        }

        /// <summary>
        /// The cast runs lazily, so a non-T item throws only when it is reached, after the earlier
        /// items have already been yielded.
        /// </summary>
        public static IEnumerable<T> iterateCast<T>(IEnumerator @enum)
        {
            while (@enum.MoveNext())
            {
                yield return (T)@enum.Current;
            }
        }

        public static List<Org.BouncyCastle.X509.X509Certificate> getBcChain(X509Certificate2 cert)
        {
            X509Chain chain = X509Chain.Create();
            // The result of Build is ignored, so an untrusted or incomplete chain still returns
            // whatever elements were built, starting with the certificate itself.
            chain.Build(cert);
            return getBcChainElements(chain).ToList();
        }

        private static IEnumerable<Org.BouncyCastle.X509.X509Certificate> getBcChainElements(X509Chain chain)
        {
            using (IEnumerator<X509ChainElement> @enum = iterateCast<X509ChainElement>(chain.ChainElements.GetEnumerator()).GetEnumerator())
            {
                while (@enum.MoveNext())
                {
                    X509ChainElement elem = @enum.Current;
                    // Each certificate becomes a BouncyCastle one by exporting it as DER and
                    // parsing those bytes.
                    byte[] buffer = elem.Certificate.Export(X509ContentType.Cert);
                    yield return new X509CertificateParser().ReadCertificate(buffer);
                }
            }
        }

        public static string getCertId(X509Certificate2 cert)
        {
            // For example, issuer "CN=CA" and serial "0A1B" give "CN=CA [0A1B]".
            return string.Format("{0} [{1}]", cert.Issuer, cert.SerialNumber);
        }

        /// <summary>
        /// The certificates of the user's personal store that have a private key and are valid
        /// now; with several the user picks one. Null when there is none or the choice is
        /// cancelled.
        /// </summary>
        public static X509Certificate2 pickCert()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection valid = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
            // Only certificates with a private key can sign, and FindByTimeValid with validOnly
            // false checks dates only, not trust.
            X509Certificate2Collection certs = new X509Certificate2Collection(iterateCast<X509Certificate2>(valid.GetEnumerator()).Where(c => c.HasPrivateKey).ToArray());
            store.Close();
            if (certs.Count > 1)
            {
                // With exactly one candidate no dialog is shown; a cancelled dialog returns an
                // empty collection, which becomes null below.
                certs = X509Certificate2UI.SelectFromCollection(certs, "Certifikát", "Vyberte certifikát pro podpis", X509SelectionFlag.SingleSelection);
            }
            return certs.Count == 0 ? null : certs[0];
        }

        public static void signFile(string path, X509Certificate2 cert)
        {
            byte[] content = File.ReadAllBytes(path);
            ContentInfo contentInfo = new ContentInfo(content);
            // Detached mode keeps the file's bytes out of the signature, so a verifier needs both
            // the original file and the .p7s.
            SignedCms cms = new SignedCms(contentInfo, true);
            CmsSigner signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert);
            signer.DigestAlgorithm = new Oid(CryptoConfig.MapNameToOID("SHA256"));
            // Embedding the whole chain lets a verifier without the intermediate certificates
            // still build the path.
            signer.IncludeOption = X509IncludeOption.WholeChain;
            // Passing false for silent lets the platform prompt the user, for instance for a
            // smart-card PIN.
            cms.ComputeSignature(signer, false);
            byte[] encodedMessage = cms.Encode();
            // Any existing signature file is overwritten; "a.pdf" yields "a.pdf.p7s".
            File.WriteAllBytes(path + ".p7s", encodedMessage);
        }

        public static byte[] getTimestamp(byte[] content, long nonce, KPDFCore.Signer.TsaParameters tsa)
        {
            SHA256 hashalg = new SHA256Managed();
            // Only this SHA-256 digest is sent to the authority, not the content itself.
            byte[] hash = hashalg.ComputeHash(content);
            TimeStampRequestGenerator generator = new TimeStampRequestGenerator();
            // Asking for the certificate makes the authority embed its signing certificate in the
            // token, so the token can be checked without fetching it.
            generator.SetCertReq(true);
            TimeStampRequest request = generator.Generate(TspAlgorithms.Sha256, hash, BigInteger.ValueOf(nonce));
            byte[] buffer = request.GetEncoded();
            HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(tsa.Url);
            httpRequest.Credentials = new NetworkCredential(tsa.Name, tsa.Password);
            httpRequest.Method = "POST";
            httpRequest.ContentType = "application/timestamp-query";
            httpRequest.ContentLength = buffer.Length;
            Stream requestStream = httpRequest.GetRequestStream();
            requestStream.Write(buffer, 0, buffer.Length);
            requestStream.Close();
            HttpWebResponse httpResponse = (HttpWebResponse)httpRequest.GetResponse();
            BufferedStream input = new BufferedStream(httpResponse.GetResponseStream());
            TimeStampResponse response = new TimeStampResponse(input);
            // Granted is 0 and GrantedWithMods is 1, so any higher status, such as a rejection,
            // throws with the authority's text and failure info.
            if (response.Status > (int)PkiStatus.GrantedWithMods)
            {
                throw new Exception(
                    string.Format(
                        "Razítko nevydáno [status: {0}]: message: {1} / failInfo: {2}",
                        response.Status,
                        response.GetStatusString(),
                        response.GetFailInfo()?.GetString())
                );
            }
            // A token for another hash or nonce is refused, so a replayed one is never taken.
            response.Validate(request);
            input.Close();
            // The whole response is returned, including its status, not just the token inside it.
            return response.GetEncoded();
        }

        public static class Errors
        {
            /// <summary>
            /// Builds the user-facing message, with the unsupported algorithm name s shown in
            /// parentheses.
            /// </summary>
            public static string UnsupportedCertAlgo(string s)
            {
                return "Nepodporovaný algoritmus podpisu (" + s + ")";
            }
        }
    }
}
