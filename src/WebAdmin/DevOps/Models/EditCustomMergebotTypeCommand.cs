/*
 * Offers the same choice for custom mergebot types: apply, or apply and restart.
 */
namespace WebAdmin.DevOps.Models
{
    public enum EditCustomMergebotTypeCommand
    {
        Apply,
        ApplyAndRestart
    }
}
