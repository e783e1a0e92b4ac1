/*
 * Holds two enums: EnumSOTClassType, with implicit values 0 to 8 in the order written, and
 * ClientRequest, where Version is 0 and UnknownCommand is 100.
 */
using System;

namespace Codice.CM.Server

{
    public enum EnumSOTClassType
    {
        SOTRepositoryServer,
        SOTRepository,
        SOTRepObject,
        SOTCreationData,
        SOTRepositoryCreationData,
        SOTRepObjectCreationData,
        SOTItemInBranchCreationData,
        SOTReplicatedRepository,
        SOTReplicatedRepObject
    };

    public enum ClientRequest
    {
        Version = 0,
        UnknownCommand = 100
    }
    
}
