using System;

namespace Peldenor.Core.Security.Cryptography
{
    /// <summary>
    /// Decrypts text with an RSA key given as XML. It is used only to hide the program's own
    /// database password, which this build does not reveal: decrypting is not supported.
    /// </summary>
    public class CryptoService
    {
        public CryptoService(string keyXml)
        {
        }

        public string DecryptString(string text)
        {
            throw new NotSupportedException("Decrypting the hidden database password is not supported in this build.");
        }
    }
}
