/*
 * Label record for the web API. It holds the changeset the label points at, the repository id as a
 * string, the type as text and a Guid.
 */
using System;

namespace WebAdmin.WebApi.Models
{
    public class LabelModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string RepositoryId { get; set; }
        public int Changeset { get; set; }
        public DateTime Date { get; set; }
        public string Owner { get; set; }
        public string Comment { get; set; }
        public string Type { get; set; }
        public Guid Guid { get; set; }
    };
}
