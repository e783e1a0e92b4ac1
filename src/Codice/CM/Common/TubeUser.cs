/*
 * Pairs a user name with a flag for whether that user is connected.
 */
namespace Codice.CM.Common
{
    public class TubeUser
    {
        public string Name;
        public bool Connected;
    }
}
