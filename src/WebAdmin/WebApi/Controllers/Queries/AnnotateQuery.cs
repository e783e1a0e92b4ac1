using Codice.CM.Common;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.Queries
{
    public partial class AnnotateQuery : IAnnotateQuery
    {
    }
}
