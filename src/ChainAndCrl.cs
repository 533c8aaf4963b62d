using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Org.BouncyCastle.Asn1;

#if !NETSTANDARD 
using System.Security.Cryptography;
#endif
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using RenvaTec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Microsoft.Extensions.Logging;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace IxriLia
{
    class ChainAndCrl
    {
        public static List<X509Certificate> s_cachedCerts = new List<X509Certificate>();
        public static Dictionary<X509Certificate, List<X509Crl>> s_cachedCrls = new Dictionary<X509Certificate, List<X509Crl>>();
        public static List<SignatureAttributes> s_cachedSizes = new List<SignatureAttributes>();

        public class SignatureAttributes
        {
            public bool Tsa { get; set; }
            public X509Certificate2 Cert { get; set; }
            public string HashAlg { get; set; }
            public int Size { get; set; }
        }

        public const int DEFAULT_SIG_SIZE = 15000;
        public const int SIG_MARGIN_SIZE = 1000;

        private readonly ILogger _logger;

        const string AUTHORITY_KEY_ID = "2.5.29.35";
        const string SUBJECT_KEY_ID = "2.5.29.14";

        public ChainAndCrl(ILogger logger)
        {
            _logger = logger;
        }

        private bool AreSubjectsEqual(X509Name source, X509Name dest)
        {
            var oids = source.GetOidList();
            var oidsD = dest.GetOidList();
            if (oids.Count != oidsD.Count)
                return false;
            foreach (var oid in oids)
            {
                if (!oidsD.Contains(oid))
                    return false;
            }

            foreach (var oidD in oidsD)
            {
                if (!oids.Contains(oidD))
                    return false;
            }
            foreach (DerObjectIdentifier oid in oids)
            {
                try
                {
                    var valslist = source.GetValueList(oid);
                    var valslistD = dest.GetValueList(oid);
                    if (valslist.Count != valslistD.Count)
                        return false;

                    for (int n = 0; n < valslist.Count; n++)
                    {
                        string vals = valslist[n].ToString();
                        string valsD = valslistD[n].ToString();

                        if (!vals.Equals(valsD))
                            return false;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "");
                    return false;
                }
            }
            return true;
        }

        public void RefreshCrlsForCert(X509Certificate xcer)
        {
            if (s_cachedCrls.Keys.Contains(xcer))
            {
                s_cachedCrls[xcer] = new List<X509Crl>();
            }
            else
            {
                s_cachedCrls.Add(xcer, new List<X509Crl>());
            }

            CrlClientImp crlClient = new CrlClientImp(_logger);
            X509CrlParser crlParser = new X509CrlParser();
            var crlUrls = crlClient.GetCrlUrls(xcer);
            foreach (var crlUrl in crlUrls)
            {
                var bytes = crlClient.GetEncoded(xcer, crlUrl);
                if (bytes != null)
                {
                    X509Crl crl = crlParser.ReadCrl(bytes);
                    s_cachedCrls[xcer].Add(crl);
                }
            }
        }

        public List<X509Crl> GetCRLs(X509Certificate xcer)
        {
            try
            {
                if (s_cachedCrls.ContainsKey(xcer))
                {
                    foreach (var crl in s_cachedCrls[xcer])
                    {
                        if (crl.NextUpdate < DateTime.Now)
                        {
                            RefreshCrlsForCert(xcer);
                        }
                    }
                }

                else
                {
                    RefreshCrlsForCert(xcer);
                }

                return s_cachedCrls[xcer];
            }
            catch (Exception e)
            {
                _logger.LogError(e, "");
                throw;
            }
        }
    }
}
