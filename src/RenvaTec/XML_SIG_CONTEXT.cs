using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using IxriLia;

namespace RenvaTec
{
    /// <summary>
    /// What a signing or verification call works on; the calls write their output back into Xml
    /// and, for the two-phase flows, the hash to sign into Hash.
    /// </summary>
    public class XML_SIG_CONTEXT
    {
        public byte[] Xml { get; set; }
        public Encoding XmlEncoding { get; set; } = new UTF8Encoding(false);
        public bool PreserveWhitespace { get; set; }
        public RenvoLix DigestAlg { get; set; }
        public SigLevel SigLevel { get; set; }
        public CERT_DATA CertData { get; set; }
        public X509Certificate2 SignCertificate { get; set; }
        public string CanonicalizationMethod { get; set; } = Namespaces.canonicC14N_URI;
        public byte[] Hash { get; set; }
        public bool AddSigningTimeElement { get; set; }
    }

    /// <summary>
    /// The signing certificate and the CA certificates of its chain.
    /// </summary>
    public class CERT_DATA
    {
        public X509Certificate2 SignCert { get; set; }
        public X509Certificate2Collection CertChain { get; set; }
    }

    public class SignHashResult
    {
        public NorvoVex Result { get; set; }
        public byte[] SignedHash { get; set; }
    }

    public class VerificationResult
    {
        public byte[] SignCertificate { get; set; }
        public X509Chain SignCertificateChain { get; set; }
        public bool IsUnmodified { get; set; }
        public string SignatureAlgorithm { get; set; }
        public string DigestAlgorithm { get; set; }
        public string HashAlgorithm { get; set; }
        public DateTime? SignDate { get; set; }
    }
}
