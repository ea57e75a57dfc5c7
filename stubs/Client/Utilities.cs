// Replaces the client's Torritix.SupportAssist.Client.Utilities: extension methods, timers and the checksum validator.
using System;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Timers;

namespace Torritix.SupportAssist.Client.Utilities
{
    /// <summary>
    /// Extension methods of the client.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Waits for the task and rethrows its exception.
        /// </summary>
        public static void GetAsyncResult(this Task task)
        {
            task.ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Waits for the task and returns its result.
        /// </summary>
        public static T GetAsyncResult<T>(this Task<T> task)
        {
            return task.ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Parses "true" or "false" in any case; anything else gives null.
        /// </summary>
        public static bool? ToNullableBool(this string value)
        {
            return bool.TryParse(value, out bool result) ? result : null;
        }

        /// <summary>
        /// Parses "true" or "false" in any case; anything else gives the default value.
        /// </summary>
        public static bool GetBoolValueFromString(this string value, bool defaultValue = false)
        {
            return bool.TryParse(value, out bool result) ? result : defaultValue;
        }

        /// <summary>
        /// Returns the seconds since 1970-01-01 UTC.
        /// </summary>
        public static long ToUnixTimeStamp(this DateTime dateTime)
        {
            return new DateTimeOffset(dateTime).ToUnixTimeSeconds();
        }

        /// <summary>
        /// Copies the text into a SecureString.
        /// </summary>
        public static SecureString ToSecureString(this string value)
        {
            return new NetworkCredential(string.Empty, value).SecurePassword;
        }

        /// <summary>
        /// Copies the SecureString's text out.
        /// </summary>
        public static string SecureStrToString(this SecureString value)
        {
            return new NetworkCredential(string.Empty, value).Password;
        }
    }

    /// <summary>
    /// A timer that raises Elapsed after Interval milliseconds.
    /// </summary>
    public interface ITimer
    {
        /// <summary>
        /// Raised when the interval has elapsed.
        /// </summary>
        event ElapsedEventHandler Elapsed;

        /// <summary>
        /// The interval in milliseconds.
        /// </summary>
        double Interval { get; set; }

        /// <summary>
        /// Starts the timer.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the timer.
        /// </summary>
        void Stop();
    }

    /// <summary>
    /// Creates timers.
    /// </summary>
    public interface ITimerUtility
    {
        /// <summary>
        /// Returns a new, stopped timer.
        /// </summary>
        ITimer CreateTimer();
    }

    /// <summary>
    /// Creates System.Timers timers.
    /// </summary>
    public class TimerUtility : ITimerUtility
    {
        /// <summary>
        /// Returns a new, stopped timer.
        /// </summary>
        public ITimer CreateTimer()
        {
            return new SystemTimer();
        }

        private class SystemTimer : Timer, ITimer
        {
        }
    }

    /// <summary>
    /// Checks the signed checksum of the site-configuration server's replies.
    /// </summary>
    public static class ChecksumValidatorUtility
    {
        /// <summary>
        /// Returns the SupportAssist certificate of the LocalMachine Root store, or null.
        /// </summary>
        public static X509Certificate2 GetCertFromStore()
        {
            using X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            return store.Certificates.FirstOrDefault(x => x.Subject.Contains("SupportAssist"));
        }

        /// <summary>
        /// Returns the hex SHA-256 of the text's UTF-8 bytes.
        /// </summary>
        public static string GetCheckSumValue(string value)
        {
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
        }

        /// <summary>
        /// Verifies the base64 RSA PKCS#1 SHA-256 signature of the value's UTF-8 bytes with the
        /// SupportAssist certificate's public key.
        /// </summary>
        public static bool VerifyData(string value, string checksum)
        {
            X509Certificate2 certificate = GetCertFromStore();
            if (certificate == null)
            {
                return false;
            }
            using RSA rsa = certificate.GetRSAPublicKey();
            return rsa.VerifyData(Encoding.UTF8.GetBytes(value), Convert.FromBase64String(checksum),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
    }
}
