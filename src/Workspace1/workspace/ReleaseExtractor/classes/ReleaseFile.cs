/*
 * One file of a release. Its articles are collected in Parts, keyed by part number, alongside the
 * subject, poster and position taken from the first article seen. getSize sums the part byte
 * counts into a long, and CompareTo orders files by FileNumber for the sort in Release.IsComplete.
 */
using System;
using System.Collections.Generic;

namespace ReleaseExtractor.classes
{
    public class ReleaseFile : IComparable<ReleaseFile>
    {
        public string Subject { get; set; }
        public string FileName { get; set; }
        public Dictionary<int, ReleaseFilePart> Parts { get; set; }
        public int TotalFileParts { get; set; }
        public int FileNumber { get; set; }
        public string PostedBy { get; set; }

        public ReleaseFile() {
            this.Parts = new Dictionary<int, ReleaseFilePart>();
        }

        public long getSize()
        {
            long size = 0;
            foreach (ReleaseFilePart part in this.Parts.Values)
            {
                size += part.Size;
            }
            return size;
        }

        public int CompareTo(ReleaseFile obj)
        {
            return this.FileNumber.CompareTo(obj.FileNumber);
        }
    }
}
