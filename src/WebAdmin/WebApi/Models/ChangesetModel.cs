/*
 * Changeset record for the web API. It holds both Id and ChangesetId, plus its parent's changeset
 * id and a Guid; branch and type are plain strings.
 */
using System;

namespace WebAdmin.WebApi.Models
{
    public class ChangesetModel
    {
        public int Id { get; set; }
        public int ChangesetId { get; set; }
        public string RepositoryId { get; set; }
        public int ParentChangesetId { get; set; }
        public string Branch { get; set; }
        public DateTime Date { get; set; }
        public Guid Guid { get; set; }
        public string Owner { get; set; }
        public string Comment { get; set; }
        public string Type { get; set; }
    }
}
