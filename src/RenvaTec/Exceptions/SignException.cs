using System;

namespace RenvaTec.Exceptions
{
    /// <summary>
    /// Thrown by a caller's signing key to end a signing call with the given result.
    /// </summary>
    public class SignException : Exception
    {
        public SignException(NorvoVex result) : base(result.ToString())
        {
            Result = result;
        }

        public NorvoVex Result { get; }
    }
}
