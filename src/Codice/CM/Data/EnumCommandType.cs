/*
 * Command kinds: normal, insert data and fill ACL, numbered 0 to 2.
 */
namespace Codice.CM.Data
{
    public enum EnumCommandType
    {
        cmdNormal,
        cmdInsertData,
        cmdFillACL
    } ;
}
