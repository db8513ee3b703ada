/*
 * Builds a release with one file of one part, writes it twice with NzbWriter and checks that the
 * second call finds the gzipped nzb named by the returned hash. It must count that in NzbExists
 * and leave the file untouched.
 */
using System;
using System.IO;
using ReleaseExtractor.classes;
using Xunit;

namespace ReleaseExtractor.Tests
{
    public class NzbWriterTests
    {
        [Fact]
        public void ExistingNzbIsCountedNotWrittenAgain()
        {
            Release release = new Release();
            release.ReleaseName = "My.Release";
            release.TotalFiles = 1;
            ReleaseFile file = new ReleaseFile();
            file.FileName = "my.rar";
            ReleaseFilePart part = new ReleaseFilePart();
            part.PartNo = 1;
            part.MessageId = "p1";
            file.Parts.Add(1, part);
            release.Files.Add("my.rar", file);
            DirectoryInfo output = Directory.CreateTempSubdirectory();
            NzbWriter writer = new NzbWriter("alt.binaries.test", output, true);

            string hash = writer.writeNZB(release);
            string nzb = Path.Combine(output.FullName, hash + ".nzb.gz");
            DateTime written = new DateTime(2020, 1, 1);
            // A past write time lets the last asserts show that the second writeNZB did not
            // rewrite the file.
            File.SetLastWriteTime(nzb, written);
            writer.writeNZB(release);

            Assert.Equal(1, writer.NzbWritten);
            Assert.Equal(1, writer.NzbExists);
            Assert.Equal(written, File.GetLastWriteTime(nzb));
            Assert.Single(output.GetFiles());
            output.Delete(true);
        }
    }
}
