/*
 * Describes an externally stored data block by a volume GUID, a comment and a file name, and
 * converts it to and from a byte array of three Unicode strings in that order. Create and
 * NewFileName build names as base-repId-revId, and the segmented forms append -segment for any
 * segment other than zero.
 */
using System;
using System.IO;
using System.Text;

using Codice.LogWrapper;

namespace Codice.CM.Common.Serialization
{
    public class ExternalDataInfo
    {
        public ExternalDataInfo() { }

        public static ExternalDataInfo FromByteArray(byte[] extData)
        {
            MemoryStream ms = new MemoryStream(extData);

            BinaryReader reader = new BinaryReader(ms, System.Text.Encoding.Unicode);

            try
            {
                ExternalDataInfo result = new ExternalDataInfo();
                string lsVolume = reader.ReadString();
                result.Volume = new Guid(lsVolume);
                result.Comment = reader.ReadString();
                result.mFileName = reader.ReadString();
                return result;
            }
            catch(IOException ex)
            {
                // Only IOException is logged and turned into null. A volume string that is not a
                // valid GUID raises FormatException from the Guid constructor, and that reaches
                // the caller.
                mLog.ErrorFormat("Error reading external data info block {0}", ex.Message);
                return null;
            }
            finally
            {
                reader.Close();
                ms.Close();
            }
        }

        public static ExternalDataInfo Create(
            Guid volume,
            string comment,
            string baseFileName,
            RepId repId,
            long revId)
        {
            ExternalDataInfo result = new ExternalDataInfo();
            result.Volume = volume;
            result.Comment = comment;
            result.mFileName = string.Format(
                    "{0}-{1}-{2}",
                    baseFileName,
                    repId,
                    revId);
            return result;
        }

        /// <summary>
        /// Example: base "blob", revId 7 and segment 3 give "blob-&lt;repId&gt;-7-3", with repId in
        /// its string form. Segment 0 gives the same name that Create stores.
        /// </summary>
        public static string NewFileName(
            RepId repId,
            long revId,
            ulong segment,
            string baseFileName)
        {
            if (segment == 0)
                return string.Format(
                    "{0}-{1}-{2}", baseFileName, repId, revId);

            return string.Format(
                "{0}-{1}-{2}-{3}", baseFileName, repId, revId, segment);
        }

        public byte[] ToByteArray()
        {
            MemoryStream ms = new MemoryStream();
            try
            {
                PlasticBinaryWriter writer = new PlasticBinaryWriter(
                    ms, System.Text.Encoding.Unicode);
                writer.WriteString(Volume.ToString());
                
                // A null comment is written as an empty string, so it reads back as empty, not
                // null.
                if (Comment == null)
                    writer.WriteString(string.Empty);
                else
                    writer.WriteString(Comment);

                writer.WriteString(mFileName);
            
                writer.Close();
                return ms.GetBuffer();
            }
            finally
            {
                ms.Close();
            }
        }

        /// <summary>
        /// Appends the segment to the stored name, so segment 0 returns the name unchanged. For a
        /// name made by Create, this matches NewFileName for the same segment.
        /// </summary>
        public string GetFileName(ulong segment)
        {
            if (segment == 0)
                return mFileName;

            return String.Format(
                "{0}-{1}",
                mFileName,
                segment);
        }

        static readonly ILog mLog = LogManager.GetLogger("ExternalData");

        public Guid Volume;
        public string Comment;
        string mFileName;
    }
}
