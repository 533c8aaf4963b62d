/*
 * Holds the content type strings for the signature origin, XML signature and certificate parts as
 * compile-time constants.
 */
namespace IxriLia
{
    internal static class ContentTypes
    {
        // Content types for parts added to the package
        public const string DigitalSignatureOriginPart = "application/vnd.openxmlformats-package.digital-signature-origin";
        public const string DigitalSignatureXmlSignaturePart = "application/vnd.openxmlformats-package.digital-signature-xmlsignature+xml";
        public const string DigitalSignatureCertificatePart = "application/vnd.openxmlformats-package.digital-signature-certificate";
    }
}
