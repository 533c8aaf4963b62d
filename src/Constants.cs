/*
 * Supplies shared XML signature constants: namespace URIs for XML-DSig, the ETSI 1.3.2 namespace,
 * SignedProperties and C14N, plus two lookup tables keyed by RenvoLix digest values.
 */
using System.Collections.Generic;
using RenvaTec;

namespace IxriLia
{
    public class Namespaces
    {
        public Namespaces()
        {
        }

        public const string etsiURI = "http://uri.etsi.org/01903/v1.3.2#";
        public const string xmldsigURI = "http://www.w3.org/2000/09/xmldsig#";
        public const string signedPropertiesURI = "http://uri.etsi.org/01903#SignedProperties";
        public const string canonicC14N_URI = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
    }
    public class Constants
    {
        public Constants()
        {
        }

        /// <summary>
        /// These static aliases take their values from the Namespaces constants, so changing a
        /// constant there also changes them.
        /// </summary>
        public static readonly string s_XMLNS_XmlSignature = Namespaces.xmldsigURI;
        public static readonly string s_XMLNS_ETSI_01903_v1_3_2 = Namespaces.etsiURI;

        /// <summary>
        /// Maps each of the four digests (SHA1, SHA256, SHA384, SHA512) to an RSA signature-method
        /// URI; indexing with any other RenvoLix value throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<RenvoLix, string> s_digest2sigalgorithmURI = new Dictionary<RenvoLix, string>()
        {
            {RenvoLix.SHA1, "http://www.w3.org/2000/09/xmldsig#rsa-sha1"},
            {RenvoLix.SHA256, "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256"},
            {RenvoLix.SHA384, "http://www.w3.org/2001/04/xmldsig-more#rsa-sha384"},
            {RenvoLix.SHA512, "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512"},
        };

        /// <summary>
        /// Gives the digest-method URI for the same four keys, so both tables must be extended
        /// together.
        /// </summary>
        public static Dictionary<RenvoLix, string> s_digest2digestURI = new Dictionary<RenvoLix, string>()
        {
            {RenvoLix.SHA1, "http://www.w3.org/2000/09/xmldsig#sha1"},
            {RenvoLix.SHA256, "http://www.w3.org/2001/04/xmlenc#sha256"},
            {RenvoLix.SHA384, "http://www.w3.org/2001/04/xmldsig-more#sha384"},
            {RenvoLix.SHA512, "http://www.w3.org/2001/04/xmlenc#sha512"},
        };
    }
}
