/*
 * Tree node for an item listing: one revision's metadata, flags for directory and xlink, and
 * Children holding nested ItemModel nodes, so a listing can carry contents recursively.
 */
using System;
using System.Collections.Generic;

namespace WebAdmin.WebApi.Models
{
    public class ItemModel
    {
        public int Revision { get; set; }
        public string Item { get; set; }
        public int Size { get; set; }
        public string Branch { get; set; }
        public int Changeset { get; set; }
        public string Owner { get; set; }
        public DateTime Date { get; set; }
        public string Repository { get; set; }
        public bool IsDirectory { get; set; }
        public bool IsXlink { get; set; }
        public IEnumerable<ItemModel> Children { get; set; }
    }
}
