/*
 * A stored mergebot report: a timestamp, the repository and branch it concerns, and a list of
 * entries that each carry text, a link, a type and a value.
 */
using System;
using System.Collections.Generic;

namespace WebAdmin.WebApi.Controllers.Devops.Data.Mergebots
{
    public class MergeReport
    {
        public DateTime Timestamp { get; set; }
        public string RepositoryId { get; set; }
        public int BranchId { get; set; }
        public List<Entry> Properties { get; set; }

        public class Entry
        {
            public string Text { get; set; }
            public string Link { get; set; }
            public string Type { get; set; }
            public string Value { get; set; }
        }
    }
}
