/*
 * Annotation lookup that yields AnnotateModel entries for one revision in a repository, queried
 * under the caller's SEID.
 */
using System.Collections.Generic;

using Codice.CM.Common;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    public interface IAnnotateQuery
    {
        IEnumerable<AnnotateModel> Get(RepId repId, int revisionId, SEID seid);
    }
}
