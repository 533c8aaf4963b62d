using System.Security.Cryptography.Xml;
using System.Xml;

namespace IxriLia
{
    /// <summary>
    /// The SignedXml that the signing calls build their signatures with.
    /// </summary>
    internal class ExtendedSignedXml : SignedXml
    {
        public ExtendedSignedXml(XmlDocument document) : base(document)
        {
        }
    }
}
