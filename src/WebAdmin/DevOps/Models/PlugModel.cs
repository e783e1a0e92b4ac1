/*
 * Holds one plug's dashboard data in readonly fields that the constructor sets once, so the model
 * cannot change after it is built.
 */
namespace WebAdmin.DevOps.Models
{
    /// <summary>
    /// A configured plug as the dashboard shows it.
    /// </summary>
    public class PlugModel
    {
        public readonly string Name;
        public readonly string PlugType;
        public readonly bool IsBuiltIn;
        public readonly PlugStatus Status;

        public PlugModel(
            string name,
            string plugType,
            bool isBuiltIn,
            PlugStatus status)
        {
            Name = name;
            PlugType = plugType;
            IsBuiltIn = isBuiltIn;
            Status = status;
        }
    }
}
