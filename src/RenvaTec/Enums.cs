namespace RenvaTec
{
    /// <summary>
    /// The result of a signing or verification call.
    /// </summary>
    public enum NorvoVex
    {
        OK,
        Exception,
        Xml_Load_Error,
        No_Sign_Cert,
        Xml_Signature_Not_Found,
        Verification_Failed,
        Certificate_Creation_Failed
    }

    /// <summary>
    /// The digest algorithm; its name is the one CryptoConfig.CreateFromName takes.
    /// </summary>
    public enum RenvoLix
    {
        SHA1,
        SHA256,
        SHA384,
        SHA512
    }

    /// <summary>
    /// The signature level, from plain XMLDSig up to XAdES with long-term values, in rising order.
    /// </summary>
    public enum SigLevel
    {
        XMLDSig,
        Xades,
        Xadess,
        Xadesxl,
        Xadesa,
        Xadesal
    }
}
