/*
 * Holds a data folder URL, a shared access signature and an encryption flag as serializable public
 * fields, with no logic.
 */
using Newtonsoft.Json;
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class CloudStorageSasConfiguration
    {
        public string DataFolderUrl;
        public bool IsEncrytionNeeded;
        public string SharedAccessSignature;
    }
}
