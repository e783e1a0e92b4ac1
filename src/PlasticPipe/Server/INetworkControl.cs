/*
 * Pauses and resumes accepting connections, or stops the network.
 */
namespace PlasticPipe.Server
{
    interface INetworkControl
    {
        void PauseAccept();
        void RestartAccept();
        void Stop();
    }
}
