/*
 * Operations that can take a lock, with explicit values 0 to 17.
 */
namespace Codice.CM.Common
{
    public enum LockingOperationType
    {
        /// <summary>
        /// None is the zero value, so a default-initialised field of this type reads as None.
        /// </summary>
        None = 0,
        Add = 1,
        ApplyLocalChanges = 2,
        Checkin = 3,
        Checkout = 4,
        Copy = 5,
        IncomingChanges = 6,
        Merge = 7,
        Move = 8,
        Rebase = 9,
        Revert = 10,
        SetSelector = 11,
        Status = 12,
        Test = 13,
        Undelete = 14,
        Undo = 15,
        Update = 16,
        WorkspaceTree = 17,
    }
}
