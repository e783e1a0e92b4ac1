using System.Collections.Generic;

namespace WebAdmin.DevOps.Models
{
    /// <summary>
    /// The configured mergebots and plugs shown on the dashboard.
    /// </summary>
    public class DashboardModel
    {
        public List<MergebotModel> Mergebots { get; set; }
        public List<PlugModel> Plugs { get; set; }

        public bool IsEmpty()
        {
            return Mergebots.Count == 0 && Plugs.Count == 0;
        }
    }
}
