/*
 * Holds the key strings for saved window state; note that LocationX maps to "LEFT" and LocationY
 * to "TOP".
 */
namespace Codice.Client.Common
{
    public static class WindowSettings
    {
        public const string Maximized = "MAXIMIZED";
        public const string Width = "WIDTH";
        public const string Height = "HEIGHT";
        public const string LocationX = "LEFT";
        public const string LocationY = "TOP";
    }
}
