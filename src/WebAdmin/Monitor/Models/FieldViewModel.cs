/*
 * Holds one field to show: its label, id, raw value and unit.
 */
namespace WebAdmin.Monitor.Models
{
    public class FieldViewModel
    {
        public string Label { get; set; }
        public string Id { get; set; }
        public object Value { get; set; }
        public string Unit { get; set; }
    }
}
