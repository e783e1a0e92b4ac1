/*
 * Converts EnumRevisionType values to and from their enum member names, covering directory, text
 * file, binary file and symlink.
 */
using Codice.CM.Common.Serialization;

namespace Codice.CM.Common
{
    public class SEnumRevisionType
    {
        /// <summary>
        /// Names are computed once from ToString, so Get accepts exactly the member names, such as
        /// "enTextFile", compared case-sensitively.
        /// </summary>
        static readonly string senDirectory = EnumRevisionType.enDirectory.ToString();
        static readonly string senTextFile = EnumRevisionType.enTextFile.ToString();
        static readonly string senBinaryFile = EnumRevisionType.enBinaryFile.ToString();
        static readonly string senSymLink = EnumRevisionType.enSymLink.ToString();

        public static EnumRevisionType Get(string type)
        {
            if (type == senDirectory)
                return EnumRevisionType.enDirectory;
            if (type == senTextFile)
                return EnumRevisionType.enTextFile;
            if (type == senBinaryFile)
                return EnumRevisionType.enBinaryFile;
            if (type == senSymLink)
                return EnumRevisionType.enSymLink;

            // An unknown or null string fails the assertion and, if execution goes on, falls back
            // to enDirectory.
            CmAssert.AssertTrue(false);
            return EnumRevisionType.enDirectory;
        }

        public static string GetString(EnumRevisionType type)
        {
            switch (type)
            {
                case EnumRevisionType.enDirectory:
                    return senDirectory;

                case EnumRevisionType.enBinaryFile:
                    return senBinaryFile;

                case EnumRevisionType.enTextFile:
                    return senTextFile;

                case EnumRevisionType.enSymLink:
                    return senSymLink;
            }

            // Any other value fails the assertion and, if execution goes on, yields an empty
            // string.
            CmAssert.AssertTrue(false);
            return "";
        }
    }
}
