/*
 * Limits a requested window size to the screen, clamping width and height separately, so 1920x1200
 * on a 1600x900 screen gives 1600x900 and 800x1200 gives 800x900; the aspect ratio is not kept.
 */
using Codice.LogWrapper;

namespace CodiceApp
{
    public static class MaxWindowSize
    {
        public static void GetMaxWindowSize(
            int requestedWidth,
            int requestedHeight,
            int screenWidth,
            int screenHeight,
            out int allowedWidth,
            out int allowedHeight
            )
        {
            mLog.DebugFormat("Desired window bounds: {0}x{1}", requestedWidth, requestedHeight);

            mLog.DebugFormat("Screen bounds: {0}x{1}", screenWidth, screenHeight);

            allowedWidth = (requestedWidth <= screenWidth) ? requestedWidth : screenWidth;
            allowedHeight = (requestedHeight <= screenHeight) ? requestedHeight : screenHeight;

            mLog.DebugFormat("Final window bounds: {0}x{1}", allowedWidth, allowedHeight);
        }

        static readonly ILog mLog = LogManager.GetLogger("MaxWindowSize");
    }
}
