/*
 * One history entry for an item, with the changeset, branch, owner, date and comment of a
 * revision, its parent revision number, and a HistoryType written in JSON by its name.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WebAdmin.WebApi.Models
{
    public class HistoryModel
    {
        public int Changeset { get; set; }
        public string Owner { get; set; }
        public DateTime Date { get; set; }
        public string Branch { get; set; }
        public string Comment { get; set; }
        public int Revision { get; set; }
        public int ParentRevision { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public HistoryType Type { get; set; }
    }
}
