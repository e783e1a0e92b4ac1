/*
 * Receives license validity notices, each with an expired flag.
 */
namespace Codice.CM.Server
{
    public interface IValidLicenseNotification
    {
        void SetValid(bool bIsExpired);
    }
}
