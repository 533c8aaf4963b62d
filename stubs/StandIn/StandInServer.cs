// Stand-in for the outside servers that Security reaches, for tests and tries on this machine only:
// an RFC 3161 timestamp authority (POST application/timestamp-query) that signs real tokens with
// its own TSA certificate and key (tsa.p12), and a CRL distribution point (any GET serves the CRL
// file it was given). It listens on 127.0.0.1 alone. It is not a real TSA or CA.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace StandIn
{
    public sealed class StandInServer : IDisposable
    {
        private const string TsaPassword = "test";
        private const string TsaPolicy = "1.3.6.1.4.1.99999.1";

        private readonly HttpListener _listener = new HttpListener();
        private readonly byte[] _crl;
        private readonly TimeStampResponseGenerator _responseGenerator;
        private long _serial;

        public StandInServer(int port, string crlPath)
        {
            _crl = File.ReadAllBytes(crlPath);
            _responseGenerator = new TimeStampResponseGenerator(LoadTokenGenerator(), TspAlgorithms.Allowed);
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private static TimeStampTokenGenerator LoadTokenGenerator()
        {
            var store = new Pkcs12StoreBuilder().Build();
            using (var p12 = typeof(StandInServer).Assembly.GetManifestResourceStream("tsa.p12"))
                store.Load(p12, TsaPassword.ToCharArray());
            foreach (var alias in store.Aliases)
            {
                if (!store.IsKeyEntry(alias)) continue;
                var certificate = store.GetCertificate(alias).Certificate;
                var generator = new TimeStampTokenGenerator(store.GetKey(alias).Key, certificate,
                    TspAlgorithms.Sha256, TsaPolicy);
                generator.SetCertificates(CollectionUtilities.CreateStore(new List<X509Certificate> { certificate }));
                return generator;
            }
            throw new InvalidDataException("tsa.p12 holds no key");
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    // A failing request gets a bare 400 with no body, whereas an RFC 3161
                    // authority answers with a TimeStampResp whose status reports the failure.
                    context.Response.StatusCode = 400;
                }
                context.Response.Close();
            }
        }

        private void Answer(HttpListenerContext context)
        {
            byte[] body;
            if (context.Request.HttpMethod == "POST")
            {
                var query = new MemoryStream();
                context.Request.InputStream.CopyTo(query);
                var request = new TimeStampRequest(query.ToArray());
                var response = _responseGenerator.Generate(request,
                    BigInteger.ValueOf(Interlocked.Increment(ref _serial)), DateTime.UtcNow);
                context.Response.ContentType = "application/timestamp-reply";
                body = response.GetEncoded();
            }
            else
            {
                context.Response.ContentType = "application/pkix-crl";
                body = _crl;
            }
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
