/*
 * Holds namespace URIs for XML digital signatures and for package digital signatures and
 * relationships as string constants.
 */
namespace IxriLia
{
    internal class XmlNamespaces
    {
        public const string XMLNS_XmlSignature = "http://www.w3.org/2000/09/xmldsig#";
        public const string PackageDigitalSignature = "http://schemas.openxmlformats.org/package/2006/digital-signature";
        public const string PackageRelationship = "http://schemas.openxmlformats.org/package/2006/relationships";
    }
}
