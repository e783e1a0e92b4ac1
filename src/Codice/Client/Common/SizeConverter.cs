using System.Globalization;

namespace Codice.Client.Common
{
    public static class SizeConverter
    {
        /// <summary>
        /// A byte count as readable text with the largest unit that keeps the number at least 1:
        /// "512 bytes", "1.50 KB", "3.00 MB", "2.25 GB", "1.00 TB".
        /// </summary>
        public static string ConvertToSizeString(long size)
        {
            if (size < KB && size > -KB)
                return string.Format(CultureInfo.InvariantCulture, "{0} bytes", size);

            string[] units = new string[] { "KB", "MB", "GB", "TB" };

            double value = size / (double)KB;
            int unit = 0;
            while (unit < units.Length - 1 && (value >= KB || value <= -KB))
            {
                value /= KB;
                unit++;
            }

            return string.Format(CultureInfo.InvariantCulture, "{0:0.00} {1}", value, units[unit]);
        }

        const long KB = 1024;
    }
}
