/*
 * Builds XAdES qualifying properties for an XML digital signature, then extends the signed
 * XmlDocument with unsigned properties. CreateQualifiedPropertiesObject makes the Object holding
 * SignedProperties and an empty UnsignedProperties, and CreateQualifiedPropertiesReference makes
 * the Reference pointing at it. After signing, the instance methods edit the signed document in
 * place. AddTimestamp must come first, since it creates the UnsignedSignatureProperties that the
 * others only look up. AddCompleteCertificateRefs and AddCompleteCrlRefs then append digests of
 * certificates and CRLs, and AddSigAndRefsElement timestamps a hash over those parts.
 * AddCertificateAndCrlValues places the full encoded certificates and CRLs next to their refs.
 */
using RenvaTec;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace IxriLia
{
    /// <summary>
    /// An instance carries only the logger, and each instance method edits the XmlDocument it is
    /// given, so one instance can serve several documents.
    /// </summary>
    internal class Xades
    {
        /// <summary>
        /// Handed to each ChainAndCrl that the two CRL methods create; nothing else here uses it.
        /// </summary>
        private readonly ILogger _logger;

        public Xades(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        ///  Includes a timestamp in signature and creates UnsignedSignatureProperties element
        /// </summary>
        public void AddTimestamp(string url, XmlDocument xdoc)
        {
            // A fresh NameTable is enough because the ns and xd prefixes only serve the XPath
            // queries below. XPath matches by namespace URI, so they need not equal the prefixes
            // written in the document.
            var namespaceManager = new XmlNamespaceManager(new NameTable());

            namespaceManager.AddNamespace("ns", Constants.s_XMLNS_XmlSignature);
            namespaceManager.AddNamespace("xd", Constants.s_XMLNS_ETSI_01903_v1_3_2);

            // The document must already hold a SignatureValue and an UnsignedProperties element.
            // SelectSingleNode takes the first match in document order, and a missing one makes
            // the following calls throw.
            var signatureValueNode = xdoc.SelectSingleNode("//ns:SignatureValue", namespaceManager);

            // c14n(Signature.SignatureValue)
            var transform = new XmlDsigC14NTransform();
            // The hash is SHA-256 over the SignatureValue element as it stands in the document, with
            // the inclusive C14N that the CanonicalizationMethod below names. SHA-256 is fixed here
            // and does not follow the caller's digest choice.
            transform.LoadInput(signatureValueNode.SelectNodes("descendant-or-self::node()|descendant-or-self::*/@*"));
            var hash = transform.GetDigestedOutput(SHA256.Create());
            // The TSA at url is asked to stamp that hash. The response is stored below as base64
            // of its GetEncoded bytes.
            var timestampRes = Timestamp.GetResponse(hash, url);

            var unsignedPropertiesNode = xdoc.SelectSingleNode("//xd:UnsignedProperties", namespaceManager);

            // A new UnsignedSignatureProperties is appended on every call, so this method runs
            // once. It must run before the other Add methods, which look this element up rather
            // than create it.
            var unsignedSignatureProperties = xdoc.CreateElement("xd", "UnsignedSignatureProperties", Constants.s_XMLNS_ETSI_01903_v1_3_2);
            unsignedPropertiesNode.AppendChild(unsignedSignatureProperties);

            var signatureTimestamp = xdoc.CreateElement("xd", "SignatureTimeStamp", Constants.s_XMLNS_ETSI_01903_v1_3_2);

            XmlElement canonicalizationMethod = xdoc.CreateElement("CanonicalizationMethod", Constants.s_XMLNS_XmlSignature);
            // The Algorithm names the same inclusive C14N used to compute the stamped hash above,
            // so a verifier can repeat it.
            canonicalizationMethod.SetAttribute("Algorithm", Namespaces.canonicC14N_URI);
            signatureTimestamp.AppendChild(canonicalizationMethod);

            var encapsulatedTimeStamp = xdoc.CreateElement("xd", "EncapsulatedTimeStamp", Constants.s_XMLNS_ETSI_01903_v1_3_2);
            // InnerXml parses the text as markup, but base64 uses no XML-special characters, so it
            // ends up as plain text.
            encapsulatedTimeStamp.InnerXml = Convert.ToBase64String(timestampRes.GetEncoded());

            signatureTimestamp.AppendChild(encapsulatedTimeStamp);

            unsignedSignatureProperties.AppendChild(signatureTimestamp);
        }

        /// <summary>
        /// Includes the references of the certificate chain and the signing certificate
        /// in a CompleteCertificateRefs element of the UnsignedSignatureProperties.
        /// </summary>
        public void AddCompleteCertificateRefs(XmlDocument xdoc, CERT_DATA certData, RenvoLix digestAlg)
        {
            var namespaceManager = new XmlNamespaceManager(new NameTable());

            namespaceManager.AddNamespace("ns", Constants.s_XMLNS_XmlSignature);
            namespaceManager.AddNamespace("xd", Constants.s_XMLNS_ETSI_01903_v1_3_2);

            // Relies on the UnsignedSignatureProperties that AddTimestamp creates; without it the
            // AppendChild below throws.
            var unsignedSignaturePropertiesNode = xdoc.SelectSingleNode("//xd:UnsignedSignatureProperties", namespaceManager);

            var completeCertificateRefs = xdoc.CreateElement("xd", "CompleteCertificateRefs", Constants.s_XMLNS_ETSI_01903_v1_3_2);
            unsignedSignaturePropertiesNode.AppendChild(completeCertificateRefs);

            var CertRefs = xdoc.CreateElement("xd", "CertRefs", Constants.s_XMLNS_ETSI_01903_v1_3_2);
            completeCertificateRefs.AppendChild(CertRefs);

            // Chain
            var chainCertificates = new List<Org.BouncyCastle.X509.X509Certificate>();
            // The list holds the chain certificates in the order CertChain gives them, with the
            // signing certificate last. With two CA certificates there are three Cert entries, and
            // the signer's is the third.
            foreach (X509Certificate2 certificadoCaCert in certData.CertChain)
            {
                chainCertificates.Add(Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(certificadoCaCert));
            }
            chainCertificates.Add(Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(certData.SignCert));

            // Each certificate gets a Cert holding CertDigest (DigestMethod, DigestValue) and
            // IssuerSerial (X509IssuerName, X509SerialNumber), with the children in that order.
            foreach (Org.BouncyCastle.X509.X509Certificate chainCertificate in chainCertificates)
            {
                var cert = xdoc.CreateElement("xd", "Cert", Constants.s_XMLNS_ETSI_01903_v1_3_2);
                CertRefs.AppendChild(cert);

                var certDigest = xdoc.CreateElement("xd", "CertDigest", Constants.s_XMLNS_ETSI_01903_v1_3_2);
                cert.AppendChild(certDigest);

                var DigestMethod = xdoc.CreateElement("DigestMethod", Constants.s_XMLNS_XmlSignature);
                certDigest.AppendChild(DigestMethod);
                // The URI comes from s_digest2digestURI for the same digestAlg that selects the
                // hash below, so the named method and the computed digest agree.
                DigestMethod.SetAttribute("Algorithm", Constants.s_digest2digestURI[digestAlg]);

                var DigestValue = xdoc.CreateElement("DigestValue", Constants.s_XMLNS_XmlSignature);
                certDigest.AppendChild(DigestValue);

                // The BouncyCastle certificate is turned back into an X509Certificate2 to reach
                // RawData, the DER bytes that get hashed.
                var certificate = new X509Certificate2(Org.BouncyCastle.Security.DotNetUtilities.ToX509Certificate(chainCertificate));
                // digestAlg must be user provided
                var hash = (HashAlgorithm)CryptoConfig.CreateFromName(digestAlg.ToString());
                // CryptoConfig.CreateFromName receives the name of the digestAlg value, so that
                // name must be one CryptoConfig recognizes; for an unknown name it returns null.
                DigestValue.InnerXml = Convert.ToBase64String(hash.ComputeHash(certificate.RawData));

                var issuerSerial = xdoc.CreateElement("xd", "IssuerSerial", Constants.s_XMLNS_ETSI_01903_v1_3_2);
                cert.AppendChild(issuerSerial);

                var X509IssuerName = xdoc.CreateElement("X509IssuerName", Constants.s_XMLNS_XmlSignature);
                issuerSerial.AppendChild(X509IssuerName);
                // Issuer is the .NET string form of the issuer distinguished name.
                X509IssuerName.InnerText = certificate.Issuer;

                var x509Data = new KeyInfoX509Data(certificate);
                // The KeyInfoX509Data serves only to convert the serial number and is never added
                // to the document.
                x509Data.AddIssuerSerial(certificate.Issuer, certificate.GetSerialNumberString());

                var X509SerialNumber = xdoc.CreateElement("X509SerialNumber", Constants.s_XMLNS_XmlSignature);
                issuerSerial.AppendChild(X509SerialNumber);
                // X509SerialNumber gets the serial string that the KeyInfoX509Data entry holds:
                // AddIssuerSerial turns the hexadecimal GetSerialNumberString into a decimal integer.
                X509SerialNumber.InnerXml = ((X509IssuerSerial)x509Data.IssuerSerials[0]).SerialNumber;
            }
        }

        /// <summary>
        /// Includes the CRL lists of the chain
        /// </summary>
        public void AddCompleteCrlRefs(XmlDocument xdoc, X509Certificate2 xcer, RenvoLix digestAlg)
        {
            // CRLs are fetched for xcer through a new ChainAndCrl on each call.
            // AddCertificateAndCrlValues makes its own fetch, so the refs and the values come from
            // two separate calls.
            var chain = new ChainAndCrl(_logger);
            var chainCrl = chain.GetCRLs(Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(xcer));

            var namespaceManager = new XmlNamespaceManager(new NameTable());

            namespaceManager.AddNamespace("ns", Constants.s_XMLNS_XmlSignature);
            namespaceManager.AddNamespace("xd", Constants.s_XMLNS_ETSI_01903_v1_3_2);

            // Relies, like the certificate refs, on the UnsignedSignatureProperties from
            // AddTimestamp. CompleteRevocationRefs lands after whatever that element already
            // holds.
            var unsignedSignaturePropertiesNode = xdoc.SelectSingleNode("//xd:UnsignedSignatureProperties", namespaceManager);

            var completeRevocationRefs = xdoc.CreateElement("xd", "CompleteRevocationRefs", Constants.s_XMLNS_ETSI_01903_v1_3_2);
            unsignedSignaturePropertiesNode.AppendChild(completeRevocationRefs);

            var CRLRefs = xdoc.CreateElement("xd", "CRLRefs", Constants.s_XMLNS_ETSI_01903_v1_3_2);
            completeRevocationRefs.AppendChild(CRLRefs);

            // Each CRL yields one CRLRef made of a digest and an identifier of issuer and issue
            // time. An empty CRL list leaves CRLRefs empty.
            foreach (Org.BouncyCastle.X509.X509Crl crl in chainCrl)
            {
                var CRLRef = xdoc.CreateElement("xd", "CRLRef", Constants.s_XMLNS_ETSI_01903_v1_3_2);
                CRLRefs.AppendChild(CRLRef);

                var DigestAlgAndValue = xdoc.CreateElement("xd", "DigestAlgAndValue", Constants.s_XMLNS_ETSI_01903_v1_3_2);
                CRLRef.AppendChild(DigestAlgAndValue);

                var DigestMethod = xdoc.CreateElement("DigestMethod", Constants.s_XMLNS_XmlSignature);
                DigestAlgAndValue.AppendChild(DigestMethod);
                DigestMethod.SetAttribute("Algorithm", Constants.s_digest2digestURI[digestAlg]);

                var DigestValue = xdoc.CreateElement("DigestValue", Constants.s_XMLNS_XmlSignature);
                DigestAlgAndValue.AppendChild(DigestValue);

                // digestAlg must be user provided
                var hash = (HashAlgorithm)CryptoConfig.CreateFromName(digestAlg.ToString());
                // The digest covers the CRL's DER encoding, with the hash picked by digestAlg in
                // the same way as for the certificate refs.
                DigestValue.InnerXml = Convert.ToBase64String(hash.ComputeHash(crl.GetEncoded()));

                var CRLIdentifier = xdoc.CreateElement("xd", "CRLIdentifier", Constants.s_XMLNS_ETSI_01903_v1_3_2);
                CRLRef.AppendChild(CRLIdentifier);

                var Issuer = xdoc.CreateElement("xd", "Issuer", Constants.s_XMLNS_ETSI_01903_v1_3_2);
                CRLIdentifier.AppendChild(Issuer);
                // The text is the BouncyCastle string form of the CRL issuer name, not the .NET
                // form used for certificate issuers.
                Issuer.InnerText = $"{crl.IssuerDN}";

                var IssueTime = xdoc.CreateElement("xd", "IssueTime", Constants.s_XMLNS_ETSI_01903_v1_3_2);
                CRLIdentifier.AppendChild(IssueTime);
                // ThisUpdate is written to the second. The Z is copied as a literal character by
                // this format string and does not convert the time zone.
                IssueTime.InnerXml = crl.ThisUpdate.ToString("yyyy-MM-dd'T'HH:mm:ssZ");
            }
        }

        /// <summary>
        /// Includes the SigAndRefs into xdoc, the canonicalized SingatureValue element (with the namespaces in scope),<br/>
        /// the canonicalized SignatureTimeStamp element, if included (with the namespaces in scope),<br/>
        /// the canonicalized CompleteCertificateRefs element and the canonicalized Complete Revocation Refs element.<br/>
        /// IMPORTANT: What is added is the Unsigned Sign and Refs Properties, not the Unsigned Properties.<br/>
        /// Finally adds Sign and Refs element including the timestamp. (Step 4.3.3 Unsigned Properties)
        /// </summary>
        public void AddSigAndRefsElement(XmlDocument xdoc, X509Certificate2 xcer, string hashAlgURI, string tsaUrl)
        {
            // Each Canon_ string stays empty when its element is missing, and then it adds nothing
            // to the hashed text.
            string SigandRefs = string.Empty;
            string Canon_SV = string.Empty;
            string Canon_TS = string.Empty;
            string Canon_CCRefs = string.Empty;
            string Canon_CRLrefs = string.Empty;

            // Collects the prefixed namespace declarations on the document element so each rebuilt
            // fragment below carries them, as they are in scope for the real elements.
            var rootNamespaces = new List<string>();

            // doc_aux and transformAux are reused for all four parts. Each LoadXml replaces the
            // earlier content, and each LoadInput replaces the earlier input.
            var doc_aux = new XmlDocument();
            var transformAux = new XmlDsigC14NTransform();

            //  Getting parent namespaces
            for (var i = 0; i < xdoc.DocumentElement.Attributes.Count; i++)
            {
                // Skips the plain xmlns, since each fragment sets its own default namespace, and
                // keeps any attribute whose name contains xmlns. For example, xmlns:pkg becomes an
                // entry of the form ' xmlns:pkg="value"'.
                if (!xdoc.DocumentElement.Attributes[i].Name.Equals("xmlns") && xdoc.DocumentElement.Attributes[i].Name.Contains("xmlns"))
                {
                    rootNamespaces.Add(" " + xdoc.DocumentElement.Attributes[i].Name + "=\"" + xdoc.DocumentElement.Attributes[i].Value + "\"");
                }
            }
            // Sorting gives the declarations a fixed order in the fragment text; C14N also orders
            // namespace declarations in its output.
            rootNamespaces.Sort();

            // c14n(Signature.SignatureValue)
            var element = (XmlElement)xdoc.GetElementsByTagName("SignatureValue", Constants.s_XMLNS_XmlSignature)[0];
            if (element != null)
            {
                var fragment = "<SignatureValue xmlns=\"http://www.w3.org/2000/09/xmldsig#\"";
                for (var i = 0; i < rootNamespaces.Count; i++)
                {
                    fragment += rootNamespaces[i];
                }
                // Only the value of the first child, the base64 text, is copied, so the canonical
                // form holds the element name, the namespaces and that text.
                fragment += ">" + element.ChildNodes[0].Value + "</SignatureValue>";

                doc_aux.LoadXml(fragment);

                transformAux.LoadInput(doc_aux);
                // GetOutput gives a Stream of the canonical bytes, which is read whole as text;
                // disposing the reader also closes that stream.
                var s = (Stream)transformAux.GetOutput();
                using (var sr = new StreamReader(s))
                {
                    Canon_SV = sr.ReadToEnd();
                }
            }

            // c14n(Signature.[...].UnsignedProperties.UnsignedSignatureProperties.SignatureTimeStamp)
            element = (XmlElement)xdoc.GetElementsByTagName("SignatureTimeStamp", Constants.s_XMLNS_ETSI_01903_v1_3_2)[0];
            if (element != null)
            {
                var fragment = "<xd:SignatureTimeStamp xmlns=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:xd=\"http://uri.etsi.org/01903/v1.3.2#\"";
                for (var i = 0; i < rootNamespaces.Count; i++)
                {
                    fragment += rootNamespaces[i];
                }
                // The fragment repeats the element's name, its children and the namespaces in scope
                // where it stands: the Signature's default namespace and the xd prefix.
                fragment += ">" + element.InnerXml + "</xd:SignatureTimeStamp>";

                doc_aux.LoadXml(fragment);

                transformAux.LoadInput(doc_aux);
                var s = (Stream)transformAux.GetOutput();
                using (var sr = new StreamReader(s))
                {
                    Canon_TS = sr.ReadToEnd();
                }
            }

            // c14n(Signature.[...].UnsignedProperties.UnsignedSignatureProperties.CompleteCertificateRefs)
            element = (XmlElement)xdoc.GetElementsByTagName("CompleteCertificateRefs", Constants.s_XMLNS_ETSI_01903_v1_3_2)[0];
            if (element != null)
            {
                var fragment = "<xd:CompleteCertificateRefs xmlns=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:xd=\"http://uri.etsi.org/01903/v1.3.2#\"";
                for (var i = 0; i < rootNamespaces.Count; i++)
                {
                    fragment += rootNamespaces[i];
                }
                // Only the first child's markup is taken. AddCompleteCertificateRefs gives
                // CompleteCertificateRefs a single child, CertRefs, so that is its whole content.
                fragment += ">" + element.ChildNodes[0].OuterXml + "</xd:CompleteCertificateRefs>";

                doc_aux.LoadXml(fragment);

                transformAux.LoadInput(doc_aux);
                var s = (Stream)transformAux.GetOutput();
                using (var sr = new StreamReader(s))
                {
                    Canon_CCRefs = sr.ReadToEnd();
                }
            }

            // c14n(Signature.[...].UnsignedProperties.UnsignedSignatureProperties.CompleteRevocationRefs)
            element = (XmlElement)xdoc.GetElementsByTagName("CompleteRevocationRefs", Constants.s_XMLNS_ETSI_01903_v1_3_2)[0];
            if (element != null)
            {
                var fragment = "<xd:CompleteRevocationRefs xmlns=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:xd=\"http://uri.etsi.org/01903/v1.3.2#\"";
                for (var i = 0; i < rootNamespaces.Count; i++)
                {
                    fragment += rootNamespaces[i];
                }
                // Takes the whole inner markup, which from AddCompleteCrlRefs is the CRLRefs
                // element with its CRLRef children.
                fragment += ">" + element.InnerXml + "</xd:CompleteRevocationRefs>";

                doc_aux.LoadXml(fragment);
                transformAux.LoadInput(doc_aux);
                var s = (Stream)transformAux.GetOutput();
                using (var sr = new StreamReader(s))
                {
                    Canon_CRLrefs = sr.ReadToEnd();
                }
            }

            // All
            SigandRefs = Canon_SV + Canon_TS + Canon_CCRefs + Canon_CRLrefs;

            // The hashed text is the four canonical parts joined as signature value, signature
            // timestamp, certificate refs, revocation refs. Any other order gives a different
            // hash.
            var encoder = new UTF8Encoding();
            // The hash is SHA-256 over the UTF-8 bytes that C14N gives. The hashAlgURI parameter
            // does not take part.
            var hash = SHA256.Create().ComputeHash(encoder.GetBytes(SigandRefs));
            // The hash goes to the TSA at tsaUrl, and the response is stored below in the same way
            // as in AddTimestamp.
            var timestampRes = Timestamp.GetResponse(hash, tsaUrl);

            var namespaceManager = new XmlNamespaceManager(new NameTable());

            namespaceManager.AddNamespace("ns", Constants.s_XMLNS_XmlSignature);
            namespaceManager.AddNamespace("xd", Constants.s_XMLNS_ETSI_01903_v1_3_2);

            // UnsignedSignatureProperties must already exist.
            var unsignedSignaturePropertiesNode = xdoc.SelectSingleNode("//xd:UnsignedSignatureProperties", namespaceManager);

            // Appended after all present children, so it follows the refs it covers. Calling this
            // method again adds a second SigAndRefsTimeStamp.
            var sigAndRefsTimeStamp = xdoc.CreateElement("xd", "SigAndRefsTimeStamp", Constants.s_XMLNS_ETSI_01903_v1_3_2);
            unsignedSignaturePropertiesNode.AppendChild(sigAndRefsTimeStamp);

            XmlElement canonicalizationMethod = xdoc.CreateElement("CanonicalizationMethod", Constants.s_XMLNS_XmlSignature);
            sigAndRefsTimeStamp.AppendChild(canonicalizationMethod);
            // Names inclusive C14N, the form used to build each part of the hashed text.
            canonicalizationMethod.SetAttribute("Algorithm", Namespaces.canonicC14N_URI);

            var encapsulatedTimeStamp = xdoc.CreateElement("xd", "EncapsulatedTimeStamp", Constants.s_XMLNS_ETSI_01903_v1_3_2);
            sigAndRefsTimeStamp.AppendChild(encapsulatedTimeStamp);
            encapsulatedTimeStamp.InnerXml = Convert.ToBase64String(timestampRes.GetEncoded());
        }

        /// <summary>
        /// Includes CRL and CERT values, has to be included after the timestamp.
        /// </summary>
        /// <param name="certData">cert data</param>
        public void AddCertificateAndCrlValues(XmlDocument xdoc, CERT_DATA certData, string hashAlgURI)
        {
            // Chain
            var chainCertificates = new List<Org.BouncyCastle.X509.X509Certificate>();
            // Same order as in AddCompleteCertificateRefs, chain first and signing certificate
            // last. For the same certData the values therefore line up one for one with the Cert
            // refs.
            foreach (X509Certificate2 certificadoCaCert in certData.CertChain)
            {
                chainCertificates.Add(Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(certificadoCaCert));
            }
            chainCertificates.Add(Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(certData.SignCert));

            var chain = new ChainAndCrl(_logger);
            // CRLs are fetched for the signing certificate only.
            var chainCrl = chain.GetCRLs(Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(certData.SignCert));

            var namespaceManager = new XmlNamespaceManager(new NameTable());

            namespaceManager.AddNamespace("ns", Constants.s_XMLNS_XmlSignature);
            namespaceManager.AddNamespace("xd", Constants.s_XMLNS_ETSI_01903_v1_3_2);

            var unsignedSignaturePropertiesNode = xdoc.SelectSingleNode("//xd:UnsignedSignatureProperties", namespaceManager);
            // CertificateValues goes right after CompleteCertificateRefs. If that element is
            // absent, InsertAfter with a null reference node puts it first among the children.
            var completeCertificateRefsNode = xdoc.SelectSingleNode("//xd:CompleteCertificateRefs", namespaceManager);
            var certificateValues = xdoc.CreateElement("xd", "CertificateValues", Constants.s_XMLNS_ETSI_01903_v1_3_2);

            // Add Certificate Values
            unsignedSignaturePropertiesNode.InsertAfter(certificateValues, completeCertificateRefsNode);

            foreach (Org.BouncyCastle.X509.X509Certificate chainCertificate in chainCertificates)
            {
                var encapsulatedX509Certificate = xdoc.CreateElement("xd", "EncapsulatedX509Certificate", Constants.s_XMLNS_ETSI_01903_v1_3_2);
                certificateValues.AppendChild(encapsulatedX509Certificate);
                // Cert
                encapsulatedX509Certificate.InnerXml = Convert.ToBase64String(chainCertificate.GetEncoded());
            }

            // Add Revcation Values
            var completeRevocationRefsNode = xdoc.SelectSingleNode("//xd:CompleteRevocationRefs", namespaceManager);
            var revocationValues = xdoc.CreateElement("xd", "RevocationValues", Constants.s_XMLNS_ETSI_01903_v1_3_2);

            // Placed right after CompleteRevocationRefs, with the same null case. After the other
            // methods, the children read SignatureTimeStamp, CompleteCertificateRefs,
            // CertificateValues, CompleteRevocationRefs, RevocationValues, and then
            // SigAndRefsTimeStamp if it was already added.
            unsignedSignaturePropertiesNode.InsertAfter(revocationValues, completeRevocationRefsNode);

            var cRLValues = xdoc.CreateElement("xd", "CRLValues", Constants.s_XMLNS_ETSI_01903_v1_3_2);
            revocationValues.AppendChild(cRLValues);

            // An empty CRL list leaves CRLValues empty.
            foreach (Org.BouncyCastle.X509.X509Crl crl in chainCrl)
            {
                var encapsulatedCrlValue = xdoc.CreateElement("xd", "EncapsulatedCRLValue", Constants.s_XMLNS_ETSI_01903_v1_3_2);
                cRLValues.AppendChild(encapsulatedCrlValue);
                // Crl
                encapsulatedCrlValue.InnerXml = Convert.ToBase64String(crl.GetEncoded());
            }
        }

        /// <summary>
        /// Returns the signature qualifying properties reference
        /// <br/>
        /// &lt;Reference Type="http://uri.etsi.org/01903#SignedProperties" URI="#idSignedPropertiesObject"&gt;<br/>
        ///  &lt;Transforms&gt;...&lt;/Transforms&gt;<br/>
        ///  &lt;DigestMethod&gt;...&lt;/DigestMethod&gt;<br/>
        ///  &lt;DigestValue&gt;...&lt;/DigestValue&gt;<br/>
        ///&lt;/Reference&gt;
        /// </summary>
        public static Reference CreateQualifiedPropertiesReference()
        {
            // The URI points at the Id that CreateQualifiedPropertiesObject gives its DataObject,
            // so this reference's digest covers that whole Object. No DigestMethod is set here.
            var qualifyingPropertiesReference = new Reference("#idSignedPropertiesObject")
            {
                Type = Namespaces.signedPropertiesURI
            };

            // Inclusive C14N is the only transform, the same form named in the timestamp elements.
            qualifyingPropertiesReference.AddTransform(new XmlDsigC14NTransform());
            return qualifyingPropertiesReference;
        }

        /// <summary>
        /// Returns an Object as a DataObject from Object string. Object contains QualifyingProperties and SignedProperties
        /// </summary>
        public static DataObject CreateQualifiedPropertiesObject(X509Certificate2 xcer, RenvoLix digestAlg)
        {
            // Built in a standalone XmlDocument; DataObject.LoadXml takes the element from it, so
            // nothing here touches the document being signed.
            var doc = new XmlDocument();

            // Creating QualifyingProperties
            XmlElement qualifyingProperties = doc.CreateElement("xd", "QualifyingProperties", Constants.s_XMLNS_ETSI_01903_v1_3_2);
            // Target refers to a Signature element whose Id is idPackageSignature.
            qualifyingProperties.SetAttribute("Target", "#idPackageSignature");

            // Creating SignedProperties
            XmlElement signedProperties = doc.CreateElement("xd", "SignedProperties", Constants.s_XMLNS_ETSI_01903_v1_3_2);
            signedProperties.SetAttribute("Id", "idSignedProperties");

            // Creating SignedSignatureProperties
            XmlElement signedSignatureProperties = doc.CreateElement("xd", "SignedSignatureProperties", Constants.s_XMLNS_ETSI_01903_v1_3_2);

            // SigningTime
            XmlElement signingTime = doc.CreateElement("xd", "SigningTime", Constants.s_XMLNS_ETSI_01903_v1_3_2);
            // SigningTime is the current UTC time to the second, so the literal Z matches the
            // value.
            signingTime.InnerXml = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ssZ");
            signedSignatureProperties.AppendChild(signingTime);

            // SigningCertificate
            XmlElement signingCertificate = doc.CreateElement("xd", "SigningCertificate", Constants.s_XMLNS_ETSI_01903_v1_3_2);

            XmlElement cert = doc.CreateElement("xd", "Cert", Constants.s_XMLNS_ETSI_01903_v1_3_2);
            XmlElement certDigest = doc.CreateElement("xd", "CertDigest", Constants.s_XMLNS_ETSI_01903_v1_3_2);

            XmlElement DigestMethod = doc.CreateElement("DigestMethod", Constants.s_XMLNS_XmlSignature);
            DigestMethod.SetAttribute("Algorithm", Constants.s_digest2digestURI[digestAlg]);

            XmlElement DigestValue = doc.CreateElement("DigestValue", Constants.s_XMLNS_XmlSignature);
            // The signing certificate digest uses digestAlg through CryptoConfig, as the cert refs
            // do, and pairs with the URI set above.
            var hash = (HashAlgorithm)CryptoConfig.CreateFromName(digestAlg.ToString());
            DigestValue.InnerXml = Convert.ToBase64String(hash.ComputeHash(xcer.RawData));

            certDigest.AppendChild(DigestMethod);
            certDigest.AppendChild(DigestValue);
            cert.AppendChild(certDigest);

            var issuerSerial = doc.CreateElement("xd", "IssuerSerial", Constants.s_XMLNS_ETSI_01903_v1_3_2);
            XmlElement X509IssuerName = doc.CreateElement("X509IssuerName", Constants.s_XMLNS_XmlSignature);
            X509IssuerName.InnerText = xcer.Issuer;
            issuerSerial.AppendChild(X509IssuerName);

            var x509Data = new KeyInfoX509Data(xcer);
            // As in AddCompleteCertificateRefs, this serves only to turn the serial into the
            // decimal string read back below.
            x509Data.AddIssuerSerial(xcer.Issuer, xcer.GetSerialNumberString());

            XmlElement X509SerialNumber = doc.CreateElement("X509SerialNumber", Constants.s_XMLNS_XmlSignature);
            X509SerialNumber.InnerXml = ((X509IssuerSerial)x509Data.IssuerSerials[0]).SerialNumber;
            issuerSerial.AppendChild(X509SerialNumber);

            cert.AppendChild(issuerSerial);

            signingCertificate.AppendChild(cert);
            signedSignatureProperties.AppendChild(signingCertificate);

            // SignaturePolicyIdentifier
            XmlElement SignaturePolicyIdentifier = doc.CreateElement("xd", "SignaturePolicyIdentifier", Constants.s_XMLNS_ETSI_01903_v1_3_2);
            // An empty SignaturePolicyImplied states that no explicit signature policy is
            // identified.
            XmlElement SignaturePolicyImplied = doc.CreateElement("xd", "SignaturePolicyImplied", Constants.s_XMLNS_ETSI_01903_v1_3_2);
            SignaturePolicyIdentifier.AppendChild(SignaturePolicyImplied);
            signedSignatureProperties.AppendChild(SignaturePolicyIdentifier);

            signedProperties.AppendChild(signedSignatureProperties);
            qualifyingProperties.AppendChild(signedProperties);

            // UnsignedProperties
            XmlElement unsignedProperties = doc.CreateElement("xd", "UnsignedProperties", Constants.s_XMLNS_ETSI_01903_v1_3_2);
            // UnsignedProperties starts empty; after signing, AddTimestamp finds it in the signed
            // document and fills it.
            qualifyingProperties.AppendChild(unsignedProperties);

            // The Object wrapper has no namespace of its own, and DataObject.LoadXml reads its
            // child nodes as the object's data.
            XmlElement objetoxml = doc.CreateElement("Object");
            objetoxml.AppendChild(qualifyingProperties);

            var oDataObject = new DataObject();
            oDataObject.LoadXml(objetoxml);
            // The Id is set after LoadXml because LoadXml takes Id from the wrapper, which has
            // none; an Id set earlier would be lost.
            oDataObject.Id = "idSignedPropertiesObject";

            return oDataObject;
        }
    }
}
