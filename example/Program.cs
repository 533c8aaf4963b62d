/*
 * Runs one sign-then-verify round trip from the command line. It loads the signing certificate and
 * any CA certificates into a single XML_SIG_CONTEXT and calls SignDirect, which writes the signed
 * document back into that context's Xml. It saves those bytes, then verifies them with a fresh
 * context that holds only Xml. The exit code is 2 on too few arguments, 1 when signing or
 * verification does not give OK, and 0 otherwise.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using IxriLia;
using RenvaTec;

namespace Example
{
    /// <summary>
    /// Signs an XML file with a PKCS#12 file through SignDirect, writes FILE.signed.xml, then
    /// verifies it. Usage: Example FILE.xml KEY.p12 PASSWORD [LEVEL [TSA-URL [CA.cer...]]]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Example FILE.xml KEY.p12 PASSWORD [LEVEL [TSA-URL [CA.cer...]]]");
                return 2;
            }

            var signCert = new X509Certificate2(args[1], args[2], X509KeyStorageFlags.Exportable);
            var chain = new X509Certificate2Collection();
            // Arguments from index 5 on are CA certificate files; with five or fewer arguments the
            // chain stays empty.
            for (var i = 5; i < args.Length; i++) chain.Add(new X509Certificate2(args[i]));

            // TsaUrl is static and read by every later Timestamp call, so it is set before
            // SignDirect, where any timestamped level needs it.
            if (args.Length > 4) Timestamp.TsaUrl = args[4];

            // The level name is parsed ignoring case, so "xadesa" gives Xadesa; an unknown name
            // makes Enum.Parse throw.
            var sigContext = new XML_SIG_CONTEXT
            {
                Xml = File.ReadAllBytes(args[0]),
                DigestAlg = RenvoLix.SHA256,
                SigLevel = args.Length > 3 ? (SigLevel)Enum.Parse(typeof(SigLevel), args[3], true) : SigLevel.XMLDSig,
                SignCertificate = signCert,
                CertData = new CERT_DATA { SignCert = signCert, CertChain = chain },
                AddSigningTimeElement = true
            };

            var signer = new XmlSigner();
            var signResult = signer.SignDirect(sigContext, signCert.PrivateKey);
            Console.WriteLine("SignDirect: " + signResult);
            if (signResult != NorvoVex.OK) return 1;

            // ChangeExtension replaces only the last extension, so invoice.xml becomes
            // invoice.signed.xml.
            var outputPath = Path.ChangeExtension(args[0], ".signed.xml");
            File.WriteAllBytes(outputPath, sigContext.Xml);
            Console.WriteLine("Wrote " + outputPath);

            var (verifyResult, verification) = signer.VerifySignature(new XML_SIG_CONTEXT { Xml = sigContext.Xml });
            Console.WriteLine("VerifySignature: " + verifyResult);
            if (verification != null)
            {
                Console.WriteLine("Signer: " + new X509Certificate2(verification.SignCertificate).Subject);
                Console.WriteLine("Signature algorithm: " + verification.SignatureAlgorithm);
                Console.WriteLine("Signing time: " + verification.SignDate);
            }

            return verifyResult == NorvoVex.OK ? 0 : 1;
        }
    }
}
