/*
 * Branch record for the web API. The repository is kept as a string id and the branch type as free
 * text, not as an enum.
 */
using System;

namespace WebAdmin.WebApi.Models
{
    public class BranchModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string RepositoryId { get; set; }
        public int HeadChangeset { get; set; }
        public DateTime Date { get; set; }
        public string Owner { get; set; }
        public string Comment { get; set; }
        public string Type { get; set; }
    }
}
