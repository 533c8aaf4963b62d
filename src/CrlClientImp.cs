/*
 * Finds where a BouncyCastle certificate says its CRLs live and downloads them. GetExtensionValue
 * unwraps the DER extension, and GetCrlUrl and GetCrlUrls walk its distribution points for URI
 * names. GetEncoded then fetches one URL over HTTP and returns the raw bytes. Failures come back
 * as null or an empty list rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System.IO;
using Microsoft.Extensions.Logging;
using Asn1 = Org.BouncyCastle.Asn1;

namespace IxriLia
{
    public class CrlClientImp 
    {
        private readonly ILogger _logger;

        public CrlClientImp(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// An X.509 extension value is an OCTET STRING that wraps a second DER object, so the
        /// method reads twice: first the outer octet string, then the ASN.1 object inside its
        /// octets.
        /// </summary>
        private static Asn1.Asn1Object GetExtensionValue(X509Certificate cert, String oid)
        {
            byte[] bytes = cert.GetExtensionValue(new Asn1.DerObjectIdentifier(oid)).GetDerEncoded();
            if (bytes == null)
            {
                return null;
            }
            Asn1.Asn1InputStream aIn = new Asn1.Asn1InputStream(new MemoryStream(bytes));
            Asn1.Asn1OctetString octs = (Asn1.Asn1OctetString)aIn.ReadObject();
            aIn = new Asn1.Asn1InputStream(new MemoryStream(octs.GetOctets()));
            return aIn.ReadObject();
        }

        /// <summary>
        /// Returns only the first URI found. Distribution points whose name is not a FullName, such
        /// as relative names, are skipped, as are general names that are not URIs. Any exception
        /// during parsing is swallowed and gives null.
        /// </summary>
        public static String GetCrlUrl(X509Certificate certificate)
        {
            try
            {
                Asn1.Asn1Object obj = GetExtensionValue(certificate, X509Extensions.CrlDistributionPoints.Id);
                if (obj == null)
                {
                    return null;
                }
                CrlDistPoint dist = CrlDistPoint.GetInstance(obj);
                DistributionPoint[] distPoints = dist.GetDistributionPoints();
                foreach (DistributionPoint distPoint in distPoints)
                {
                    DistributionPointName distributionPointName = distPoint.DistributionPointName;
                    if (DistributionPointName.FullName != distributionPointName.PointType)
                    {
                        continue;
                    }
                    GeneralNames generalNames = (GeneralNames)distributionPointName.Name;
                    GeneralName[] names = generalNames.GetNames();
                    foreach (GeneralName name in names)
                    {
                        if (name.TagNo != GeneralName.UniformResourceIdentifier)
                        {
                            continue;
                        }
                        DerIA5String derStr = DerIA5String.GetInstance(name.Name);
                        return derStr.GetString();
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Works like GetCrlUrl but keeps every URI in extension order. A certificate with no
        /// usable distribution point gives an empty list, and a parse failure keeps any URLs
        /// already collected.
        /// </summary>
        public List<String> GetCrlUrls(X509Certificate certificate)
        {
            List<String> urls = new List<String>();
            try
            {
                Asn1.Asn1Object obj = GetExtensionValue(certificate, X509Extensions.CrlDistributionPoints.Id);
                if (obj == null)
                {
                    return urls;
                }
                CrlDistPoint dist = CrlDistPoint.GetInstance(obj);
                DistributionPoint[] distPoints = dist.GetDistributionPoints();
                foreach (DistributionPoint distPoint in distPoints)
                {
                    DistributionPointName distributionPointName = distPoint.DistributionPointName;
                    if (DistributionPointName.FullName != distributionPointName.PointType)
                    {
                        continue;
                    }
                    GeneralNames generalNames = (GeneralNames)distributionPointName.Name;
                    GeneralName[] names = generalNames.GetNames();
                    foreach (GeneralName name in names)
                    {
                        if (name.TagNo != GeneralName.UniformResourceIdentifier)
                        {
                            continue;
                        }
                        DerIA5String derStr = DerIA5String.GetInstance(name.Name);
                        urls.Add(derStr.GetString());
                    }
                }
            }
            catch
            {
            }
            return urls;
        }

        /// <summary>
        /// If url is null, the first distribution-point URL of checkCert is used; if both are null,
        /// the method returns null. A non-OK status raises an IOException, which the catch logs, so
        /// the caller gets null. The method is virtual, so a subclass can replace how bytes are
        /// fetched.
        /// </summary>
        public virtual byte[] GetEncoded(X509Certificate checkCert, String url)
        {
            try
            {
                if (url == null)
                {
                    if (checkCert == null)
                        return null;
                    url = GetCrlUrl(checkCert);
                }
                if (url == null)
                    return null;
                HttpWebRequest con = (HttpWebRequest)WebRequest.Create(url);
                con.UserAgent = "Mozilla/4.0 (Compatible; Windows NT 5.1; MSIE 6.0) (compatible; MSIE 6.0; Windows NT 5.1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
                HttpWebResponse response = (HttpWebResponse)con.GetResponse();
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new IOException(response.StatusCode.ToString());
                Stream inp = response.GetResponseStream();
                // The loop copies the body in 1024-byte chunks until Read returns zero, because
                // Read may return fewer bytes than asked.
                byte[] buf = new byte[1024];
                MemoryStream bout = new MemoryStream();
                while (true)
                {
                    int n = inp.Read(buf, 0, buf.Length);
                    if (n <= 0)
                        break;
                    bout.Write(buf, 0, n);
                }
                inp.Close();
                return bout.ToArray();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "");
            }
            return null;
        }
    }
}
