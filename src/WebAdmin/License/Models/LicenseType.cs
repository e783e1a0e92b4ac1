/*
 * License kinds: perpetual or subscription.
 */
namespace WebAdmin.License.Models
{
    public enum LicenseType
    {
        Perpetual,
        Subscription
    }
}
