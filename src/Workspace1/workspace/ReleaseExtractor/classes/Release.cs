/*
 * Holds one release's files and decides whether all of them arrived. UpdateStats walks every file
 * and compares its distinct part numbers with the expected count. It tallies complete, short,
 * over-full and out-of-sequence files, and reports the index ids of parts of files with the exact
 * count. IsComplete then compares the complete-file tally with TotalFiles, and throws if
 * UpdateStats has not run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ReleaseExtractor.classes
{
    public class Release
    {
        public string ReleaseName { get; set; }
        public int TotalFiles { get; set; }
        public Dictionary<string, ReleaseFile> Files { get; private set; }

        public int StatTotalParts { get; private set; }
        public int StatMissingParts { get; private set; }
        public int StatFilesComplete { get; private set; }
        public int StatFilesToFew { get; private set; }
        public int StatFilesToMany { get; private set; }
        public int StatFilesSeqError { get; private set; }



        public Release() {
            this.Files = new Dictionary<string, ReleaseFile>();
        }

        private bool updateStatsCalled;
        /// <summary>
        /// Files are sorted by FileNumber, so files[0] has the lowest number. Numbering from 1
        /// needs TotalFiles complete files; numbering from 0 needs one more, so TotalFiles 26 with
        /// files 0 to 26 needs 27. Any other lowest number, or no files at all, means incomplete.
        /// </summary>
        public bool IsComplete()
        {
            if (!this.updateStatsCalled)
                throw new Exception("UpdateStats has not been called");

            List<ReleaseFile> files = this.Files.Values.ToList<ReleaseFile>();
            files.Sort();

            if (files.Count == 0)
                return false;

            if (files[0].FileNumber == 1 && this.TotalFiles == this.StatFilesComplete)
                return true;

            if (files[0].FileNumber == 0 && this.TotalFiles+1 == this.StatFilesComplete)
                return true;


            return false;
        }


        /// <summary>
        /// The counters are added to and never reset, so a second call counts every file again.
        /// </summary>
        public void UpdateStats(List<long> usedIndexIdList)
        {            
            foreach (ReleaseFile file in this.Files.Values)
            {
                int total = file.TotalFileParts;
                this.StatTotalParts += total;
                List<ReleaseFilePart> parts = file.Parts.Values.ToList<ReleaseFilePart>();
                if (parts.Count == 0)
                {
                    this.StatMissingParts += total;
                    continue;
                }
                parts.Sort();

                //some files the first part is zero, but others the files are from 1 to total
                if (parts[0].PartNo == 0)
                {
                    total = file.TotalFileParts + 1;
                }
                else
                {
                    total = file.TotalFileParts;
                }

                //check for missing file parts
                if (file.Parts.Values.Count - total < 0)
                {
                    this.StatMissingParts += total - file.Parts.Values.Count;
                    this.StatFilesToFew++;
                }
                else if (file.Parts.Values.Count - total > 0)
                {
                    this.StatFilesToMany++;
                }
                else if (file.Parts.Values.Count - total == 0)
                {
                    //check file sequencing
                    List<ReleaseFilePart> sortedParts = file.Parts.Values.ToList<ReleaseFilePart>();
                    sortedParts.Sort();

                    bool hasSeqErr = false;
                    int expSeq = 1;
                    if (parts[0].PartNo == 0)
                    {
                        expSeq = 0;
                    }
                    else
                    {
                        expSeq = 1;
                    }
                    // The index id of each part is appended even after a sequence error, so a file
                    // with the right count reports its ids whether or not it is complete.
                    // StatFilesSeqError grows once per mismatching part, not once per file.
                    foreach (ReleaseFilePart part in sortedParts)
                    {
                        if (expSeq != part.PartNo)
                        {
                            this.StatFilesSeqError++;
                            hasSeqErr = true;
                        }
                        expSeq++;
                        usedIndexIdList.Add(part.MessageIndexId);
                    }

                    if (!hasSeqErr)
                    {
                        this.StatFilesComplete++;
                    }
                }
            }
            this.updateStatsCalled = true;
        }
    }
}
