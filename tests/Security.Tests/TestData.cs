using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Security.Cryptography.Xml;

namespace Security.Tests
{
    /// <summary>
    /// The test certificates in tests/data (made with openssl for the tests) and small readers of signed output.
    /// </summary>
    internal static class TestData
    {
        public static string PathOf(string name) =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);

        /// <summary>A signer issued by the test CA, whose CRL distribution point is the stand-in's.</summary>
        public static X509Certificate2 Signer() =>
            new X509Certificate2(PathOf("signer.p12"), "test", X509KeyStorageFlags.Exportable);

        /// <summary>A self-signed signer without a CRL distribution point.</summary>
        public static X509Certificate2 PlainSigner() =>
            new X509Certificate2(PathOf("plain.p12"), "test", X509KeyStorageFlags.Exportable);

        public static X509Certificate2 Ca() => new X509Certificate2(PathOf("ca.cer"));

        public static byte[] Invoice() =>
            Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Invoice xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\n  <Number>42</Number>\n  <Customer>ACME</Customer>\n</Invoice>");

        public static XmlDocument Load(byte[] xml, Encoding encoding = null)
        {
            var doc = new XmlDocument();
            doc.LoadXml((encoding ?? Encoding.UTF8).GetString(xml));
            return doc;
        }

        public static XmlNamespaceManager Namespaces(XmlDocument doc)
        {
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            ns.AddNamespace("xd", "http://uri.etsi.org/01903/v1.3.2#");
            ns.AddNamespace("gov", "http://www.gov.il/xmldigsig/v_1_0_0");
            return ns;
        }
    }
}
