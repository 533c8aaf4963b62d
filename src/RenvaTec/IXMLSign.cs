using System;
using System.Security.Cryptography;

namespace RenvaTec
{
    /// <summary>
    /// Signs and verifies XML documents: directly with the caller's key, in two phases around an
    /// outside signer, or through a callback that signs a prepared hash.
    /// </summary>
    public interface IXMLSign
    {
        NorvoVex PrepareSignature(XML_SIG_CONTEXT sigContext);

        NorvoVex PrepareMechesSignature(byte[] fileContent, string filename, string extension,
            XML_SIG_CONTEXT sigContext);

        NorvoVex SetSignature(XML_SIG_CONTEXT sigContext);

        NorvoVex SignDirect(XML_SIG_CONTEXT sigContext, AsymmetricAlgorithm signAlgorithm);

        NorvoVex SignForeclosure(XML_SIG_CONTEXT sigContext,
            Func<byte[], SignHashResult> signHashMethod, out byte[] outputXmlBytes);

        (NorvoVex, VerificationResult) VerifySignature(XML_SIG_CONTEXT sigContext);
    }
}
