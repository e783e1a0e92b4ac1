/*
 * Formats TLS certificate validation details as indented multi-line text and writes it to the
 * logger named Channel. Each public entry point starts a StringBuilder with a heading, fills it
 * through the shared Append helpers and logs at a fixed level: debug for valid and accepted
 * certificates, info for rejections and MD5 mismatches, and error for exceptions. The debug entry
 * points return before building anything when debug logging is off. Indentation is two spaces per
 * level, starting at level 1, and each nested block goes one level deeper.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;

namespace PlasticPipe.Certificates
{
    public static class ValidatorLogger
    {
        /// <summary>
        /// Used for connections that arrive with no policy errors; the whole report is skipped
        /// unless debug logging is enabled.
        /// </summary>
        public static void LogValidCertificateInfo(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            if (!Log.IsDebugEnabled())
                return;

            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Valid certificate validation info:");

            AppendValidationInfo(
                sender,
                certificate,
                chain,
                sslPolicyErrors,
                INITIAL_INDENTATION_LEVEL,
                sb);

            Log.DebugFormat(sb.ToString());
        }

        /// <summary>
        /// The heading and error details are written at error level every time, but the sender,
        /// certificate, chain and policy errors are included only when info logging is enabled.
        /// </summary>
        public static void LogValidationCertificateError(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors,
            Exception ex)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Error validating certificate:");

            if (Log.IsInfoEnabled())
                AppendValidationInfo(
                    sender,
                    certificate,
                    chain,
                    sslPolicyErrors,
                    INITIAL_INDENTATION_LEVEL,
                    sb);

            // The exception message and stack trace follow the validation details at the same
            // indentation.
            AppendErrorInfo(ex, INITIAL_INDENTATION_LEVEL, sb);

            Log.Error(sb.ToString());
        }

        /// <summary>
        /// Builds the full report without checking any log level first and writes it at info level.
        /// </summary>
        public static void LogInvalidCertificateError(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Rejected certificate validation info:");

            AppendValidationInfo(
                sender,
                certificate,
                chain,
                sslPolicyErrors,
                INITIAL_INDENTATION_LEVEL,
                sb);

            Log.Info(sb.ToString());
        }

        /// <summary>
        /// Produces the same report as LogValidCertificateInfo under a different heading, for
        /// certificates accepted despite policy errors once the separate certificate and host
        /// checks pass.
        /// </summary>
        internal static void LogAcceptedCertificate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            if (!Log.IsDebugEnabled())
                return;

            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Accepted certificate validation info:");

            AppendValidationInfo(
                sender,
                certificate,
                chain,
                sslPolicyErrors,
                INITIAL_INDENTATION_LEVEL,
                sb);

            Log.DebugFormat(sb.ToString());
        }

        /// <summary>
        /// Reports a certificate refused because its MD5 differs from the stored one; the accepted
        /// side is given only as its MD5 string, and the rejected side with the fields of its
        /// certificate info record.
        /// </summary>
        internal static void LogCertificateWithInvalidMd5(
            string acceptedMd5,
            PlasticCertInfo rejected)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(
                "Rejected certificate because the MD5 of the stored one doesn't match the new received one:");

            sb.AppendLine("Accepted certificate MD5:" + acceptedMd5);
            sb.AppendLine("Rejected certificate:");

            LogCertInfo(rejected, INITIAL_INDENTATION_LEVEL, sb);

            Log.Info(sb.ToString());
        }

        /// <summary>
        /// Writes four entries at the same level in a fixed order: sender, certificate block, chain
        /// block and policy errors.
        /// </summary>
        static void AppendValidationInfo(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors,
            int indentationLvl,
            StringBuilder sb)
        {
            // The sender is written through its ToString, so the text depends on the object passed
            // in.
            AppendProperty(
                "Sender",
                sender,
                indentationLvl,
                sb);

            AppendCertificationInfo(
                certificate,
                indentationLvl,
                sb);

            AppendChainInfo(
                chain,
                indentationLvl,
                sb);

            AppendProperty(
                "SslPolicyErrors",
                sslPolicyErrors,
                indentationLvl,
                sb);
        }

        static void AppendCertificationInfo(
            X509Certificate certificate,
            int indentationLvl,
            StringBuilder sb)
        {
            AppendIndentation(indentationLvl, sb);

            // A missing certificate yields a single indented line instead of a block.
            if (certificate == null)
            {
                sb.AppendLine("Cetificate not available.");
                return;
            }

            sb.AppendLine("Certificate:");
            X509Certificate2 cert2;

            // When conversion to X509Certificate2 succeeds, the richer layout is used, which adds
            // the version but leaves out the serial number; otherwise the basic layout writes the
            // serial instead.
            if (CertificateVersionConverter.TryToConvertToVersion2(certificate, out cert2))
            {
                // The pre-increment puts the fields one level under the heading; at level 1 the
                // heading gets two spaces and the fields get four.
                AppendCertificateV2Info(cert2, ++indentationLvl, sb);
                return;
            }

            AppendCertificateV1Info(certificate, ++indentationLvl, sb);
        }

        static void AppendChainInfo(
            X509Chain chain,
            int indentationLvl,
            StringBuilder sb)
        {
            AppendIndentation(indentationLvl, sb);
            sb.AppendLine("Chain:");

            // Policy and status entries sit one level below the Chain heading.
            indentationLvl++;
            AppendChainPolicy(
                chain.ChainPolicy,
                indentationLvl,
                sb);

            // Chain status is listed only on Windows; on other platforms the block holds just the
            // policy.
            if (PlatformIdentifier.IsWindows())
            {
                AppendChainStatus(
                    chain.ChainStatus,
                    indentationLvl,
                    sb);
            }
        }

        static void AppendChainPolicy(
            X509ChainPolicy chainPolicy,
            int indentationLvl,
            StringBuilder sb)
        {
            AppendIndentation(indentationLvl, sb);

            sb.AppendLine("Policy:");

            // The four policy values are written as enum or date text one level below the Policy
            // heading.
            indentationLvl++;

            AppendProperty(
                "Revocation mode",
                chainPolicy.RevocationMode,
                indentationLvl,
                sb);

            AppendProperty(
                "Revocation flags",
                chainPolicy.RevocationFlag,
                indentationLvl,
                sb);

            AppendProperty(
                "Verification flags",
                chainPolicy.VerificationFlags,
                indentationLvl,
                sb);

            AppendProperty(
                "Verification time",
                chainPolicy.VerificationTime,
                indentationLvl,
                sb);
        }

        static void AppendChainStatus(
            X509ChainStatus[] chainStatus,
            int indentationLvl,
            StringBuilder sb)
        {
            // A null status array is reported as length 0, the same as an empty one, and no status
            // lines follow.
            if (chainStatus == null)
            {
                AppendProperty(
                    "Status length",
                    (int)0,
                    indentationLvl,
                    sb);

                return;
            }

            AppendProperty(
                "Status length",
                chainStatus.Length,
                indentationLvl,
                sb);

            indentationLvl++;

            // Each status is written on its own line one level deeper and shows only its flags,
            // not its description text.
            foreach (X509ChainStatus status in chainStatus)
                AppendProperty(
                    "* Status",
                    status.Status,
                    indentationLvl,
                    sb);
        }

        static void AppendError(
            Exception ex,
            int indentationLvl,
            StringBuilder sb)
        {
            AppendIndentation(indentationLvl, sb);
        }

        static void AppendCertificateV1Info(
            X509Certificate certificate,
            int indentationLvl,
            StringBuilder sb)
        {
            // SHA1 comes from the framework's own certificate hash, while the MD5 is computed
            // separately.
            AppendProperty("SHA1", certificate.GetCertHashString(),
                indentationLvl, sb);

            AppendProperty("MD5", CertificateMd5HashCalculator.GetCertHashString(certificate),
                indentationLvl, sb);

            AppendProperty("Serial", certificate.GetSerialNumberString(),
                indentationLvl, sb);

            AppendProperty("Subject", certificate.Subject, indentationLvl, sb);
            AppendProperty("Issuer", certificate.Issuer, indentationLvl, sb);

            AppendProperty("Expiration", certificate.GetExpirationDateString(),
                indentationLvl, sb);
        }

        static void AppendCertificateV2Info(
            X509Certificate2 certificate,
            int indentationLvl,
            StringBuilder sb)
        {
            AppendProperty("SHA1", certificate.GetCertHashString(),
                indentationLvl, sb);

            AppendProperty("MD5", CertificateMd5HashCalculator.GetCertHashString(certificate),
                indentationLvl, sb);

            AppendProperty("Subject", certificate.Subject, indentationLvl, sb);
            AppendProperty("Issuer", certificate.Issuer, indentationLvl, sb);

            AppendProperty("Expiration", certificate.GetExpirationDateString(),
                indentationLvl, sb);

            AppendProperty("Version", certificate.Version, indentationLvl, sb);
        }

        static void AppendProperty(
            string name,
            object value,
            int indentationLvl,
            StringBuilder sb)
        {
            // Produces one line made of the indentation, the name, a colon, a space and the value;
            // a null value leaves the text after the colon empty.
            AppendIndentation(indentationLvl, sb);
            sb.Append(name);
            sb.Append(": ");
            sb.Append(value);
            sb.AppendLine();
        }

        static void AppendIndentation(int level, StringBuilder sb)
        {
            // Writes the level times two spaces, so level 1 gives two spaces and level 3 gives
            // six; level 0 or below gives none.
            for (int i = 0; i < level * INDENTATION_SPACES; i++)
                sb.Append(' ');
        }

        static void AppendErrorInfo(
            Exception ex,
            int indentationLvl,
            StringBuilder sb)
        {
            AppendIndentation(indentationLvl, sb);

            sb.Append("Error: ");
            sb.AppendLine(ex.Message);
            // The stack trace goes on its own line after the message; an exception that was never
            // thrown has a null trace and adds only an empty line.
            sb.AppendLine(ex.StackTrace);
        }

        /// <summary>
        /// Reads the values already stored on the certificate info record rather than an X509
        /// certificate, including the key algorithm and format that the other layouts leave out.
        /// </summary>
        static void LogCertInfo(
            PlasticCertInfo cert,
            int indentationLvl,
            StringBuilder sb)
        {
            AppendProperty(
                "SHA1",
                cert.CertHashString,
                indentationLvl,
                sb);

            AppendProperty(
                "MD5",
                cert.CalculatedMd5,
                indentationLvl,
                sb);

            AppendProperty(
                "Subject",
                cert.Subject,
                indentationLvl,
                sb);

            AppendProperty(
                "Issuer",
                cert.Issuer,
                indentationLvl,
                sb);

            AppendProperty(
                "Expiration",
                cert.ExpirationDateString,
                indentationLvl,
                sb);

            AppendProperty(
                "KeyAlgorithm",
                cert.KeyAlgorithm,
                indentationLvl,
                sb);

            AppendProperty(
                "Format",
                cert.Format,
                indentationLvl,
                sb);
        }

        /// <summary>
        /// All output goes to this one logger, and its level checks decide which reports get built.
        /// </summary>
        public static readonly ILog Log = LogManager.GetLogger("Channel");

        const int INDENTATION_SPACES = 2;
        /// <summary>
        /// Entries directly under each report's heading start at this level, two spaces in.
        /// </summary>
        const int INITIAL_INDENTATION_LEVEL = 1;
    }
}
