/*
 * Describes RSA PKCS#1 v1.5 signatures over SHA-512 as a SignatureDescription. The constructor
 * records the key, digest, formatter and deformatter types by full name. The two factory methods
 * bind a new formatter or deformatter to the given key and fix its hash to SHA512.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;

namespace Security.Cryptography
{
    public sealed class RSAPKCS1SHA512SignatureDescription : SignatureDescription
    {
        public RSAPKCS1SHA512SignatureDescription()
        {
            this.KeyAlgorithm = typeof(RSACryptoServiceProvider).FullName;
            this.DigestAlgorithm = typeof(SHA512Managed).FullName;
            this.FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
            this.DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;
        }
        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            // A null key fails here with ArgumentNullException, before any deformatter is built.
            if (key == null)
                throw new ArgumentNullException("key");

            var item = new RSAPKCS1SignatureDeformatter(key);
            item.SetHashAlgorithm("SHA512");

            return item;
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            if (key == null)
                throw new ArgumentNullException("key");

            // The hash name must match the SHA-512 digest named in the constructor.
            var item = new RSAPKCS1SignatureFormatter(key);
            item.SetHashAlgorithm("SHA512");

            return item;
        }
    }
}
