/*
 * Lets the host register optional callbacks that run before and after a method invocation. Both
 * start null, each setter replaces the previous callback, and a null callback makes the matching
 * Run method do nothing.
 */
namespace PlasticPipe.Server
{
    public static class BeforeAfterInvokeMethod
    {
        public delegate void RunMethodDelegate();

        public static void SetBeforeInvokeMethodDelegate(RunMethodDelegate before)
        {
            mBeforeInvokeMethod = before;
        }

        public static void SetAfterInvokeMethodDelegate(RunMethodDelegate after)
        {
            mAfterInvokeMethod = after;
        }

        internal static void RunBefore()
        {
            if (mBeforeInvokeMethod == null)
                return;

            mBeforeInvokeMethod();
        }

        internal static void RunAfter()
        {
            if (mAfterInvokeMethod == null)
                return;

            mAfterInvokeMethod();
        }

        static RunMethodDelegate mBeforeInvokeMethod = null;
        static RunMethodDelegate mAfterInvokeMethod = null;
    }
}
