/*
 * Holds credentials, a container name and an encryption flag as serializable public fields, with
 * no behavior.
 */
using Newtonsoft.Json;
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class CloudStorageConfiguration
    {
        public string Credentials;
        public string Container;
        public bool IsEncrytionNeeded;
    }
}
