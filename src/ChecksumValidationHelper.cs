/*
 * Installs a public certificate, read from a file beside the running assembly, into the local
 * machine's trusted root store. It also checks the checksum carried in a site configuration
 * response. ValidateChecksum uses the two generated regexes to cut the raw JSON text of the
 * siteConfiguration value out of the serialized response. It then hands that text and the
 * response's checksum to IsChecksumValidated, which delegates to ChecksumValidatorUtility. Both
 * public methods log exceptions and report failure as false instead of throwing.
 */
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.Utilities;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace Torritix.SupportAssist.Client.Plugin.SiteConfiguration
{
    [SupportedOSPlatform("windows")]
    public partial class ChecksumValidationHelper : IChecksumValidationHelper
    {
        private readonly ILogger _logger = LogManager.GetLogger(typeof(ChecksumValidationHelper));

        /// <summary>
        /// Install Public Certificate for Checksum Validation
        /// </summary>
        /// <returns>return true if certificate is installed successfully else false</returns>
        public bool InstallCertificate()
        {
            _logger.Info("Install Public Certificate for Checksum Validation.");

            try
            {
                // The certificate file is looked up in the directory that holds the executing
                // assembly, not in the current working directory.
                var folderPath = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName;
                var filePath = Path.Combine(folderPath, "SupportAssist.crt");

                X509Certificate2 cert = null;

                _logger.Info("Fetching certificate from install folder");
                if (!File.Exists(filePath))
                {
                    _logger.Debug("Public Certificate not available for installation.");
                    return false;
                }

                // Wrapping the loaded certificate in X509Certificate2 exposes Thumbprint, which is
                // used below to decide whether the installed certificate must be replaced.
                cert = new X509Certificate2(X509Certificate.CreateFromCertFile(filePath));

                _logger.Debug("Open the certificate store for adding or removing certificate");
                X509Certificate2 installedCertificate = ChecksumValidatorUtility.GetCertFromStore();

                using X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                // Writing to the LocalMachine root store usually needs elevated rights; if Open,
                // Remove or Add throws, the catch logs it and the method returns false.
                store.Open(OpenFlags.ReadWrite);

                // Remove old certificate if it differs from the new one.
                if (installedCertificate != null && !string.Equals(cert.Thumbprint, installedCertificate.Thumbprint))
                {
                    _logger.Info("Remove old certificate and install the new certificate.");
                    store.Remove(installedCertificate);
                }

                _logger.Info("Install new certificate");
                store.Add(cert);
                store.Close();
            }
            catch (Exception ex)
            {
                _logger.Error("Certificate Installation Failed. Exception is " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Validate the generated checksum with the Site Configuration checksum
        /// </summary>
        /// <param name="serializedResponse">The site configuration response as serialized string</param>
        /// <param name="siteConfigurationResponse">parsed site configuration response object</param>
        /// <returns>The status of validation</returns>
        public bool ValidateChecksum(string serializedResponse, SiteConfigurationResponse siteConfigurationResponse)
        {
            // Stays false unless IsChecksumValidated returns. A null serializedResponse, or one
            // without the siteConfiguration key, throws in ExtractSiteConfigurationJson and lands
            // in the catch.
            var res = false;
            try
            {
                _logger.Info("Validating Checksum.");
                string input = ExtractSiteConfigurationJson(serializedResponse);
                // A null response object passes a null checksum on through the null-conditional
                // access rather than throwing here.
                res = IsChecksumValidated(siteConfigurationResponse?.Checksum, input);
                _logger.Info($"ValidateChecksum completed : {res}");
            }
            catch (Exception ex)
            {
                _logger.Error("Exception while validating checksum : " + ex.Message + " ");
            }
            return res;
        }

        private static string ExtractSiteConfigurationJson(string jsonInput)
        {
            // Example: for {"siteConfiguration":{"a":1},"checkSum":"x"} the first split keeps
            // {"siteConfiguration":{"a":1}. The second split yields "{" and {"a":1}, so {"a":1} is
            // returned. If the checkSum separator is not matched exactly, everything after the
            // siteConfiguration key is returned. If that key is not matched, index 1 is out of
            // range.
            var checkSumSplitResult = CheckSumRegex().Split(jsonInput);
            var configSplitResult = SiteConfigRegex().Split(checkSumSplitResult[0]);
            return configSplitResult[1];
        }

        private bool IsChecksumValidated(string checksum, string input)
        {
            var res = false;
            try
            {
                // Any exception from computing or verifying the value is logged and reported as
                // false, so it never propagates out of ValidateChecksum.
                var checkSumValue = ChecksumValidatorUtility.GetCheckSumValue(input);
                res = ChecksumValidatorUtility.VerifyData(checkSumValue, checksum);
            }
            catch (Exception ex)
            {
                _logger.Error("Exception in Checksum validation : " + ex.Message);
            }
            return res;
        }

        [GeneratedRegex(",\"checkSum\":")]
        private static partial Regex CheckSumRegex();

        [GeneratedRegex("\"siteConfiguration\":")]
        private static partial Regex SiteConfigRegex();
    }
}
