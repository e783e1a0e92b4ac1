/*
 * Byte-backed working modes whose values do not follow declaration order: LDAP is 2, Manual is 3
 * and AD is 4.
 */
namespace Codice.CM.Common
{
    public enum SEIDWorkingMode : byte
    {
        NameWorkingMode = 0,
        NameIDWorkingMode = 1,
        ADWorkingMode = 4,
        LDAPWorkingMode = 2,
        ManualWorkingMode = 3,
        UPWorkingMode = 5,
        TubeWorkingMode = 6
    }
}
