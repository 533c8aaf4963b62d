/*
 * Creates and checks XML digital signatures (enveloped XMLDSig, optionally with XAdES properties)
 * and passes documents in and out as bytes through an XML_SIG_CONTEXT. PrepareSignature and
 * PrepareMechesSignature sign with a temporary certificate from resources, then store the document
 * in sigContext.Xml and a digest of its SignedInfo in sigContext.Hash. SetSignature reads that
 * document back, puts in the real certificate and writes sigContext.Hash as the SignatureValue.
 * SignDirect signs in one pass with a caller-supplied key, and SignForeclosure has a callback sign
 * the SignedInfo digest. VerifySignature checks the first Signature and takes its certificate
 * chain from a process-wide cache keyed by thumbprint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using RenvaTec;
using RenvaTec.Exceptions;
using IxriLia.Properties;
using Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace IxriLia
{
    /// <summary>
    /// Each public method reports its outcome as a NorvoVex value instead of throwing for the
    /// failures it anticipates. Every public method except SignForeclosure reads and writes
    /// sigContext.Xml in sigContext.XmlEncoding.
    /// </summary>
    public class XmlSigner : IXMLSign
    {
        /// <summary>
        /// MemoryCache.Default is shared by the whole process, so every XmlSigner instance sees the
        /// same chains. Keys are certificate thumbprints and values are built X509Chain objects;
        /// GetChain takes a lock on this field around every read and write.
        /// </summary>
        private static readonly MemoryCache m_cache = MemoryCache.Default;

        private readonly ILogger _logger;

        /// <summary>
        /// A null logger is replaced with NoLogger, so the rest of the class logs without null
        /// checks.
        /// </summary>
        public XmlSigner(ILogger logger = null)
        {
            _logger = logger ?? new NoLogger();

            // Registers the rsa-sha256 signature URI in the global CryptoConfig table, so
            // SignedXml can resolve a SignatureMethod with that URI when computing or checking.
            // This runs on every construction, and it also lets SignForeclosure rewrite its
            // SignatureMethod to that URI.
            CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription),
                "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
        }

        /// <summary>
        /// Returns a built chain for the certificate, reusing a cached one when its thumbprint was
        /// seen within the sliding hour. A cache hit returns the same X509Chain object, with the
        /// status and VerificationTime from when it was first built.
        /// </summary>
        private X509Chain GetChain(X509Certificate2 signingCert)
        {
            X509Chain chain;

            // Checking and adding under one lock stops two threads with the same thumbprint from
            // both building a chain and racing on Add, which does not replace an existing entry.
            lock (m_cache)
            {
                if (m_cache.Contains(signingCert.Thumbprint))
                {
                    _logger.LogDebug("Chain validation cached");
                    chain = (X509Chain)m_cache[signingCert.Thumbprint];
                }
                else
                {
                    _logger.LogDebug("Creating new chain validation");
                    chain = X509Chain.Create();

                    // Revocation is checked only against locally available data, and only for the
                    // end certificate. AllFlags sets every ignore flag in the policy.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;
                    chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EndCertificateOnly;
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
                    chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(4);
                    // Because the expiration is sliding, an entry that is read at least once an
                    // hour stays cached and keeps this verification time from its first build.
                    chain.ChainPolicy.VerificationTime = DateTime.Now;
                    // The boolean result of Build is discarded; callers get the chain object
                    // itself and read its elements and status from it.
                    chain.Build(signingCert);

                    m_cache.Add(new CacheItem(signingCert.Thumbprint, chain), new CacheItemPolicy
                    {
                        SlidingExpiration = TimeSpan.FromHours(1)
                    });
                }
            }

            return chain;
        }

        /// <summary>
        /// Parses sigContext.Xml into a document, or returns Xml_Load_Error with a null document
        /// when any exception occurs during decoding or parsing.
        /// </summary>
        private (NorvoVex Result, XmlDocument Document) LoadXml(XML_SIG_CONTEXT sigContext)
        {
            var xmlDoc = new XmlDocument
            {
                XmlResolver = null, PreserveWhitespace = sigContext.PreserveWhitespace
            };
            try
            {
                // The bytes are first decoded to a string with XmlEncoding, so that setting
                // decides how the text is decoded. The XmlReader prohibits DTDs and has no
                // resolver, so input with a DOCTYPE fails to load.
                using (var sr = new StringReader(sigContext.XmlEncoding.GetString(sigContext.Xml)))
                using (var reader = XmlReader.Create(sr, new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                })
                )
                {
                    xmlDoc.Load(reader);
                    return (NorvoVex.OK, xmlDoc);
                }
            }
            catch (Exception e)
            {
                this._logger.LogError(e, "LoadXml, exception...");
            }
            return (NorvoVex.Xml_Load_Error, null);
        }

        /// <summary>
        /// True for NT version 5.2 and later. Examples: 5.1 gives false, 5.2 gives true, and 6.1
        /// gives true through the Major &gt;= 6 branch.
        /// </summary>
        private static bool IsWin2003OrHigher()
        {
            var os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && (os.Version.Major >= 6 ||
                                                         os.Version.Major >= 5 && os.Version.Minor >= 2);
        }

        /// <summary>
        /// Loads the bundled PFX into the machine key set as exportable and returns it, or returns
        /// null after logging any failure. Callers turn that null into No_Sign_Cert.
        /// </summary>
        private X509Certificate2 GetTempCertificate()
        {
            this._logger.LogDebug("GetTempCertificate, loading temporary certificate");
            try
            {
                var signingCert = new X509Certificate2(Resources.syraropdf, "1234",
                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);
                this._logger.LogDebug("Temporary certificate loaded, {subjectDN}", signingCert.Subject);
                // Outside Windows (Mono) the key can't be reopened by container name; as loaded it signs SHA-256 already.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return signingCert;

                // The new provider opens this same machine key container, so the container name
                // has to be read before the key is moved.
                var keyContainerName = ((RSACryptoServiceProvider)signingCert.PrivateKey).CspKeyContainerInfo.KeyContainerName;


                byte[] privateKeyExport;
                try
                {
                    // Exporting the private key needs the Exportable flag set when the PFX was
                    // loaded. A failure here becomes an ApplicationException, which the outer
                    // catch logs before returning null.
                    privateKeyExport = ((RSACryptoServiceProvider)signingCert.PrivateKey).ExportCspBlob(true);
                }
                catch (Exception e)
                {
                    this._logger.LogError(e, "Failed to export CSP blob");
                    throw new ApplicationException("Private key fails to export");
                }

                // The provider name depends on IsWin2003OrHigher: NT 5.2 and later get the plain
                // enhanced RSA/AES provider name, and earlier systems get the prototype name.
                var cspParams = new CspParameters(24);
                if (IsWin2003OrHigher())
                    cspParams.ProviderName = "Microsoft Enhanced RSA and AES Cryptographic Provider";
                else
                    cspParams.ProviderName = "Microsoft Enhanced RSA and AES Cryptographic Provider (Prototype)";
                cspParams.KeyNumber = (int)KeyNumber.Exchange;
                cspParams.KeyContainerName = keyContainerName;
                // UseExistingKey makes the constructor fail if the container does not exist.
                // UseMachineKeyStore matches the MachineKeySet flag used when loading the PFX.
                cspParams.Flags = CspProviderFlags.UseExistingKey | CspProviderFlags.UseMachineKeyStore;

                var cspProvider = new RSACryptoServiceProvider(cspParams);
                this._logger.LogDebug("Import csp blob with new provider type");
                // After the import, the provider is assigned back to the certificate, so every
                // later tempCert.PrivateKey returns this provider instead of the one from the
                // original load.
                cspProvider.ImportCspBlob(privateKeyExport);
                signingCert.PrivateKey = cspProvider;

                return signingCert;
            }
            catch (Exception e)
            {
                // Logged with event id 20 and an empty message; execution then falls through to
                // return null.
                this._logger.LogError(20, e, "");
            }

            return null;
        }

        /// <summary>
        /// Takes the bytes of a root element that already holds a computed Signature and re-signs
        /// that Signature with the XAdES signed-properties reference swapped in. It returns only
        /// the Signature element, plus any unsigned XAdES properties that SigLevel calls for,
        /// encoded with XmlEncoding. Callers splice the result back into their own document.
        /// </summary>
        private byte[] AddXadesInformation(byte[] xmlBytes, XML_SIG_CONTEXT sigContext, AsymmetricAlgorithm signingKey)
        {
            var xmlDoc = new XmlDocument
            {
                XmlResolver = null,
                PreserveWhitespace = sigContext.PreserveWhitespace
            };
            try
            {
                xmlDoc.LoadXml(sigContext.XmlEncoding.GetString(xmlBytes));
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, "");
            }


            var nsManager = new XmlNamespaceManager(new NameTable());
            nsManager.AddNamespace("ns", SignedXml.XmlDsigNamespaceUrl);
            // Both XPath lookups take the first Signature anywhere in the document that is in the
            // XMLDSig namespace.
            var signInfoNode = xmlDoc.SelectSingleNode("//ns:Signature/ns:SignedInfo", nsManager) as XmlElement;

            var signedXml = new ExtendedSignedXml(xmlDoc);
            var sigNode = xmlDoc.SelectSingleNode("//ns:Signature", nsManager) as XmlElement;

            // set signed info and load signature
            signedXml.SignedInfo.LoadXml(signInfoNode);
            signedXml.LoadXml(sigNode);

            // The indexer throws KeyNotFoundException if DigestAlg has no entry in the map.
            var digestURI = Constants.s_digest2digestURI[sigContext.DigestAlg];


            if (sigContext.SigLevel >= SigLevel.Xades)
            {
                // Only the first reference with URI #idSignedPropertiesObject is removed. The
                // break matters because removing from the collection while indexing through it
                // would shift the later entries.
                for (var i = 0; i < signedXml.SignedInfo.References.Count; i++)
                {
                    if (!(signedXml.SignedInfo.References[i] is Reference reference) ||
                        reference.Uri != "#idSignedPropertiesObject") continue;
                    signedXml.SignedInfo.References.Remove(reference);
                    break;
                }

                // The replacement reference points at the element with Id idSignedProperties, is
                // typed as signed properties, uses the same digest URI as the document reference,
                // and is canonicalized with inclusive C14N.
                var xadesReference = new Reference("#idSignedProperties")
                {
                    Type = Namespaces.signedPropertiesURI,
                    DigestMethod = digestURI
                };
                xadesReference.AddTransform(new XmlDsigC14NTransform());

                signedXml.SignedInfo.AddReference(xadesReference);
            }

            // sign
            signedXml.SigningKey = signingKey;

            // ReSharper disable once AssignNullToNotNullAttribute
            signedXml.SignedInfo.SignatureMethod = Constants.s_digest2sigalgorithmURI[sigContext.DigestAlg];
            // The new digest of the signed-properties reference and the new SignatureValue are
            // both produced here with signingKey.
            signedXml.ComputeSignature();

            var outputXmlDocument = new XmlDocument
            {
                PreserveWhitespace = false
            };
            // The output document's root is the Signature element alone; PreserveWhitespace is
            // false in this document.
            outputXmlDocument.LoadXml(signedXml.GetXml().OuterXml);
            // The Xades steps canonicalize parts of the Signature, so it carries the prefixed
            // namespaces that it inherits from the document's root element.
            foreach (XmlAttribute attribute in xmlDoc.DocumentElement.Attributes)
            {
                // Only prefixed declarations such as xmlns:x are copied. A default xmlns attribute
                // has an empty Prefix, so it is not copied.
                if (attribute.Prefix == "xmlns")
                    outputXmlDocument.DocumentElement.SetAttribute(attribute.Name, attribute.Value);
            }


            // The levels nest, so each higher SigLevel adds its own parts on top of the lower
            // ones. For example, Xadesa adds the timestamp, certificate refs, CRL refs and
            // SigAndRefs, but not the certificate and CRL values that Xadesal adds.
            if (sigContext.SigLevel >= SigLevel.Xadess)
            {
                var xades = new Xades(this._logger);
                xades.AddTimestamp("", outputXmlDocument);
                if (sigContext.SigLevel >= SigLevel.Xadesxl)
                {
                    xades.AddCompleteCertificateRefs(outputXmlDocument, sigContext.CertData, sigContext.DigestAlg);
                    xades.AddCompleteCrlRefs(outputXmlDocument, sigContext.SignCertificate, sigContext.DigestAlg);
                    if (sigContext.SigLevel >= SigLevel.Xadesa)
                    {
                        xades.AddSigAndRefsElement(outputXmlDocument, sigContext.SignCertificate, digestURI, "");
                        if (sigContext.SigLevel >= SigLevel.Xadesal)
                        {
                            xades.AddCertificateAndCrlValues(outputXmlDocument, sigContext.CertData, digestURI);
                        }
                    }
                }
            }

            return sigContext.XmlEncoding.GetBytes(outputXmlDocument.OuterXml);
        }


        /// <summary>
        /// Signs the whole document with the temporary key to build the Signature structure. It
        /// then writes the final SignatureMethod and stores both the updated document and a digest
        /// of its canonicalized SignedInfo in the context.
        /// </summary>
        public NorvoVex PrepareSignature(XML_SIG_CONTEXT sigContext)
        {
            this._logger.LogDebug("PrepareSignature");

            // The temporary certificate is fetched before the XML is read, so a missing
            // certificate gives No_Sign_Cert even for XML that would not parse.
            var tempCert = GetTempCertificate();
            if (tempCert == null)
                return NorvoVex.No_Sign_Cert;
            this._logger.LogDebug("Temp certificate acquired: {subjectDN}", tempCert.Subject);

            //Create XMLDocument XML
            var xmlDoc = new XmlDocument
            {
                XmlResolver = null,
                PreserveWhitespace = sigContext.PreserveWhitespace
            };

            try
            {
                // Loading from a stream lets XmlDocument detect the encoding from the BOM or the
                // declaration, unlike LoadXml, which decodes with XmlEncoding.
                var msXmlFile = new MemoryStream(sigContext.Xml);
                xmlDoc.Load(msXmlFile);
                this._logger.LogDebug("XML loaded successfully.");
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, "");
                return NorvoVex.Xml_Load_Error;
            }


            var digestURI = Constants.s_digest2digestURI[sigContext.DigestAlg];

            // Create a SignedXml object.
            var signedXml = new ExtendedSignedXml(xmlDoc);

            // Add a signing reference, the uri refers to the whole document.
            var reference = new Reference
            {
                Uri = ""
            };

            // ReSharper disable once PossibleNullReferenceException
            reference.DigestMethod = digestURI;

            // The enveloped transform leaves the Signature element out of the whole-document
            // digest, so appending it to the root afterwards does not change the digest.
            var envelopedSignature = new XmlDsigEnvelopedSignatureTransform();
            reference.AddTransform(envelopedSignature);
            signedXml.AddReference(reference);

            signedXml.SignedInfo.CanonicalizationMethod = sigContext.CanonicalizationMethod;

            // The XAdES object and its reference are in place before the first ComputeSignature,
            // so they are part of the SignedInfo that AddXadesInformation reworks.
            if (sigContext.SigLevel >= SigLevel.Xades)
            {
                signedXml.AddObject(Xades.CreateQualifiedPropertiesObject(sigContext.SignCertificate,
                    sigContext.DigestAlg));
                signedXml.AddReference(Xades.CreateQualifiedPropertiesReference());
            }

            //Create a new KeyInfo object
            var keyInfo = new KeyInfo();
            // KeyInfo holds the temporary certificate at this point; SetSignature later overwrites
            // the X509Certificate text with the real signing certificate.
            keyInfo.AddClause(new KeyInfoX509Data(tempCert));
            signedXml.KeyInfo = keyInfo;
            //Add the certificate key to the signingKey object
            signedXml.SigningKey = tempCert.PrivateKey;

            this._logger.LogDebug("Computing signature using hash algorithm: " + digestURI);
            //Compute the signature
            signedXml.ComputeSignature();

            this._logger.LogDebug("Signature was computed successfully.");

            //Add Xades if needed
            if (sigContext.SigLevel >= SigLevel.Xades)
            {
                // Appending through InnerXml re-parses the root's whole content. Only the root
                // element is serialized to bytes, so the XML declaration is not passed on.
                xmlDoc.DocumentElement!.InnerXml += signedXml.GetXml().OuterXml;
                var xmlBytes = sigContext.XmlEncoding.GetBytes(xmlDoc.DocumentElement.OuterXml);

                var xmlWithXadesBytes = AddXadesInformation(xmlBytes, sigContext, tempCert.PrivateKey);

                var doc = new XmlDocument();
                doc.LoadXml(sigContext.XmlEncoding.GetString(xmlWithXadesBytes));

                // GetElementsByTagName matches the literal name Signature, so the element removed
                // next is the first unprefixed Signature in document order, which is the one just
                // appended unless the input already had one. The re-signed copy then replaces it.
                var sigWithXadesStr = doc.DocumentElement.OuterXml;

                //Remove initial signature
                xmlDoc.DocumentElement.RemoveChild(xmlDoc.GetElementsByTagName("Signature")[0]);

                //Append signature with Xades
                xmlDoc.DocumentElement.InnerXml += sigWithXadesStr;
            }
            else
            {
                // In the XMLDSig-only path, the signature is added as a string through InnerXml,
                // which re-parses the root's content.
                this._logger.LogDebug("Level is XMLDSig");
                var signatureXml = signedXml.GetXml().OuterXml;

                //Append signature to the original XML
                xmlDoc.DocumentElement!.InnerXml += signatureXml;
            }

            this._logger.LogDebug("Getting SignatureMethod, DigestAlg: " + sigContext.DigestAlg);

            //Get XmlElement instance of SignatureMethod XmlNode
            var signatureMethodNode = xmlDoc.GetElementsByTagName("SignatureMethod")[0];

            // SignatureMethod was not set before ComputeSignature in this method, so the algorithm
            // URI is written into the first SignatureMethod element here, after signing. The hash
            // stored below is taken over this edited SignedInfo.
            this._logger.LogDebug("SignatureMethod mode found.");

            //Set a new value for the digest method attribute
            signatureMethodNode.Attributes["Algorithm"].Value = Constants.s_digest2sigalgorithmURI[sigContext.DigestAlg];

            this._logger.LogDebug("Algorithm attribute set to: " + Constants.s_digest2sigalgorithmURI[sigContext.DigestAlg]);

            // sigContext.Xml is replaced before the hash is computed; both are outputs of this
            // method.
            sigContext.Xml = sigContext.XmlEncoding.GetBytes(xmlDoc.OuterXml);

            this._logger.LogDebug("Signature context XML is ready.");
            this._logger.LogDebug("Getting signed info.");

            var nsManager = new XmlNamespaceManager(xmlDoc.NameTable);
            nsManager.AddNamespace("ns", SignedXml.XmlDsigNamespaceUrl);
            var signInfo = xmlDoc.SelectSingleNode("//ns:Signature/ns:SignedInfo", nsManager);

            if (signInfo != null)
            {
                // The digest uses Namespaces.canonicC14N_URI as its canonicalization algorithm,
                // not sigContext.CanonicalizationMethod.
                var t = new XmlDsigC14NTransform
                {
                    Algorithm = Namespaces.canonicC14N_URI
                };

                // SignedInfo as it stands in the document, with the namespaces that it inherits there
                t.LoadInput(signInfo.SelectNodes("descendant-or-self::node()|descendant-or-self::*/@*"));

                // ReSharper disable once PossibleNullReferenceException
                var hashAlg =  (HashAlgorithm)CryptoConfig.CreateFromName(sigContext.DigestAlg.ToString());
                // DigestAlg's enum name goes to CryptoConfig, so it must be a name that
                // CryptoConfig maps to a HashAlgorithm, such as SHA256; otherwise the cast yields
                // null and the digest call throws.
                var hash = t.GetDigestedOutput(hashAlg);
                // If no SignedInfo is found, Hash keeps its previous value and the method still
                // returns OK.
                sigContext.Hash = hash;
            }

            return NorvoVex.OK;
        }

        /// <summary>
        /// Wraps fileContent in a generated envelope document of signed-object elements and signs
        /// the envelope's SignedInfo element by Id with the temporary key. It stores the document
        /// and the canonicalized ds:SignedInfo digest in the context, as PrepareSignature does.
        /// </summary>
        public NorvoVex PrepareMechesSignature(byte[] fileContent, string filename, string extension,
            XML_SIG_CONTEXT sigContext)
        {
            this._logger.LogDebug("PrepareSignature");

            var tempCert = GetTempCertificate();
            if (tempCert == null)
                return NorvoVex.No_Sign_Cert;
            this._logger.LogDebug("Temp certificate acquired: " + tempCert.Subject);

            // Create xml document according to IL std

            var xmlns = "http://www.gov.il/xmldigsig/v_1_0_0";

            //Create XMLDocument XML
            var xmlDoc = new XmlDocument();
            var declaration = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            // DocumentElement is still null here, and InsertBefore with a null reference node
            // appends, so the declaration becomes the first child ahead of the root added later.
            xmlDoc.InsertBefore(declaration, xmlDoc.DocumentElement);
            var signedRootNode = xmlDoc.CreateElement("gov.il", "SignedRoot", xmlns);
            signedRootNode.SetAttribute("version", "1.0.0");

            var appInfoNode = xmlDoc.CreateElement("gov.il", "SigningAppInfo", xmlns);

            var appNameNode = xmlDoc.CreateElement("gov.il", "ApplicationName", xmlns);
            appNameNode.InnerXml = "Sign and Verify";
            appInfoNode.AppendChild(appNameNode);

            var appVersionNode = xmlDoc.CreateElement("gov.il", "ApplicationVersion", xmlns);
            appVersionNode.InnerXml = "2.0.0";
            appInfoNode.AppendChild(appVersionNode);

            signedRootNode.AppendChild(appInfoNode);

            var signedObjectNode = xmlDoc.CreateElement("gov.il", "SignedObject", xmlns);
            signedObjectNode.SetAttribute("MimeType",
                Advanced.MimeTypes.GetMimeType(extension));
            // Each Id is "il-" plus a fresh GUID. The prefix makes the value start with a letter
            // even when the GUID starts with a digit, and each call produces different Ids.
            var signedObjGUID = "il-" + Guid.NewGuid().ToString();
            signedObjectNode.SetAttribute("Id", signedObjGUID);

            var signedInfoNode = xmlDoc.CreateElement("gov.il", "SignedInfo", xmlns);
            var signedInfoGUID = "il-" + Guid.NewGuid().ToString();
            signedInfoNode.SetAttribute("Id", signedInfoGUID);
            signedObjectNode.AppendChild(signedInfoNode);

            var dataNode = xmlDoc.CreateElement("gov.il", "Data", xmlns);
            signedInfoNode.AppendChild(dataNode);
            dataNode.SetAttribute("MimeType", Advanced.MimeTypes.GetMimeType(extension));
            dataNode.SetAttribute("DataEncodingType", "base64");
            // Base64 text has no markup characters, so setting InnerXml yields one text node. The
            // file name below uses InnerText, so names containing < or & are escaped.
            dataNode.InnerXml = Convert.ToBase64String(fileContent);

            var optionalDataParamsNode = xmlDoc.CreateElement("gov.il", "OptionalDataParams", xmlns);
            signedInfoNode.AppendChild(optionalDataParamsNode);
            var fileNameNode = xmlDoc.CreateElement("gov.il", "FileName", xmlns);
            fileNameNode.InnerText = filename;
            optionalDataParamsNode.AppendChild(fileNameNode);
            var contentCreationTimeNode = xmlDoc.CreateElement("gov.il", "ContentCreationTime", xmlns);
            // T and Z are not format specifiers, so they are copied literally; a UTC time of
            // 13:05:09 is written as ...T13:05:09Z.
            contentCreationTimeNode.InnerXml = DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
            optionalDataParamsNode.AppendChild(contentCreationTimeNode);

            signedRootNode.AppendChild(signedObjectNode);
            xmlDoc.AppendChild(signedRootNode);

            //Sign xml

            var xmlToSign = xmlDoc.DocumentElement;

            // Unlike PrepareSignature, the SignatureMethod is set before signing, so no attribute
            // edit is needed afterwards.
            var signedXml = new SignedXml(xmlToSign) { SigningKey = tempCert.PrivateKey };
            signedXml.SignedInfo.SignatureMethod = Constants.s_digest2sigalgorithmURI[sigContext.DigestAlg];
            signedXml.SignedInfo.CanonicalizationMethod = sigContext.CanonicalizationMethod;

            // The reference covers only the element whose Id is signedInfoGUID, so the file data
            // and its parameters are signed, but the application info is not.
            var reference = new Reference { Uri = "#" + signedInfoGUID };

            signedXml.AddReference(reference);

            signedXml.Signature.Id = "il-" + Guid.NewGuid().ToString();

            var keyInfoData = new KeyInfoX509Data(tempCert);
            keyInfoData.AddSubjectName(tempCert.SubjectName.Name);
            signedXml.KeyInfo.AddClause(keyInfoData);

            var env = new XmlDsigEnvelopedSignatureTransform();

            // The transform is added to the reference object that is already in SignedInfo, so it
            // takes effect for this ComputeSignature.
            reference.AddTransform(env);
            signedXml.ComputeSignature();

            var xmlDigitalSignature = signedXml.GetXml();
            // Setting Prefix renames only the Signature element itself; its children keep their
            // own names.
            xmlDigitalSignature.Prefix = "gov.il";

            // ImportNode copies the signature into xmlDoc, so it can be appended whatever document
            // GetXml created it in.
            xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(xmlDigitalSignature, true));


            // Both log lines are informational only; nothing in this method looks up
            // SignatureMethod after signing.
            this._logger.LogDebug("Getting SignatureMethod, DigestAlg: {digestAlg}", sigContext.DigestAlg);

            this._logger.LogDebug("SignatureMethod mode found.");
            sigContext.Xml = sigContext.XmlEncoding.GetBytes(xmlDoc.OuterXml);

            this._logger.LogDebug("Signature context XML is ready, getting signed info...");

            var nsManager = new XmlNamespaceManager(xmlDoc.NameTable);
            nsManager.AddNamespace("ns", SignedXml.XmlDsigNamespaceUrl);
            var signedInfo = xmlDoc.SelectSingleNode("//ns:Signature/ns:SignedInfo", nsManager);


            if (signedInfo != null)
            {
                // SignedInfo is copied into a document of its own before canonicalization, unlike
                // PrepareSignature, which canonicalizes it in place with its inherited namespaces.
                var newXmlDoc = new XmlDocument();
                newXmlDoc.LoadXml(signedInfo.OuterXml);

                // Here the canonicalization algorithm comes from
                // sigContext.CanonicalizationMethod.
                var t = new XmlDsigC14NTransform
                {
                    Algorithm = sigContext.CanonicalizationMethod
                };

                t.LoadInput(newXmlDoc);

                // ReSharper disable once PossibleNullReferenceException
                var hashAlg = (HashAlgorithm)CryptoConfig.CreateFromName(sigContext.DigestAlg.ToString());
                var hash = t.GetDigestedOutput(hashAlg);
                // When no ds:SignedInfo is found, Hash keeps its previous value and OK is still
                // returned.
                sigContext.Hash = hash;
            }

            return NorvoVex.OK;
        }

        /// <summary>
        /// Reads back a document left in sigContext.Xml, replaces each KeyInfo part that is present
        /// with data from sigContext.SignCertificate, and writes sigContext.Hash as the
        /// SignatureValue. A parse error propagates as an exception, since there is no catch here.
        /// </summary>
        public NorvoVex SetSignature(XML_SIG_CONTEXT sigContext)
        {
            this._logger.LogDebug("SetSignature");

            //Create XMLDocument XML
            var xmlDoc = new XmlDocument
            {
                XmlResolver = null,
                PreserveWhitespace = sigContext.PreserveWhitespace
            };

            var msXmlFile = new MemoryStream(sigContext.Xml);
            xmlDoc.Load(msXmlFile);

            var nsManager = new XmlNamespaceManager(new NameTable());
            nsManager.AddNamespace("ns", SignedXml.XmlDsigNamespaceUrl);

            var siginfoNode =
                xmlDoc.SelectSingleNode("//ns:Signature/ns:SignedInfo", nsManager);
            // A document without Signature/SignedInfo returns No_Sign_Cert, and a null Hash
            // returns Xml_Signature_Not_Found; nothing is changed in either case.
            if (siginfoNode == null) return NorvoVex.No_Sign_Cert;
            if (sigContext.Hash == null)
            {
                this._logger.LogError("Signature context hash not found.");
                return NorvoVex.Xml_Signature_Not_Found;
            }

            var sigValueNode = xmlDoc.SelectSingleNode("//ns:Signature/ns:SignatureValue", nsManager);

            var keyinfoNode =
                xmlDoc.SelectSingleNode("//ns:Signature/ns:KeyInfo", nsManager);

            if (sigValueNode == null)
            {
                this._logger.LogError("Xml signature not found.");
                return NorvoVex.Xml_Signature_Not_Found;
            }

            if (keyinfoNode != null)
            {
                var modulus = keyinfoNode.SelectSingleNode("ns:KeyValue/ns:RSAKeyValue/ns:Modulus", nsManager);
                var exponent = keyinfoNode.SelectSingleNode("ns:KeyValue/ns:RSAKeyValue/ns:Exponent", nsManager);
                // The public key must be an RSACryptoServiceProvider, otherwise the cast throws.
                // Only the modulus and exponent nodes that already exist are rewritten.
                if (modulus != null)
                    modulus.InnerText = Convert.ToBase64String(((RSACryptoServiceProvider)sigContext.SignCertificate.PublicKey.Key)
                        .ExportParameters(false).Modulus);
                if (exponent != null)
                    exponent.InnerText = Convert.ToBase64String(((RSACryptoServiceProvider)sigContext.SignCertificate.PublicKey.Key)
                        .ExportParameters(false).Exponent);

                var keyName = keyinfoNode.SelectSingleNode("ns:KeyName", nsManager);
                if (keyName != null)
                    keyName.InnerText = sigContext.SignCertificate.Subject;

                // Only the first X509Certificate under X509Data is replaced; the prepare methods
                // put the temporary certificate there.
                var cert = keyinfoNode.SelectSingleNode("ns:X509Data/ns:X509Certificate", nsManager);
                if (cert != null)
                    cert.InnerText = Convert.ToBase64String(sigContext.SignCertificate.RawData);

                var subject = keyinfoNode.SelectSingleNode("ns:X509Data/ns:X509SubjectName", nsManager);
                if (subject != null)
                    subject.InnerText = sigContext.SignCertificate.Subject;
            }


            // The Hash bytes are written as base64 exactly as given; nothing here checks their
            // length or content.
            sigValueNode.InnerText = Convert.ToBase64String(sigContext.Hash);

            // The result is re-encoded with XmlEncoding from OuterXml, so the text in
            // sigContext.Xml is not indented.
            sigContext.Xml = sigContext.XmlEncoding.GetBytes(xmlDoc.OuterXml);

            return NorvoVex.OK;
        }

        /// <summary>
        /// Signs in one pass with the caller's key and sigContext.SignCertificate in KeyInfo.
        /// Optionally it adds a signing time first, adds XAdES through AddXadesInformation, and
        /// writes indented output back to sigContext.Xml.
        /// </summary>
        public NorvoVex SignDirect(XML_SIG_CONTEXT sigContext, AsymmetricAlgorithm signAlgorithm)
        {
            var (result, xmlDoc) = LoadXml(sigContext);

            if (result != NorvoVex.OK)
            {
                return result;
            }


            //Optional, add the time to the signature. 
            if (sigContext.AddSigningTimeElement)
            {
                // The lookup uses the literal unprefixed name, so any element named
                // SignedSignatureProperties, in any namespace, stops a second one from being
                // added.
                var signedSignaturePropertiesNodeList = xmlDoc.GetElementsByTagName("SignedSignatureProperties");
                if (signedSignaturePropertiesNodeList.Count == 0)
                {
                    this._logger.LogDebug("Adding signing time");
                    var signedSignaturePropertiesNode = xmlDoc.CreateElement("SignedSignatureProperties",
                        "http://www.w3.org/2009/09/xmldsig#");
                    var signingTimeNode = xmlDoc.CreateElement("SigningTime", "http://www.w3.org/2009/09/xmldsig#");
                    // The time is local, with no zone offset, in the dd/MM/yyyy HH:mm:ss pattern
                    // that VerifySignature parses.
                    signingTimeNode.InnerText = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss",
                        CultureInfo.InvariantCulture);
                    signedSignaturePropertiesNode.AppendChild(signingTimeNode);
                    // The element is added to the root before signing, so the whole-document
                    // reference covers it.
                    xmlDoc.DocumentElement!.AppendChild(signedSignaturePropertiesNode);
                }
            }

            var signedXml = new ExtendedSignedXml(xmlDoc);

            // Add a signing reference, the uri refers to the whole document.
            var reference = new Reference
            {
                Uri = "",
                DigestMethod = Constants.s_digest2digestURI[sigContext.DigestAlg]
            };
            var envelopedSignature = new XmlDsigEnvelopedSignatureTransform();
            reference.AddTransform(envelopedSignature);
            signedXml.AddReference(reference);

            // Add the method of Canonicalization to the signedInfo
            signedXml.SignedInfo.CanonicalizationMethod = sigContext.CanonicalizationMethod;

            if (sigContext.SigLevel >= SigLevel.Xades)
            {
                signedXml.AddObject(Xades.CreateQualifiedPropertiesObject(sigContext.SignCertificate,
                    sigContext.DigestAlg));
                signedXml.AddReference(Xades.CreateQualifiedPropertiesReference());
            }

            //Create a new KeyInfo object
            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(sigContext.SignCertificate));
            signedXml.KeyInfo = keyInfo;

            //Add the certificate key to the signingKey object
            signedXml.SigningKey = signAlgorithm;
            // The SignatureMethod is set before ComputeSignature, so the signed SignedInfo already
            // names the final algorithm.
            signedXml.SignedInfo.SignatureMethod = Constants.s_digest2sigalgorithmURI[sigContext.DigestAlg];

            this._logger.LogDebug(
                "Computing signature using hash algorithm: {digestAlg}, signature method: {signatureMethod}",
                sigContext.DigestAlg, signedXml.SignedInfo.SignatureMethod);

            //Compute the signature
            try
            {
                // A SignException carries its own NorvoVex code, which is returned as-is; any
                // other exception maps to NorvoVex.Exception.
                signedXml.ComputeSignature();
            }
            catch (SignException se)
            {
                this._logger.LogError(se, "Failed to sign");
                return se.Result;
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, "Failed to sign");
                return NorvoVex.Exception;
            }

            this._logger.LogDebug("Signature was computed successfully");

            //Add Xades if needed
            if (sigContext.SigLevel >= SigLevel.Xades)
            {
                xmlDoc.DocumentElement!.InnerXml += signedXml.GetXml().OuterXml;
                var xmlBytes = sigContext.XmlEncoding.GetBytes(xmlDoc.DocumentElement.OuterXml);

                var xmlWithXadesBytes = AddXadesInformation(xmlBytes, sigContext, signAlgorithm);

                var doc = new XmlDocument();
                doc.LoadXml(sigContext.XmlEncoding.GetString(xmlWithXadesBytes));

                // The splice matches PrepareSignature: the first unprefixed Signature is removed
                // and the re-signed Signature with XAdES is appended as a string.
                var sigWithXadesStr = doc.DocumentElement.OuterXml;

                //Remove initial signature
                xmlDoc.DocumentElement.RemoveChild(xmlDoc.GetElementsByTagName("Signature")[0]);

                //Append signature with Xades
                xmlDoc.DocumentElement.InnerXml += sigWithXadesStr;
            }
            else
            {
                // In this path the signature is imported as a node instead of being re-parsed
                // through InnerXml.
                this._logger.LogDebug("Level is XMLDSig");

                //Append signature to the original XML
                xmlDoc.DocumentElement!.AppendChild(xmlDoc.ImportNode(signedXml.GetXml(), true));
            }

            using (var strm = new MemoryStream())
            {
                // The output is indented with two spaces and CRLF line breaks, and newlines in the
                // content are normalized to CRLF as well.
                var settings = new XmlWriterSettings()
                {
                    Indent = true,
                    IndentChars = "  ",
                    NewLineChars = "\r\n",
                    NewLineHandling = NewLineHandling.Replace,
                    Encoding = sigContext.XmlEncoding,
                };
                
                using (XmlWriter xtw = XmlWriter.Create(strm, settings))
                {
                    xmlDoc.Save(xtw);
                    // The bytes are read from the stream while the writer is still open, before it
                    // is disposed.
                    sigContext.Xml = strm.ToArray();

                    return NorvoVex.OK;
                }
            }
        }

        /// <summary>
        /// Signs in two phases: it first signs with the temporary key for the structure, then
        /// hashes the edited SignedInfo and has signHashMethod sign that digest with the real key.
        /// The input and output are always Windows-1255, whatever XmlEncoding says, and the result
        /// goes to outputXmlBytes while sigContext.Xml is left unchanged.
        /// </summary>
        [System.Security.SecurityCritical]
        [System.Security.SecuritySafeCritical]
        public NorvoVex SignForeclosure(XML_SIG_CONTEXT sigContext,
            Func<byte[], SignHashResult> signHashMethod, out byte[] outputXmlBytes)
        {
            this._logger.LogDebug("SignForeclosure, certificate: {subjectDN}", sigContext.SignCertificate.Subject);
            // outputXmlBytes stays null on every early return.
            outputXmlBytes = null;

            // Where code pages are not built in, a code page provider must be registered first, or
            // GetEncoding throws.
            var windows1255Encoding = Encoding.GetEncoding(1255);

            var tempCert = GetTempCertificate();
            if (tempCert == null)
            {
                this._logger.LogError("Could not retreive temporary certificate.");
                return NorvoVex.No_Sign_Cert;
            }


            //Create XMLDocument XML
            var xmlDoc = new XmlDocument
            {
                XmlResolver = null,
                PreserveWhitespace = sigContext.PreserveWhitespace
            };

            try
            {
                xmlDoc.LoadXml(windows1255Encoding.GetString(sigContext.Xml));
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, "");
                return NorvoVex.Xml_Load_Error;
            }

            this._logger.LogDebug("Adding signing time.");
            //Optional, add the time to the signature. 
            var signedSignaturePropertiesNodeList = xmlDoc.GetElementsByTagName("SignedSignatureProperties");
            // Unlike SignDirect, the signing time is added whenever no SignedSignatureProperties
            // element exists, with no option to turn it off.
            if (signedSignaturePropertiesNodeList.Count == 0)
            {
                var signedSignaturePropertiesNode = xmlDoc.CreateElement("SignedSignatureProperties",
                    "http://www.w3.org/2009/09/xmldsig#");
                var signingTimeNode = xmlDoc.CreateElement("SigningTime", "http://www.w3.org/2009/09/xmldsig#");
                signingTimeNode.InnerText = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                signedSignaturePropertiesNode.AppendChild(signingTimeNode);
                xmlDoc.DocumentElement!.AppendChild(signedSignaturePropertiesNode);
            }

            // Get the XML part of the xml document to sign
            var xml = xmlDoc.DocumentElement;

            //Create the SignedXml object
            var signedXml = new SignedXml(xml) { SigningKey = tempCert.PrivateKey };

            // Add a signing reference, the uri refers to the whole document.
            var reference = new Reference
            {
                Uri = "",
                DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256"
            };
            // The enveloped transform keeps the later-appended Signature out of the whole-document
            // digest.
            var envelopedSignature = new XmlDsigEnvelopedSignatureTransform();
            reference.AddTransform(envelopedSignature);
            signedXml.AddReference(reference);

            // Add the method of Canonicalization to the signedInfo
            signedXml.SignedInfo.CanonicalizationMethod = Namespaces.canonicC14N_URI;

            // Add a new keyInfo
            var keyInfo = new KeyInfo();
            // KeyInfo carries the real certificate, although the first-phase signature comes from
            // the temporary key.
            keyInfo.AddClause(new KeyInfoX509Data(sigContext.SignCertificate));
            signedXml.KeyInfo = keyInfo;

            //Compute the signature
            this._logger.LogDebug("Computing first phase signature.");
            try
            {
                // The first-phase SignatureValue is only a placeholder; it is overwritten once the
                // callback returns.
                signedXml.ComputeSignature();
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, "");
                return NorvoVex.Exception;
            }

            //Extract the signature node from the signedXML
            XmlElement signature;
            try
            {
                signature = signedXml.GetXml();
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, "");
                return NorvoVex.Exception;
            }

            //Prepare the signature node for second hashing
            //1. get to signature method node and replace the Algorithm to sha-256
            var signMethodNode = signature.GetElementsByTagName("SignatureMethod")[0];
            // Editing the algorithm after signing changes SignedInfo, so the digest below is taken
            // over this edited form.
            signMethodNode.Attributes["Algorithm"].Value = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

            //2. Extract SignedInfo node

            var signedInfoNode = signature.GetElementsByTagName("SignedInfo")[0];

            //3. Apply xmldsigc14ntransform
            var t = new XmlDsigC14NTransform(false);
            // SignedInfo is re-parsed from its own OuterXml bytes in Windows-1255 and
            // canonicalized with inclusive C14N without comments.
            var ms = new MemoryStream(windows1255Encoding.GetBytes(signedInfoNode.OuterXml));
            t.LoadInput(ms);
            // ReSharper disable once PossibleNullReferenceException
            var hashAlg = (HashAlgorithm)CryptoConfig.CreateFromName("SHA256");
            // This is the raw 32-byte SHA-256 digest; it is passed to the callback exactly as
            // computed.
            var hash = t.GetDigestedOutput(hashAlg);

            //4. run sign hash and get the signed hash
            var signatureValueNode = signature.GetElementsByTagName("SignatureValue")[0];

            this._logger.LogDebug("Signing hash.");

            // A callback result other than OK is returned unchanged, and no output is produced.
            var signResult = signHashMethod.Invoke(hash);

            if (signResult.Result != NorvoVex.OK)
            {
                return signResult.Result;
            }

            var signedHash = signResult.SignedHash;

            this._logger.LogDebug("Signature length: " + signedHash.Length);

            // Any signature length other than 256 bytes is rejected with NorvoVex.Exception before
            // SignatureValue is written.
            if (signedHash.Length != 256)
            {
                this._logger.LogDebug("Incorrect signature length.");
                return NorvoVex.Exception;
            }

            //5. change the signature node with the new signed info and signature
            signatureValueNode.InnerXml = Convert.ToBase64String(signedHash);

            //6. Append the signature
            xml.AppendChild(signature);

            //7. Write text to stream
            
            using (var strm = new MemoryStream())
            {
                var settings = new XmlWriterSettings()
                {
                    Indent = true,
                    IndentChars = "  ",
                    NewLineChars = "\r\n",
                    NewLineHandling = NewLineHandling.Replace,
                    Encoding = windows1255Encoding
                };
                // Disposing the writer flushes it, so the stream holds the whole document by the
                // time ToArray runs.
                using (XmlWriter xtw = XmlWriter.Create(strm, settings))
                {
                    xmlDoc.Save(xtw);
                }

                outputXmlBytes = strm.ToArray();
                return NorvoVex.OK;
            }

        }

        /// <summary>
        /// Checks the first Signature in the document against its embedded certificate, or against
        /// sigContext.SignCertificate when there is none. It returns Verification_Failed with a
        /// filled result when the check fails, and OK when it passes.
        /// </summary>
        public (NorvoVex, VerificationResult) VerifySignature(XML_SIG_CONTEXT sigContext)
        {
            var verificationResult = new VerificationResult();
            var (result, xmlDoc) = LoadXml(sigContext);

            if (result != NorvoVex.OK)
            {
                return (result, null);
            }

            // Create a new SignedXml object and pass it the xml document class.
            var signedXml = new SignedXml(xmlDoc);

            // The certificate comes from the first element named X509Certificate anywhere in the
            // document, matched by its literal unprefixed name.
            var nl = xmlDoc.GetElementsByTagName("X509Certificate");
            if (nl.Count > 0)
            {
                try
                {
                    // Malformed base64 returns Certificate_Creation_Failed with a null result.
                    verificationResult.SignCertificate = Convert.FromBase64String(nl[0].InnerXml);
                }
                catch (Exception ex)
                {
                    this._logger.LogError(ex, "Failed to parse certificate");
                    return (NorvoVex.Certificate_Creation_Failed, null);
                }
            }

            // Find the "Signature" node and create a new XmlNodeList object.
            var nodeList = xmlDoc.GetElementsByTagName("Signature");
            // Without any unprefixed Signature element, the result is Verification_Failed with a
            // null result.
            if (nodeList.Count == 0)
            {
                this._logger.LogError("Signature element is missing");
                return (NorvoVex.Verification_Failed, null);
            }

            // Load the signature node.
            var sigElement = (XmlElement)nodeList[0];
            signedXml.LoadXml(sigElement);

            // An embedded certificate takes precedence over the one in the context; if neither
            // exists, the method returns Certificate_Creation_Failed.
            var cert = verificationResult.SignCertificate != null
                ? new X509Certificate2(verificationResult.SignCertificate)
                : sigContext.SignCertificate;
            if (cert == null)
            {
                this._logger.LogError("No certificate for validation was provided");
                return (NorvoVex.Certificate_Creation_Failed, null);
            }


            verificationResult.SignCertificate = cert.RawData;
            // The chain is cached by thumbprint, so checks repeated within the sliding hour reuse
            // the first build.
            verificationResult.SignCertificateChain = GetChain(cert);
            // Passing true checks only the cryptographic signature with this certificate's key,
            // not the certificate's validity.
            verificationResult.IsUnmodified = signedXml.CheckSignature(cert, true);
            verificationResult.SignatureAlgorithm = signedXml.Signature.SignedInfo.SignatureMethod;
            // The digest algorithm is taken from the first reference, and HashAlgorithm is set to
            // the same value.
            verificationResult.DigestAlgorithm = signedXml.SignedInfo.References.OfType<Reference>().FirstOrDefault()
                ?.DigestMethod;
            verificationResult.HashAlgorithm = verificationResult.DigestAlgorithm;

            // This lookup is namespace-aware and matches the SigningTime elements that SignDirect
            // and SignForeclosure add. ParseExact throws FormatException if the text does not
            // follow their pattern.
            var signTimeNodeList = xmlDoc.GetElementsByTagName("SigningTime", "http://www.w3.org/2009/09/xmldsig#");
            if (signTimeNodeList.Count > 0)
            {
                var signingTimeNode = signTimeNodeList[0];
                verificationResult.SignDate =
                    DateTime.ParseExact(signingTimeNode.InnerText, "dd/MM/yyyy HH:mm:ss",
                        CultureInfo.InvariantCulture);
            }

            if (!verificationResult.IsUnmodified)
            {
                return (NorvoVex.Verification_Failed, verificationResult);
            }

            return (NorvoVex.OK, verificationResult);
        }
    }
}
