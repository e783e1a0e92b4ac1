/*
 * Reads and writes ServerConfigData as XML with XmlSerializer. RemotingConf uses Load and Save
 * together to update settings in place.
 */
using System.IO;
using System.Xml.Serialization;

using Codice.CM.Server;

namespace WebAdmin.Configuration.Controllers
{
    internal static class ServerConfigDataFile
    {
        /// <summary>
        /// A missing file and a zero-length file both give a default object, so callers get a
        /// non-null result instead of an XML error.
        /// </summary>
        internal static ServerConfigData Load(string filename)
        {
            if (!File.Exists(filename))
                return new ServerConfigData();

            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                if (fs.Length == 0)
                    return new ServerConfigData();

                XmlSerializer serializer = new XmlSerializer(typeof(ServerConfigData));
                return (ServerConfigData)serializer.Deserialize(fs);
            }
        }

        internal static void Save(string filename, ServerConfigData data)
        {
            // FileMode.Create truncates an existing file, so data replaces the whole document.
            using (FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
            {
                XmlSerializer serializer = new XmlSerializer(
                    typeof(ServerConfigData));

                serializer.Serialize(fs, data);
            }
        }
    }
}
