/*
 * Defines a service lifecycle: initialize, shut down, and receive a ServiceGarage.
 */
namespace Codice.CM.Server
{
    public interface ICmService
    {
        void InitService();
        void ShutdownService();
        void SetGarage(ServiceGarage garage);
    }
}
