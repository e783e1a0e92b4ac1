/*
 * Groups the coloured text regions that fall within one numbered line.
 */
using System.Collections.Generic;

namespace WebAdmin.WebApi.Models
{
    public class InsideLineRegion
    {
        public int Line { get; set; }
        public List<InsideLineTextRegion> Regions { get; set; }
    }
}
