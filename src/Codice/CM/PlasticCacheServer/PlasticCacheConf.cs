/*
 * Holds the cache daemon settings read from an XML file, with XmlSerializer filling the public
 * fields by name, so renaming or hiding them changes which elements are read. Load opens the file
 * read-only, deserializes it and closes the file in every case. Any failure, such as a missing
 * file or bad XML, is logged as fatal and rethrown as a CmException carrying the file name and
 * message.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.PlasticCacheServer
{
    // Retrieving the data from the Xml will be done via reflection so we need to tell obfuscactor not
    // to rename the properties.
    [Obfuscation(Exclude = true)]
    public class PlasticCacheConf
    {
        public string CachePath;
        /// <summary>
        /// Keeps -1 when the XML has no MaxThreads element, since deserialization only sets the
        /// elements present.
        /// </summary>
        public int MaxThreads = -1;
        public int BufferPoolSize;
        public float MaxCacheSizeInGb;

        public static PlasticCacheConf Load(string filename)
        {
            FileStream fileStream = null;

            try
            {
                fileStream = new FileStream(
                    filename, FileMode.Open, FileAccess.Read);

                XmlSerializer serializer = new XmlSerializer(typeof(PlasticCacheConf));

                return (PlasticCacheConf)serializer.Deserialize(fileStream);
            }
            catch (Exception ex)
            {
                mLog.FatalFormat(
                    "There was a problem in the server's configuration file {0}. Error: {1}",
                    filename, ex.Message);

                throw new CmException("ERROR_SERVERCONFIGHASERRORS", filename, ex.Message);
            }
            finally
            {
                if (fileStream != null)
                    fileStream.Close();
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("PlasticCacheConf");
    }
}
