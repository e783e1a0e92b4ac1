using System;

namespace WebAdmin.Configuration.Controllers
{
    /// <summary>
    /// JSON answer with the id of the support bundle just created, to download it by.
    /// </summary>
    public class CreateBundleResult
    {
        public readonly Guid BundleGuid;

        public CreateBundleResult(Guid bundleGuid)
        {
            BundleGuid = bundleGuid;
        }
    }
}
