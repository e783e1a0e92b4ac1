using System.Collections.Generic;

namespace WebAdmin.DevOps.Models
{
    /// <summary>
    /// The mergebot types, built-in and custom, listed on the mergebots page.
    /// </summary>
    public class MergebotTypesModel
    {
        public IEnumerable<BuiltInMergebotTypeModel> BuiltInMergebotTypes { get; set; }
        public IEnumerable<CustomMergebotTypeModel> CustomMergebotTypes { get; set; }
    }
}
