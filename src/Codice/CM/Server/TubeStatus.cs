/*
 * Gates tube connection on a feature flag that starts off and is set through
 * SetPlasticTubeFeature. Connecting while the flag is off throws UNLICENSED_TUBE_FEATURE, whereas
 * disconnecting and the connected check call TubeServerChannel directly.
 */
using PlasticPipe.Remoting.Tcp;
using Codice.CM.Common;

namespace Codice.CM.Server
{
    public class TubeStatus
    {
        public void ConnectToPlasticTube(int connTimeoutMillisec)
        {
            if (!mbPlasticTubeFeature)
                throw new CmException("UNLICENSED_TUBE_FEATURE");

            TubeServerChannel.ConnectToPlasticTube(connTimeoutMillisec);
        }

        public void DisconnectFromPlasticTube()
        {
            TubeServerChannel.DisconnectFromPlasticTube();
        }

        public bool IsConnectedToPlasticTube()
        {
            return TubeServerChannel.IsConnectedToPlasticTube();
        }

        public void SetPlasticTubeFeature(bool enabled)
        {
            mbPlasticTubeFeature = enabled;
        }

        internal bool IsTubeEnabled() { return mbPlasticTubeFeature; }

        bool mbPlasticTubeFeature = false;
    }
}
