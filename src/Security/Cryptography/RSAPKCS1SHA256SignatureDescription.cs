/*
 * Describes RSA PKCS#1 v1.5 signatures over SHA-256 for the SignatureDescription machinery. The
 * constructor names the key, digest, formatter and deformatter types. Each factory method builds a
 * formatter or deformatter on the given key, sets SHA-256 as its hash algorithm, and throws
 * ArgumentNullException on a null key.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;

namespace Security.Cryptography
{
    public sealed class RSAPKCS1SHA256SignatureDescription : SignatureDescription
    {
        public RSAPKCS1SHA256SignatureDescription()
        {
            this.KeyAlgorithm = typeof(RSACryptoServiceProvider).FullName;
            this.DigestAlgorithm = typeof(SHA256Managed).FullName;
            this.FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
            this.DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;
        }
        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            if (key == null)
                throw new ArgumentNullException("key");

            var item = new RSAPKCS1SignatureDeformatter(key);
            item.SetHashAlgorithm("SHA256");

            return item;
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            if (key == null)
                throw new ArgumentNullException("key");

            var item = new RSAPKCS1SignatureFormatter(key);
            item.SetHashAlgorithm("SHA256");

            return item;
        }
    }
}
