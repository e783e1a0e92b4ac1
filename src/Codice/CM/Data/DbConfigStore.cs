/*
 * Saves and loads DbConfig as XML files through XmlSerializer. Both calls take one static lock, so
 * a load in this process never overlaps a save.
 */
using System.IO;

using System.Xml.Serialization;

namespace Codice.CM.Data
{
    public class DbConfigStore
    {
        public static void Save(string filename, DbConfig data)
        {
            lock (mLock)
            {
                // FileMode.Create truncates an existing file, so the previous content is replaced
                // entirely.
                using (var fileStream = new FileStream(filename, FileMode.Create, FileAccess.Write))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(DbConfig));
                    serializer.Serialize(fileStream, data);
                }
            }
        }

        public static DbConfig LoadFromFile(string file)
        {
            lock (mLock)
            {
                // FileMode.Open throws if the file does not exist, and no default DbConfig is
                // returned.
                using (FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(DbConfig));
                    return (DbConfig)serializer.Deserialize(fileStream);
                }
            }
        }

        static object mLock = new object();
    }
}
