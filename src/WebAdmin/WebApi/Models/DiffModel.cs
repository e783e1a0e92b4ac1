/*
 * Describes a diff between two specs for the web API. DiffModel holds the header fields and a list
 * of named categories, and each category lists DiffRevisionModel entries, one per file. ObjectType
 * is written by enum name.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using Codice;
using Codice.CM.Common;


namespace WebAdmin.WebApi.Models
{
    public class DiffModel
    {
        public string Author { get; set; }
        public string Comment { get; set; }
        public DateTime Timestamp { get; set; }
        public string Source { get; set; }
        public string Destination { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public DiffObject ObjectType { get; set; }
        public string Repository { get; set; }
        public IEnumerable<DiffCategoryModel> Diffs { get; set; }
    }

    public class DiffCategoryModel
    {
        public string Name { get; set; }
        public IEnumerable<DiffRevisionModel> Files { get; set; }
    }

    public class DiffRevisionModel
    {
        public long ItemId { get; set; }
        public string Path { get; set; }
        public string SrcPath { get; set; }
        /// <summary>
        /// Either revision may be null, and a null is written as JSON null.
        /// </summary>
        public int? SourceRev { get; set; }
        public int? DstRev { get; set; }
        public DateTime Timestamp { get; set; }
        public string RepoName { get; set; }
        public XlinkInfo Xlink { get; set; }

        /// <summary>
        /// Status stays on the object but is left out of the JSON.
        /// </summary>
        [JsonIgnore]
        public DiffNodeStatus Status { get; set; }


        /// <summary>
        /// Holds the xlink path and the source and destination changeset numbers as long values.
        /// </summary>
        public class XlinkInfo
        {
            public string Path { get; set; }
            public long SrcCset { get; set; }
            public long DstCset { get; set; }
        }
    }
}
