/*
 * Records the element ids added, modified and deleted in one numbered revision, with its time and
 * project title; each set keeps an id only once.
 */
using System;
using System.Collections.Generic;

namespace RevitMcpAddin
{
    public class RevisionDelta
    {
        public long Revision { get; set; }
        public DateTime Timestamp { get; set; }
        public HashSet<long> AddedIds { get; set; } = new HashSet<long>();
        public HashSet<long> ModifiedIds { get; set; } = new HashSet<long>();
        public HashSet<long> DeletedIds { get; set; } = new HashSet<long>();
        public string ProjectTitle { get; set; } = "";
    }
}
