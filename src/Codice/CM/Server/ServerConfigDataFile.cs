/*
 * Loads and saves ServerConfigData as XML. A missing or zero-length file yields a fresh object
 * with every field at its initializer. A file that fails to deserialize is logged as fatal and
 * rethrown as ServerConfCmException, carrying the file name and the error message.
 */
using System;
using System.IO;
using System.Xml.Serialization;

using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.Server
{
    public class ServerConfigDataFile
    {
        public static ServerConfigData Load(string filename)
        {
            if (!File.Exists(filename))
                return new ServerConfigData();
            try
            {
                using (FileStream file = new FileStream(filename,
                    FileMode.OpenOrCreate, FileAccess.Read))
                {
                    if (file.Length == 0)
                        return new ServerConfigData();

                    // The exceptions caught below include malformed XML and values that don't fit
                    // a field's type.
                    XmlSerializer s = new XmlSerializer(typeof(ServerConfigData));
                    return (ServerConfigData)s.Deserialize(file);
                }
            }
            catch (Exception ex)
            {
                log.FatalFormat("There was a problem in the server's configuration file {0}. Error: {1}", filename, ex.Message);

                throw new ServerConfCmException(
                    "ERROR_SERVERCONFIGHASERRORS",
                    new object[] { filename, ex.Message });
            }
        }

        public static void Save(
            string filename, ServerConfigData data)
        {
            // FileMode.Create truncates an existing file, so the saved XML fully replaces the old
            // content and no backup is kept.
            using (FileStream file = new FileStream(filename,
                FileMode.Create, FileAccess.Write))
            {
                XmlSerializer s = new XmlSerializer(typeof(ServerConfigData));
                s.Serialize(file, data);
            }
        }
        private static readonly ILog log = LogManager.GetLogger(
            typeof(ServerConfigData));
    }
}
