/*
 * Signs the sample invoice at each XAdES level through SignDirect against a local timestamp and
 * CRL server on port 18931, then checks the XAdES elements by XPath. Sign performs the shared
 * sign-and-verify round trip. Token decodes and validates an embedded timestamp, and Canonical
 * recomputes the C14N bytes a timestamp's imprint should cover. StandInFixture is shared by the
 * class and sets the static Timestamp.TsaUrl; the no-answer test changes it and restores it
 * afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using IxriLia;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using RenvaTec;
using StandIn;
using Xunit;

namespace Security.Tests
{
    /// <summary>Starts the stand-in TSA and CRL server at the address that the signer's CRL distribution point names.</summary>
    public sealed class StandInFixture : IDisposable
    {
        /// <summary>
        /// ca.crl is the CRL that the Xadesxl and Xadesal tests expect to see referenced and
        /// embedded.
        /// </summary>
        private readonly StandInServer _server = new StandInServer(18931, TestData.PathOf("ca.crl"));

        public StandInFixture()
        {
            // TsaUrl is static, so this address serves every signing in the process until changed;
            // the timestamped levels reach the server through it.
            Timestamp.TsaUrl = "http://127.0.0.1:18931/";
        }

        public void Dispose() => _server.Dispose();
    }

    public class XadesTests : IClassFixture<StandInFixture>
    {
        private readonly XmlSigner _signer = new XmlSigner();

        /// <summary>
        /// By default it uses the test signer with the test CA as the only chain certificate.
        /// Verification uses a fresh context holding only the signed bytes, so the document must
        /// carry what it needs, and the reported certificate must be the signer's.
        /// </summary>
        private (XmlDocument Doc, XmlNamespaceManager Ns) Sign(SigLevel level, X509Certificate2 cert = null, X509Certificate2 ca = null)
        {
            cert = cert ?? TestData.Signer();
            var ctx = new XML_SIG_CONTEXT
            {
                Xml = TestData.Invoice(), DigestAlg = RenvoLix.SHA256, SigLevel = level, SignCertificate = cert,
                CertData = new CERT_DATA { SignCert = cert, CertChain = new X509Certificate2Collection(ca ?? TestData.Ca()) }
            };
            Assert.Equal(NorvoVex.OK, _signer.SignDirect(ctx, cert.PrivateKey));
            var (result, verification) = _signer.VerifySignature(new XML_SIG_CONTEXT { Xml = ctx.Xml });
            Assert.Equal(NorvoVex.OK, result);
            Assert.Equal(cert.RawData, verification.SignCertificate);
            var doc = TestData.Load(ctx.Xml);
            return (doc, TestData.Namespaces(doc));
        }

        /// <summary>
        /// Base64 of SHA-256, the form in which the DigestValue elements checked below hold
        /// certificate and CRL digests.
        /// </summary>
        private static string Sha256(byte[] data) => Convert.ToBase64String(SHA256.Create().ComputeHash(data));

        private static string[] Texts(XmlDocument doc, XmlNamespaceManager ns, string xpath) =>
            doc.SelectNodes(xpath, ns).Cast<XmlNode>().Select(n => n.InnerText).ToArray();

        /// <summary>
        /// Decodes the base64 EncapsulatedTimeStamp as CMS signed data and checks it against the
        /// single certificate it carries; Single throws if the token holds none or several.
        /// </summary>
        private static TimeStampToken Token(XmlDocument doc, XmlNamespaceManager ns, string element)
        {
            var encoded = doc.SelectSingleNode("//xd:" + element + "/xd:EncapsulatedTimeStamp", ns).InnerText;
            var token = new TimeStampToken(new CmsSignedData(Convert.FromBase64String(encoded)));
            token.Validate(token.GetCertificates().EnumerateMatches(null).Single());
            return token;
        }

        /// <summary>The inclusive C14N of an element where it stands in the signed document.</summary>
        private static byte[] Canonical(XmlDocument doc, XmlNamespaceManager ns, string xpath)
        {
            var transform = new XmlDsigC14NTransform();
            // The union selects the element, every descendant node and every attribute, the
            // node-set form the C14N transform canonicalizes.
            transform.LoadInput(doc.SelectSingleNode(xpath, ns).SelectNodes("descendant-or-self::node()|descendant-or-self::*/@*"));
            using (var output = new MemoryStream())
            {
                ((Stream)transform.GetOutput()).CopyTo(output);
                return output.ToArray();
            }
        }

        private static void AssertSigAndRefsStamped(XmlDocument doc, XmlNamespaceManager ns)
        {
            // The SigAndRefsTimeStamp imprint is expected to be SHA-256 over the concatenated C14N
            // of these four elements in this order; changing the order or the set breaks the
            // comparison.
            var stamped = new[] { "//ds:SignatureValue", "//xd:SignatureTimeStamp", "//xd:CompleteCertificateRefs", "//xd:CompleteRevocationRefs" }
                .SelectMany(xpath => Canonical(doc, ns, xpath)).ToArray();
            Assert.Equal(SHA256.Create().ComputeHash(stamped),
                Token(doc, ns, "SigAndRefsTimeStamp").TimeStampInfo.GetMessageImprintDigest());
        }

        [Fact]
        public void Xades_SignsSignedPropertiesWithTheCallersKey()
        {
            var (doc, ns) = Sign(SigLevel.Xades);

            var reference = doc.SelectSingleNode("//ds:SignedInfo/ds:Reference[@URI='#idSignedProperties']", ns);
            Assert.Equal("http://uri.etsi.org/01903#SignedProperties", reference.Attributes["Type"].Value);
            var properties = doc.SelectSingleNode("//xd:SignedProperties/xd:SignedSignatureProperties", ns);
            Assert.NotNull(properties.SelectSingleNode("xd:SigningTime", ns));
            // SigningCertificate must hold the SHA-256 of the signer certificate's DER bytes.
            Assert.Equal(Sha256(TestData.Signer().RawData),
                properties.SelectSingleNode("xd:SigningCertificate/xd:Cert/xd:CertDigest/ds:DigestValue", ns).InnerText);
            Assert.NotNull(properties.SelectSingleNode("xd:SignaturePolicyIdentifier/xd:SignaturePolicyImplied", ns));
            // At plain Xades no unsigned properties are written at all.
            Assert.Null(doc.SelectSingleNode("//xd:UnsignedSignatureProperties", ns));
        }

        [Fact]
        public void Xadess_StampsTheSignatureValue()
        {
            var (doc, ns) = Sign(SigLevel.Xadess);

            // The imprint is SHA-256 of the whole canonical SignatureValue element, tags included,
            // not of the raw signature bytes.
            var stamped = SHA256.Create().ComputeHash(Canonical(doc, ns, "//ds:SignatureValue"));
            Assert.Equal(stamped, Token(doc, ns, "SignatureTimeStamp").TimeStampInfo.GetMessageImprintDigest());
        }

        [Fact]
        public void Xadesxl_ReferencesTheChainAndTheCrl()
        {
            var (doc, ns) = Sign(SigLevel.Xadesxl);

            // Order matters: the CA's digest comes first, then the signer's.
            Assert.Equal(new[] { Sha256(TestData.Ca().RawData), Sha256(TestData.Signer().RawData) },
                Texts(doc, ns, "//xd:CompleteCertificateRefs/xd:CertRefs/xd:Cert/xd:CertDigest/ds:DigestValue"));
            Assert.Equal(new[] { Sha256(File.ReadAllBytes(TestData.PathOf("ca.crl"))) },
                Texts(doc, ns, "//xd:CRLRefs/xd:CRLRef/xd:DigestAlgAndValue/ds:DigestValue"));
            Assert.Equal("CN=Security Test CA", doc.SelectSingleNode("//xd:CRLRef/xd:CRLIdentifier/xd:Issuer", ns).InnerText);
        }

        [Fact]
        public void Xadesxl_CertificateWithoutDistributionPointGivesNoCrlRef()
        {
            var (doc, ns) = Sign(SigLevel.Xadesxl, TestData.PlainSigner());

            // The CRLRefs container is still written, just empty, when the certificate names no
            // distribution point.
            Assert.NotNull(doc.SelectSingleNode("//xd:CompleteRevocationRefs/xd:CRLRefs", ns));
            Assert.Null(doc.SelectSingleNode("//xd:CRLRef", ns));
        }

        [Fact]
        public void Xadesa_StampsTheSignatureAndItsRefs()
        {
            var (doc, ns) = Sign(SigLevel.Xadesa);

            AssertSigAndRefsStamped(doc, ns);
        }

        [Fact]
        public void Xadesa_KeepsNamesWithMarkupAndHebrewLetters()
        {
            var cert = new X509Certificate2(TestData.PathOf("amp.p12"), "test", X509KeyStorageFlags.Exportable);
            var ca = new X509Certificate2(TestData.PathOf("ampca.cer"));
            // A second server serves amp.crl on 18933 for this test only; timestamp requests still
            // go to the fixture's server through TsaUrl.
            using (new StandInServer(18933, TestData.PathOf("amp.crl")))
            {
                var (doc, ns) = Sign(SigLevel.Xadesa, cert, ca);

                // Three issuer names are expected: the signer's issuer in the signing-certificate
                // reference, then the CA's issuer and the signer's issuer in
                // CompleteCertificateRefs, the same CA-then-signer order checked in Xadesxl.
                // Comparing InnerText shows the escaped markup in the names reads back unchanged.
                Assert.Equal(new[] { cert.Issuer, ca.Issuer, cert.Issuer }, Texts(doc, ns, "//ds:X509IssuerName"));
                Assert.StartsWith("CN=R&D", doc.SelectSingleNode("//xd:CRLIdentifier/xd:Issuer", ns).InnerText);
                AssertSigAndRefsStamped(doc, ns);
            }
        }

        [Fact]
        public void Xadesal_CarriesTheCertificateAndCrlValues()
        {
            var (doc, ns) = Sign(SigLevel.Xadesal);

            Assert.Equal(new[] { Convert.ToBase64String(TestData.Ca().RawData), Convert.ToBase64String(TestData.Signer().RawData) },
                Texts(doc, ns, "//xd:CertificateValues/xd:EncapsulatedX509Certificate"));
            Assert.Equal(new[] { Convert.ToBase64String(File.ReadAllBytes(TestData.PathOf("ca.crl"))) },
                Texts(doc, ns, "//xd:RevocationValues/xd:CRLValues/xd:EncapsulatedCRLValue"));
            // Each values element must follow its refs element directly.
            Assert.Equal("CompleteCertificateRefs", doc.SelectSingleNode("//xd:CertificateValues", ns).PreviousSibling.LocalName);
            Assert.Equal("CompleteRevocationRefs", doc.SelectSingleNode("//xd:RevocationValues", ns).PreviousSibling.LocalName);
        }

        [Fact]
        public void Xadess_ThrowsWhenNoTimestampAuthorityAnswers()
        {
            var cert = TestData.Signer();
            var ctx = new XML_SIG_CONTEXT { Xml = TestData.Invoice(), SigLevel = SigLevel.Xadess, SignCertificate = cert };
            var tsaUrl = Timestamp.TsaUrl;
            // Nothing listens on 18932, so the timestamp request fails and the exception escapes
            // SignDirect instead of becoming a result code.
            Timestamp.TsaUrl = "http://127.0.0.1:18932/";
            try
            {
                Assert.ThrowsAny<Exception>(() => _signer.SignDirect(ctx, cert.PrivateKey));
            }
            finally
            {
                // Restored in finally because TsaUrl is static and the other tests here depend on
                // the fixture's address.
                Timestamp.TsaUrl = tsaUrl;
            }
        }
    }
}
