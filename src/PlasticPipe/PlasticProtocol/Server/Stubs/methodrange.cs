/*
 * Holds two method codes and reports whether a code lies between them, both ends included.
 */
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    public class MethodRange
    {
        public PlasticMethods Begin;
        public PlasticMethods End;

        public bool Contains(PlasticMethods method)
        {
            return Begin <= method && method <= End;
        }
    }
}
