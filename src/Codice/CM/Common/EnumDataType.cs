/*
 * Serializable 16-bit choice between enData (0) and enExternal (1).
 */
namespace Codice.CM.Common
{
    [System.Serializable]
    public enum EnumDataType : short
    {
        enData = 0,
        enExternal = 1,
    }
}
