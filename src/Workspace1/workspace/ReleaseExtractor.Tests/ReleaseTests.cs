/*
 * Checks Release.UpdateStats and IsComplete on hand-built releases. UpdateStats counts complete
 * files, files with too few parts and missing parts, and adds the MessageIndexId of each part of a
 * complete file to the given list. Parts or files numbered from zero add to the expected count
 * rather than replacing one.
 */
using System.Collections.Generic;
using ReleaseExtractor.classes;
using Xunit;

namespace ReleaseExtractor.Tests
{
    public class ReleaseTests
    {
        private static Release Build(int totalFiles, params ReleaseFile[] files)
        {
            Release release = new Release();
            release.TotalFiles = totalFiles;
            foreach (ReleaseFile file in files)
            {
                release.Files.Add(file.FileNumber.ToString(), file);
            }
            return release;
        }

        private static ReleaseFile File(int number, int totalParts, params int[] partNos)
        {
            ReleaseFile file = new ReleaseFile();
            file.FileNumber = number;
            file.TotalFileParts = totalParts;
            foreach (int partNo in partNos)
            {
                ReleaseFilePart part = new ReleaseFilePart();
                part.PartNo = partNo;
                // An id of file times 100 plus part, so 203 means file 2 part 3.
                part.MessageIndexId = number * 100 + partNo;
                file.Parts.Add(partNo, part);
            }
            return file;
        }

        [Fact]
        public void MissingPartLeavesReleaseIncomplete()
        {
            // File 2 expects 3 parts but has 1 and 3, so one part is missing; only complete file 1
            // adds its ids 101 and 102.
            Release release = Build(2, File(1, 2, 1, 2), File(2, 3, 1, 3));
            List<long> used = new List<long>();
            release.UpdateStats(used);

            Assert.False(release.IsComplete());
            Assert.Equal(1, release.StatFilesComplete);
            Assert.Equal(1, release.StatFilesToFew);
            Assert.Equal(1, release.StatMissingParts);
            Assert.Equal(new long[] { 101, 102 }, used);

            // A file with no parts counts both of its 2 parts as missing.
            Release empty = Build(1, File(1, 2));
            empty.UpdateStats(new List<long>());
            Assert.False(empty.IsComplete());
            Assert.Equal(2, empty.StatMissingParts);
        }

        [Fact]
        public void PartsNumberedFromZeroNeedOneMorePart()
        {
            // With a part 0, a total of 2 needs parts 0, 1 and 2; parts 0 and 1 alone are
            // incomplete.
            Release complete = Build(1, File(1, 2, 0, 1, 2));
            complete.UpdateStats(new List<long>());
            Release incomplete = Build(1, File(1, 2, 0, 1));
            incomplete.UpdateStats(new List<long>());

            Assert.True(complete.IsComplete());
            Assert.False(incomplete.IsComplete());
        }

        [Fact]
        public void FileNumberedZeroCountsBesideTotalFiles()
        {
            // A file 0 beside a total of 2 still needs files 1 and 2.
            Release complete = Build(2, File(0, 1, 1), File(1, 1, 1), File(2, 1, 1));
            complete.UpdateStats(new List<long>());
            Release incomplete = Build(2, File(0, 1, 1), File(1, 1, 1));
            incomplete.UpdateStats(new List<long>());

            Assert.True(complete.IsComplete());
            Assert.False(incomplete.IsComplete());
        }
    }
}
