/*
 * Tracks users as active or inactive: it switches a SEID either way, tests its state, counts or
 * lists each group, and initializes from all repositories.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface ISeidActivator
    {
        void ActivateUser(SEID seid);
        void DeactivateUser(SEID seid);
        bool IsActiveUser(SEID user);
        bool IsInactiveUser(SEID user);
        int GetNumActiveUsers();
        int GetNumInactiveUsers();
        SEID[] GetAllInactiveUsers();
        SEID[] GetAllActiveUsers();
        void InitializeFromAllRepositories();
    }
}
