/*
 * Runs the signing path end to end and checks its failure cases. The main test hashes a sample
 * folder and puts a fresh certificate into the current user's personal store. It then lets Signer
 * pick that certificate, writes and signs the protocol into a detached .p7s, and timestamps that
 * signature at the stub authority before checking the token with Verifier. Certificates added to
 * the store are removed in finally blocks, so a failed assertion leaves none behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using BrileNoGui;
using DirSign.Signing;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Tsp;
using Xunit;
using PdfSigner = KPDFCore.Signer;
using Signer = DranoVio.Signer;

namespace BrileNoTests
{
    public class SigningTests
    {
        private static int freePort()
        {
            // Port 0 lets the system choose a free port, which is read back and released for a
            // listener to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static X509Certificate2 makeCert(DateTimeOffset notBefore, DateTimeOffset notAfter)
        {
            using (RSA rsa = RSA.Create(2048))
            using (X509Certificate2 cert = new CertificateRequest("CN=Zeměměřič Zkušební", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(notBefore, notAfter))
            {
                // Reloading from the PFX bytes gives a certificate with its own exportable private
                // key, independent of rsa and cert, which the using blocks dispose.
                return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
            }
        }

        private static void inStore(Action<X509Store> action)
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                action(store);
            }
        }

        [Fact]
        public void signsAndTimestampsTheProtocolOfAFolder()
        {
            string dir = HashingTests.makeFolder();
            var rows = HashingTests.hashFolder(dir).OfType<FileItem>().ToArray();
            X509Certificate2 mine = makeCert(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            inStore(store => store.Add(mine));
            try
            {
                X509Certificate2 cert = Signer.pickCert();
                Assert.Equal(mine.Thumbprint, cert.Thumbprint);
                Assert.Equal(mine.SubjectName.RawData, Signer.getBcChain(cert)[0].SubjectDN.GetEncoded());
                Assert.Equal(string.Format("{0} [{1}]", mine.Issuer, mine.SerialNumber), Signer.getCertId(cert));

                string proto = Tools.mkProtocol(rows.Where(f => f.Include).ToArray(), dir, cert.GetNameInfo(X509NameType.SimpleName, false), "123/2026", new DateTime(2026, 12, 13));
                string text = File.ReadAllText(proto);
                Assert.Contains("123/2026", text);
                Assert.Contains("Zeměměřič Zkušební", text);
                Assert.All(rows, f => Assert.Contains(f.Hash + "  " + f.FileName, text));

                Signer.signFile(proto, cert);
                byte[] p7s = File.ReadAllBytes(proto + ".p7s");
                var cms = new SignedCms(new ContentInfo(File.ReadAllBytes(proto)), true);
                cms.Decode(p7s);
                // true checks the signature alone, not the chain, which a self-signed certificate
                // would not pass.
                cms.CheckSignature(true);
                // The signature is detached, so altered content must fail against the same .p7s.
                var changed = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(text + "x")), true);
                changed.Decode(p7s);
                Assert.ThrowsAny<CryptographicException>(() => changed.CheckSignature(true));

                int port = freePort();
                var tsaCert = TsaStub.Tsa.start(port, 10, "zememeric", "heslo");
                var tsa = new PdfSigner.TsaParameters { Url = string.Format("http://127.0.0.1:{0}/", port), Name = "zememeric", Password = "heslo" };
                // Asks for a stamp over the .p7s bytes with nonce 4242, sending the user name and
                // password the stub was started with.
                byte[] tsr = Signer.getTimestamp(p7s, 4242, tsa);

                TimeStampToken token = Verifier.getTimestampToken(tsr);
                // The stamp covers the SHA-256 of the signature file, not of the protocol.
                Assert.Equal(SHA256.HashData(p7s), token.TimeStampInfo.GetMessageImprintDigest());
                Assert.Equal(4242, token.TimeStampInfo.Nonce.LongValue);
                Assert.Equal(tsaCert, Verifier.getTSACert(token));
                // Validate checks the token's signature with tsaCert and needs the time-stamping
                // extended key usage that the stub puts into its certificate.
                token.Validate(tsaCert);
            }
            finally
            {
                inStore(store => store.Remove(mine));
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void verifierHasItsCodePages()
        {
            // Sequence equality checks order too, so reordering CandidateEncodings fails here.
            Assert.Equal(new[] { 65001, 1250, 852, 28592 }, Verifier.CandidateEncodings.Select(e => e.CodePage));
        }

        /// <summary>
        /// Answers the next request on a free port with body, as an authority would.
        /// </summary>
        private static PdfSigner.TsaParameters answerOnce(byte[] body)
        {
            // The listener answers one request with body, whatever its method, path or headers,
            // and then stops. The returned settings carry only the Url.
            int port = freePort();
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            Task.Run(() =>
            {
                HttpListenerContext ctx = listener.GetContext();
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
                listener.Stop();
            });
            return new PdfSigner.TsaParameters { Url = string.Format("http://127.0.0.1:{0}/", port) };
        }

        [Fact]
        public void refusedOrForeignTimestampThrows()
        {
            // A failure response needs no token generator, so null is passed. The status is
            // rejection, with bad algorithm as the reason.
            var refused = answerOnce(new TimeStampResponseGenerator(null, TspAlgorithms.Allowed).GenerateFailResponse(PkiStatus.Rejection, PkiFailureInfo.BadAlg, "odmítnuto").GetEncoded());
            var exc = Assert.ThrowsAny<Exception>(() => Signer.getTimestamp(new byte[] { 1, 2, 3 }, 1, refused));
            Assert.Contains("Razítko nevydáno", exc.Message);

            // A granted token for another signature and nonce, answered again.
            int port = freePort();
            TsaStub.Tsa.start(port, 10, null, null);
            // With a null name the stub asks for no authentication. This yields a genuine token
            // for data 1,2,3 and nonce 1.
            byte[] earlier = Signer.getTimestamp(new byte[] { 1, 2, 3 }, 1, new PdfSigner.TsaParameters { Url = string.Format("http://127.0.0.1:{0}/", port) });
            var replayed = answerOnce(earlier);
            // Replayed for data 4,5,6 and nonce 2, the token's imprint and nonce do not match, and
            // the test expects TspValidationException.
            Assert.ThrowsAny<TspValidationException>(() => Signer.getTimestamp(new byte[] { 4, 5, 6 }, 2, replayed));
        }

        [Fact]
        public void noUsableCertificateGivesNull()
        {
            X509Certificate2 expired = makeCert(DateTimeOffset.Now.AddYears(-2), DateTimeOffset.Now.AddYears(-1));
            // Loading only the raw DER leaves this copy without its private key, so one
            // certificate is expired and the other has no key.
            X509Certificate2 keyless = X509CertificateLoader.LoadCertificate(makeCert(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)).RawData);
            inStore(store => { store.Add(expired); store.Add(keyless); });
            try
            {
                Assert.Null(Signer.pickCert());
            }
            finally
            {
                inStore(store => { store.Remove(expired); store.Remove(keyless); });
            }
        }
    }
}
