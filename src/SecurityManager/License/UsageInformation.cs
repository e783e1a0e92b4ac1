/*
 * Usage record holding the install date, last usage date and days-expired flag. It is stored in
 * the database as XML passed through CryptoServices. ToString serializes the record and ciphers
 * the XML, and the string constructor deciphers and deserializes it, so stored text must come from
 * ToString. The public fields and the parameterless constructor are what XmlSerializer needs.
 */
using System;
using System.IO;
using System.Xml.Serialization;

using Codice.Utils;

namespace SecurityManager.License
{
    [Serializable()]
    public class UsageInformation
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to deserialize.
        /// </summary>
        public UsageInformation()
        {
        }

        // Used for the write
        public UsageInformation(DateTime installDate)
        {
            InstallDate = installDate;
            LastUsageDate = installDate;
            LimitedDaysExpired = false;
        }

        // Used for the read
        public UsageInformation(string data)
        {
            // Text not produced by ToString fails here or in Deserialize, and the exception
            // reaches the caller.
            data = CryptoServices.GetClearPassword(data);

            TextReader stringReader = new StringReader(data);

            XmlSerializer serializer = new XmlSerializer(typeof(UsageInformation));

            // Deserialization yields a separate object, whose fields are copied into this one.
            UsageInformation usage = (UsageInformation)serializer.Deserialize(stringReader);

            stringReader.Close();

            InstallDate = usage.InstallDate;
            LastUsageDate = usage.LastUsageDate;
            LimitedDaysExpired = usage.LimitedDaysExpired;
        }

        public override string ToString()
        {
            StringWriter result = new StringWriter();

            XmlSerializer serializer = new XmlSerializer(typeof(UsageInformation));

            serializer.Serialize(result, this);

            result.Close();

            // The XML is ciphered before it is returned for storage.
            return CryptoServices.GetCipherPassword(result.ToString());
        }

        public DateTime InstallDate;
        public DateTime LastUsageDate;
        public bool LimitedDaysExpired;

        const string KEY = "class";
    }
}
