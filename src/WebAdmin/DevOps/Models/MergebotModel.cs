namespace WebAdmin.DevOps.Models
{
    /// <summary>
    /// A configured mergebot as the dashboard shows it, with today's merge reports count.
    /// </summary>
    public class MergebotModel
    {
        public readonly string Name;
        public readonly string Type;
        public readonly string Description;
        public readonly MergebotStatus Status;
        public readonly int ReportsCount;

        public MergebotModel(
            string name,
            string type,
            string description,
            MergebotStatus status,
            int reportsCount)
        {
            Name = name;
            Type = type;
            Description = description;
            Status = status;
            ReportsCount = reportsCount;
        }
    }
}
