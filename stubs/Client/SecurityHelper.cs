// Replaces the client's Torritix.SupportAssist.Client.SecurityHelper. EncryptionDecryption is a stand-in:
// it decrypts nothing and hands the text back as it is (endPoints.json holds the plain address).
using System;

namespace Torritix.SupportAssist.Client.SecurityHelper
{
    /// <summary>
    /// Checks service addresses.
    /// </summary>
    public interface ICertificateUtility
    {
        /// <summary>
        /// Tells whether the address is an absolute http or https address with a host.
        /// </summary>
        bool ValidateDomain(string url);
    }

    /// <summary>
    /// Checks service addresses.
    /// </summary>
    public class CertificateUtility : ICertificateUtility
    {
        /// <summary>
        /// Tells whether the address is an absolute http or https address with a host.
        /// </summary>
        public bool ValidateDomain(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                && !string.IsNullOrEmpty(uri.Host);
        }
    }

    /// <summary>
    /// Decrypts the client's protected strings.
    /// </summary>
    public interface IEncryptionDecryption
    {
        /// <summary>
        /// Returns the decrypted text.
        /// </summary>
        string DecryptString(string text, string key, string iv);
    }

    /// <summary>
    /// Stand-in: decrypts nothing and returns the text as it is.
    /// </summary>
    public class EncryptionDecryption : IEncryptionDecryption
    {
        /// <summary>
        /// Returns the text as it is.
        /// </summary>
        public string DecryptString(string text, string key, string iv)
        {
            return text;
        }
    }
}
