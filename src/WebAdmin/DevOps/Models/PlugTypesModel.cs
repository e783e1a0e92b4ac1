using System.Collections.Generic;

namespace WebAdmin.DevOps.Models
{
    /// <summary>
    /// The plug types, built-in and custom, listed on the plugs page.
    /// </summary>
    public class PlugTypesModel
    {
        public IEnumerable<BuiltInPlugTypeModel> BuiltInPlugTypes { get; set; }
        public IEnumerable<CustomPlugTypeModel> CustomPlugTypes { get; set; }
    }
}
