/*
 * Reports whether the repositories database, one repository's database or the workspace database
 * exists.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    internal interface IDatabaseControl
    {
        bool RepositoriesDbExists();
        bool RepositoryDbExists(RepId repId);
        bool WorkspaceDbExists();
    }
}
