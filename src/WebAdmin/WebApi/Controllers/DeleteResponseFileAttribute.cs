/*
 * An action filter that deletes the file on disk behind a FileStreamResult once the result has
 * executed. Results of other types are left alone, and so are stream results whose stream is not a
 * FileStream.
 */
using System.IO;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace WebAdmin.WebApi.Controllers
{
    public class DeleteResponseFileAttribute : ActionFilterAttribute
    {
        public override void OnResultExecuted(ResultExecutedContext filterContext)
        {
            var fileStreamResult = filterContext.Result as FileStreamResult;

            if (fileStreamResult == null)
            {
                return;
            }

            if (!(fileStreamResult.FileStream is FileStream))
            {
                return;
            }

            var fileStream = (FileStream)fileStreamResult.FileStream;
            // The file is located through the FileStream's Name, which is its path.
            System.IO.File.Delete(fileStream.Name);
        }
    }
}
