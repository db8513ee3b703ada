/*
 * One article carrying a single part of a file; CompareTo orders parts by PartNo for the sorts in
 * Release.UpdateStats.
 */
using System;

namespace ReleaseExtractor.classes
{
    public class ReleaseFilePart : IComparable<ReleaseFilePart>
    {
        public string MessageId { get; set; }
        public int PartNo { get; set; }
        public int Size { get; set; } //bytes
        public long MessageIndexId { get; set; }
        public DateTime Date { get; set; }

        public int CompareTo(ReleaseFilePart obj)
        {
            return this.PartNo.CompareTo(obj.PartNo);
        }
    }
}
