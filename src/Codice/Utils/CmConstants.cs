/*
 * Holds a shared time constant: the number of seconds in one minute.
 */
namespace Codice.Utils
{
    public static class CmConstants
    {
        public const int MinuteInSecs = 60;
    }
}
