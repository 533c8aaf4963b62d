/*
 * Tests XmlSigner's three signing paths on small documents. The paths are SignDirect with a key
 * object, PrepareSignature or PrepareMechesSignature followed by SetSignature with a hash signed
 * elsewhere, and SignForeclosure with a callback. SignedInvoice signs at the default XMLDSig
 * level, and SignHash plays the outside signer by RSA-signing the prepared hash with PKCS#1 v1.5
 * padding. Output is read back by XPath or verified with a fresh context holding only the bytes,
 * plus the encoding where it is not UTF-8.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using IxriLia;
using RenvaTec;
using RenvaTec.Exceptions;
using Xunit;

namespace Security.Tests
{
    public class XmlSignerTests
    {
        private readonly XmlSigner _signer = new XmlSigner();
        private readonly X509Certificate2 _cert = TestData.Signer();

        private XML_SIG_CONTEXT SignedInvoice(RenvoLix digestAlg = RenvoLix.SHA256)
        {
            var ctx = new XML_SIG_CONTEXT
            {
                Xml = TestData.Invoice(), DigestAlg = digestAlg, SignCertificate = _cert, AddSigningTimeElement = true
            };
            Assert.Equal(NorvoVex.OK, _signer.SignDirect(ctx, _cert.PrivateKey));
            return ctx;
        }

        /// <summary>
        /// The prepared hash is already a digest, so it is signed as is; the hash name comes from
        /// the enum name, e.g. SHA256 gives "SHA256".
        /// </summary>
        private static byte[] SignHash(X509Certificate2 cert, byte[] hash, RenvoLix digestAlg) =>
            ((RSA)cert.PrivateKey).SignHash(hash, new HashAlgorithmName(digestAlg.ToString()), RSASignaturePadding.Pkcs1);

        [Fact]
        public void SignDirect_EnvelopesSignatureWithCallerCertificateAndSigningTime()
        {
            var ctx = SignedInvoice();

            // 0xEF would begin a UTF-8 byte order mark; the default XmlEncoding is
            // UTF8Encoding(false), so the output must start without one.
            Assert.NotEqual(0xEF, ctx.Xml[0]);
            var doc = TestData.Load(ctx.Xml);
            var ns = TestData.Namespaces(doc);
            // An empty URI makes the reference cover the whole document, with the signature
            // enveloped under the root.
            Assert.Equal("", doc.SelectSingleNode("/Invoice/ds:Signature/ds:SignedInfo/ds:Reference/@URI", ns).Value);
            Assert.Equal(Convert.ToBase64String(_cert.RawData),
                doc.SelectSingleNode("/Invoice/ds:Signature/ds:KeyInfo/ds:X509Data/ds:X509Certificate", ns).InnerText);
            // Even at the XMLDSig level, AddSigningTimeElement puts a SigningTime under a
            // SignedSignatureProperties child of the root; local-name() matching ignores its
            // namespace.
            Assert.NotNull(doc.SelectSingleNode("/Invoice/*[local-name()='SignedSignatureProperties']/*[local-name()='SigningTime']"));
            Assert.Equal("42", doc.SelectSingleNode("/Invoice/Number").InnerText);
        }

        [Theory]
        [InlineData(RenvoLix.SHA1, "http://www.w3.org/2000/09/xmldsig#rsa-sha1", "http://www.w3.org/2000/09/xmldsig#sha1")]
        [InlineData(RenvoLix.SHA256, "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256", "http://www.w3.org/2001/04/xmlenc#sha256")]
        [InlineData(RenvoLix.SHA384, "http://www.w3.org/2001/04/xmldsig-more#rsa-sha384", "http://www.w3.org/2001/04/xmldsig-more#sha384")]
        [InlineData(RenvoLix.SHA512, "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512", "http://www.w3.org/2001/04/xmlenc#sha512")]
        public void SignDirect_EachDigestSignsAndVerifies(RenvoLix digestAlg, string signatureMethod, string digestMethod)
        {
            var ctx = SignedInvoice(digestAlg);

            var (result, verification) = _signer.VerifySignature(new XML_SIG_CONTEXT { Xml = ctx.Xml });
            Assert.Equal(NorvoVex.OK, result);
            // The verifier reports the SignatureMethod and DigestMethod URIs, and both must follow
            // DigestAlg.
            Assert.Equal(signatureMethod, verification.SignatureAlgorithm);
            Assert.Equal(digestMethod, verification.DigestAlgorithm);
        }

        [Fact]
        public void SignDirect_ReturnsTheResultOfTheKeysSignException()
        {
            var ctx = new XML_SIG_CONTEXT { Xml = TestData.Invoice(), SignCertificate = _cert };

            // RefusingKey throws SignException, and SignDirect returns its Result, No_Sign_Cert,
            // instead of letting it escape.
            Assert.Equal(NorvoVex.No_Sign_Cert, _signer.SignDirect(ctx, new RefusingKey()));
            // The unclosed <a> cannot be parsed, which gives Xml_Load_Error.
            Assert.Equal(NorvoVex.Xml_Load_Error,
                _signer.SignDirect(new XML_SIG_CONTEXT { Xml = Encoding.UTF8.GetBytes("<a>") }, _cert.PrivateKey));
        }

        [Fact]
        public void VerifySignature_ReportsSignerChainAlgorithmsAndSigningTime()
        {
            var (result, verification) = _signer.VerifySignature(new XML_SIG_CONTEXT { Xml = SignedInvoice().Xml });

            Assert.Equal(NorvoVex.OK, result);
            Assert.True(verification.IsUnmodified);
            Assert.Equal(_cert.RawData, verification.SignCertificate);
            // The chain's first element is the signer itself.
            Assert.Equal(_cert.Thumbprint, verification.SignCertificateChain.ChainElements[0].Certificate.Thumbprint);
            Assert.Equal(verification.DigestAlgorithm, verification.HashAlgorithm);
            // SignDate is compared with local time, within two minutes before and one minute after
            // now.
            Assert.InRange(verification.SignDate.Value, DateTime.Now.AddMinutes(-2), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void VerifySignature_FailsOnChangedMissingOrBrokenInput()
        {
            // One changed letter in signed content must fail verification yet still return a
            // result, with IsUnmodified false.
            var changed = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(SignedInvoice().Xml).Replace("ACME", "ACNE"));
            var (result, verification) = _signer.VerifySignature(new XML_SIG_CONTEXT { Xml = changed });
            Assert.Equal(NorvoVex.Verification_Failed, result);
            Assert.False(verification.IsUnmodified);

            // A document with no signature gives Verification_Failed, not Xml_Signature_Not_Found;
            // unparsable XML gives Xml_Load_Error.
            Assert.Equal(NorvoVex.Verification_Failed,
                _signer.VerifySignature(new XML_SIG_CONTEXT { Xml = TestData.Invoice() }).Item1);
            Assert.Equal(NorvoVex.Xml_Load_Error,
                _signer.VerifySignature(new XML_SIG_CONTEXT { Xml = Encoding.UTF8.GetBytes("<Invoice>") }).Item1);
        }

        [Fact]
        public void PrepareThenSetSignature_GivesTheCallersVerifiableSignature()
        {
            var ctx = new XML_SIG_CONTEXT { Xml = TestData.Invoice(), DigestAlg = RenvoLix.SHA256, SignCertificate = _cert };
            Assert.Equal(NorvoVex.OK, _signer.PrepareSignature(ctx));
            // After PrepareSignature this element holds something other than the caller's
            // certificate; the check at the end shows SetSignature's output carries the real one.
            var placeholderCert = TestData.Load(ctx.Xml).GetElementsByTagName("X509Certificate")[0].InnerText;
            Assert.NotEqual(Convert.ToBase64String(_cert.RawData), placeholderCert);
            // 32 bytes is a SHA-256 digest; Hash holds what must be signed, and SetSignature reads
            // the signature back from the same property.
            Assert.Equal(32, ctx.Hash.Length);

            ctx.Hash = SignHash(_cert, ctx.Hash, RenvoLix.SHA256);
            Assert.Equal(NorvoVex.OK, _signer.SetSignature(ctx));

            var (result, verification) = _signer.VerifySignature(new XML_SIG_CONTEXT { Xml = ctx.Xml });
            Assert.Equal(NorvoVex.OK, result);
            Assert.Equal(_cert.RawData, verification.SignCertificate);
        }

        [Fact]
        public void SetSignature_NeedsASignatureAndAHash()
        {
            var ctx = new XML_SIG_CONTEXT { Xml = TestData.Invoice(), SignCertificate = _cert };
            Assert.Equal(NorvoVex.OK, _signer.PrepareSignature(ctx));
            // With Hash null, SetSignature is expected to give Xml_Signature_Not_Found even though
            // the prepared signature is present.
            ctx.Hash = null;
            Assert.Equal(NorvoVex.Xml_Signature_Not_Found, _signer.SetSignature(ctx));

            // A document never prepared gives No_Sign_Cert even with a 256-byte value in Hash.
            var unsigned = new XML_SIG_CONTEXT { Xml = TestData.Invoice(), SignCertificate = _cert, Hash = new byte[256] };
            Assert.Equal(NorvoVex.No_Sign_Cert, _signer.SetSignature(unsigned));
        }

        [Fact]
        public void PrepareMechesSignature_WrapsTheFileInASignedRoot()
        {
            var content = Encoding.ASCII.GetBytes("%PDF-1.4 test");
            // No Xml is given, since PrepareMechesSignature builds the document from the file
            // bytes, name and extension.
            var ctx = new XML_SIG_CONTEXT { DigestAlg = RenvoLix.SHA256, SignCertificate = _cert };
            Assert.Equal(NorvoVex.OK, _signer.PrepareMechesSignature(content, "report.pdf", ".pdf", ctx));
            Assert.Equal(32, ctx.Hash.Length);

            var signature = SignHash(_cert, ctx.Hash, RenvoLix.SHA256);
            ctx.Hash = signature;
            Assert.Equal(NorvoVex.OK, _signer.SetSignature(ctx));

            var doc = TestData.Load(ctx.Xml);
            var ns = TestData.Namespaces(doc);
            var data = doc.SelectSingleNode("/gov:SignedRoot/gov:SignedObject/gov:SignedInfo/gov:Data", ns);
            Assert.Equal(Convert.ToBase64String(content), data.InnerText);
            // The extension .pdf is expected to become the MimeType application/pdf.
            Assert.Equal("application/pdf", data.Attributes["MimeType"].Value);
            Assert.Equal("report.pdf",
                doc.SelectSingleNode("//gov:SignedInfo/gov:OptionalDataParams/gov:FileName", ns).InnerText);
            // The value passed in through Hash must appear unchanged, in base64, as SignatureValue
            // under SignedRoot.
            Assert.Equal(Convert.ToBase64String(signature),
                doc.SelectSingleNode("/gov:SignedRoot/ds:Signature/ds:SignatureValue", ns).InnerText);
            Assert.Equal(Convert.ToBase64String(_cert.RawData),
                doc.SelectSingleNode("//ds:Signature/ds:KeyInfo/ds:X509Data/ds:X509Certificate", ns).InnerText);
        }

        [Fact]
        public void SignForeclosure_SignsAWindows1255DocumentThroughTheCallback()
        {
            var windows1255 = Encoding.GetEncoding(1255);
            var ctx = new XML_SIG_CONTEXT
            {
                Xml = windows1255.GetBytes("<?xml version=\"1.0\" encoding=\"windows-1255\"?><Deed><Owner>\u05e9\u05dc\u05d5\u05dd</Owner></Deed>"),
                SignCertificate = _cert
            };
            byte[] signedHash = null;
            var culture = CultureInfo.CurrentCulture;
            // A culture that writes dates with dots shows the signing time does not depend on the
            // current culture; it is restored in finally because CurrentCulture is thread state
            // shared with later code.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");   // dates with dots, not slashes
            NorvoVex result;
            byte[] output;
            try
            {
                // The callback gets the hash to sign, and its SignedHash becomes the signature;
                // the outer variable keeps a copy to check its length.
                result = _signer.SignForeclosure(ctx, hash => new SignHashResult
                {
                    Result = NorvoVex.OK, SignedHash = signedHash = SignHash(_cert, hash, RenvoLix.SHA256)
                }, out output);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            Assert.Equal(NorvoVex.OK, result);
            // 256 bytes is the signature length of a 2048-bit RSA key.
            Assert.Equal(256, signedHash.Length);
            // The output stays in windows-1255, so it is decoded with that encoding, and the
            // Hebrew name must survive the round trip.
            var doc = TestData.Load(output, windows1255);
            Assert.Equal("\u05e9\u05dc\u05d5\u05dd", doc.SelectSingleNode("/Deed/Owner").InnerText);
            // VerifySignature needs XmlEncoding set as well to read these bytes.
            Assert.Equal(NorvoVex.OK,
                _signer.VerifySignature(new XML_SIG_CONTEXT { Xml = output, XmlEncoding = windows1255 }).Item1);
        }

        [Fact]
        public void SignForeclosure_EndsOnACallbackFailureOrAWrongSignatureLength()
        {
            var ctx = new XML_SIG_CONTEXT { Xml = Encoding.ASCII.GetBytes("<Deed/>"), SignCertificate = _cert };

            // A callback Result other than OK is returned as is, and the output stays null.
            Assert.Equal(NorvoVex.No_Sign_Cert, _signer.SignForeclosure(ctx,
                hash => new SignHashResult { Result = NorvoVex.No_Sign_Cert }, out var refused));
            Assert.Null(refused);
            // 128 bytes is the wrong length for this key's 256-byte signature, which gives
            // Exception and a null output.
            Assert.Equal(NorvoVex.Exception, _signer.SignForeclosure(ctx,
                hash => new SignHashResult { Result = NorvoVex.OK, SignedHash = new byte[128] }, out var shortOne));
            Assert.Null(shortOne);
        }

        /// <summary>A caller's key that refuses to sign, as a smart card without its PIN would.</summary>
        private class RefusingKey : RSA
        {
            /// <summary>
            /// Each key operation that would reveal or use the private key throws SignException, so
            /// whichever one SignDirect reaches ends it with No_Sign_Cert.
            /// </summary>
            public override RSAParameters ExportParameters(bool includePrivateParameters) =>
                throw new SignException(NorvoVex.No_Sign_Cert);

            public override void ImportParameters(RSAParameters parameters) => throw new NotSupportedException();

            public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) =>
                throw new SignException(NorvoVex.No_Sign_Cert);

            public override byte[] DecryptValue(byte[] rgb) => throw new SignException(NorvoVex.No_Sign_Cert);
        }
    }
}
