// Stand-in for a real timestamp authority (TSA), for tries and tests on this machine only:
// RFC 3161 over HTTP on 127.0.0.1, with a self-signed certificate made at start.
// Start: dotnet run --project stubs/TsaStub -- PORT YEARS [NAME PASSWORD]
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace TsaStub
{
    public static class Tsa
    {
        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            start(port, int.Parse(args[1]), args.Length > 3 ? args[2] : null, args.Length > 3 ? args[3] : null);
            Console.WriteLine("TSA stub: http://127.0.0.1:{0}/", port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts answering timestamp queries on the port, with a new certificate valid for the
        /// given years; with a name, only requests that give it and the password by HTTP Basic
        /// authentication. Returns the certificate.
        /// </summary>
        public static X509Certificate start(int port, int years, string name, string password)
        {
            var keyGen = new RsaKeyPairGenerator();
            keyGen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair keys = keyGen.GenerateKeyPair();
            // A real time-stamping authority signs with a certificate issued by a CA. This stub's
            // certificate is self-signed (issuer equals subject) and is made anew on each start,
            // so its tokens can only be checked against the certificate that start returns.
            var subject = new X509Name("CN=TSA stub");
            var certGen = new X509V3CertificateGenerator();
            certGen.SetSerialNumber(BigInteger.One);
            certGen.SetIssuerDN(subject);
            certGen.SetSubjectDN(subject);
            certGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certGen.SetNotAfter(DateTime.UtcNow.AddYears(years));
            certGen.SetPublicKey(keys.Public);
            certGen.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
            X509Certificate cert = certGen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private));

            var tokenGen = new TimeStampTokenGenerator(keys.Private, cert, TspAlgorithms.Sha256, "1.2.3.4.1");
            tokenGen.SetCertificates(CollectionUtilities.CreateStore(new[] { cert }));
            var responseGen = new TimeStampResponseGenerator(tokenGen, TspAlgorithms.Allowed);

            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            string basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(name + ":" + password));
            listener.Start();
            long serial = 0;
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext ctx = listener.GetContext();
                    if (name != null && ctx.Request.Headers["Authorization"] != basic)
                    {
                        ctx.Request.InputStream.CopyTo(Stream.Null);
                        ctx.Response.StatusCode = 401;
                        ctx.Response.AddHeader("WWW-Authenticate", "Basic realm=\"TSA\"");
                    }
                    else if (ctx.Request.HttpMethod != "POST" || ctx.Request.ContentType != "application/timestamp-query")
                    {
                        ctx.Response.StatusCode = 400;
                    }
                    else
                    {
                        try
                        {
                            var request = new TimeStampRequest(ctx.Request.InputStream);
                            TimeStampResponse response = responseGen.Generate(request, BigInteger.ValueOf(++serial), DateTime.UtcNow);
                            byte[] body = response.GetEncoded();
                            ctx.Response.ContentType = "application/timestamp-reply";
                            ctx.Response.OutputStream.Write(body, 0, body.Length);
                        }
                        catch (Exception exc)
                        {
                            Console.WriteLine(exc.Message);
                            ctx.Response.StatusCode = 400;
                        }
                    }
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return cert;
        }
    }
}
