/*
 * Holds the tube-server specification prefix and a default tube server name.
 */
namespace Codice.CM.Common
{
    public class TubeConstants
    {
        public const string TubePrefix = "tube:";
        public const string DefaultTubeServer = "tube.example";
    }
}
