/*
 * Holds an organization's name, server, version number and encryption flag, plus optional error
 * details with a code and a message.
 */
using System.Reflection;
namespace PlasticPipe.Client
{
    [Obfuscation(Exclude = true)]
    public class CloudOrganizationRegion
    {
        [Obfuscation(Exclude = true)]
        public class ErrorFields
        {
            public string ErrorCode;
            public string Message;
        }

        public string OrganizationName;
        public string Server;
        public int Version;
        public bool IsEncrypted;
        public ErrorFields Error;
    }
}
