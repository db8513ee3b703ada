/*
 * Runs the program's entry point against a header file in a temporary folder and checks the
 * printed counts, the gzipped nzb, the ParseErrors file and the used flags written back into the
 * header. Argument errors run in a separate dotnet process; the other tests invoke the entry point
 * in this process with Console output captured. The constructor gives each test its own folder and
 * makes it the current directory, since the error file is written there, and Dispose leaves and
 * deletes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using ReleaseExtractor.classes;
using Xunit;

namespace ReleaseExtractor.Tests
{
    //runs Program.Main as the program does; it writes ParseErrors into the current folder, so these tests run one at a time
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Three articles that make My.Release whole: my.rar with parts 1 and 2 of 2, and my.par2
        /// with part 1 of 1.
        /// </summary>
        private static readonly string[] CompleteRelease =
        {
            Line(10, "My.Release [1/2] - \"my.rar\" yEnc (1/2)", "p1"),
            Line(20, "My.Release [1/2] - \"my.rar\" yEnc (2/2)", "p2"),
            Line(30, "My.Release [2/2] - \"my.par2\" yEnc (1/1)", "p3"),
        };
        /// <summary>
        /// Only part 1 of 2 of its single file, so this release stays incomplete and gets no nzb.
        /// </summary>
        private static readonly string IncompleteRelease = Line(40, "Other.Release [1/1] - \"o.rar\" yEnc (1/2)", "o1");
        /// <summary>
        /// A subject with no numbers, the source of the "no part nums" error; the error file is
        /// expected to hold it as "Broken post XX".
        /// </summary>
        private static readonly string BrokenLine = Line(50, "Broken post 17", "b1");
        /// <summary>
        /// Five lines: three complete, one incomplete and one broken, the input whose counts
        /// ReportPrintsTheCounts checks.
        /// </summary>
        private static readonly string[] EveryKind = CompleteRelease.Append(IncompleteRelease).Append(BrokenLine).ToArray();

        private readonly string dir = Directory.CreateTempSubdirectory().FullName;
        private readonly string header;
        private readonly string output;
        /// <summary>
        /// A relative name, so it resolves against the current directory set in the constructor.
        /// </summary>
        private readonly string errorFile = "ParseErrors(alt.binaries.test).tsv";

        public ProgramTests()
        {
            // The group alt.binaries.test comes from the parentheses in the file name; the
            // argument test shows that "headers.tsv" without them is rejected.
            this.header = Path.Combine(this.dir, "headers(alt.binaries.test).tsv");
            this.output = Directory.CreateDirectory(Path.Combine(this.dir, "nzb")).FullName;
            Directory.SetCurrentDirectory(this.dir);
        }

        public void Dispose()
        {
            // Leaves the folder before deleting it.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(this.dir, true);
        }

        internal static string Line(long id, string subject, string messageId, int used = 0)
        {
            // Columns: 0 index id, 2 subject, 4 message id in angle brackets, 6 used flag, which
            // is the column the program rewrites.
            return id + "\t2026-01-01 10:00:00Z\t" + subject + "\tposter@example.com\t<" + messageId + ">\t1000\t" + used;
        }

        //writes the header file when lines are given, runs Main on it and returns what it printed
        private string Run(params string[] lines)
        {
            // Run() with no lines keeps the header left by the earlier run, so a test can see the
            // used flags written back.
            if (lines.Length > 0)
            {
                File.WriteAllLines(this.header, lines);
            }
            TextWriter console = Console.Out;
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            try
            {
                // Passes the header and output paths as Main's args array, so console output lands
                // in printed.
                typeof(Release).Assembly.EntryPoint.Invoke(null, new object[] { new[] { this.header, this.output } });
            }
            finally
            {
                // Restored in finally, so an exception from the entry point does not leave Console
                // redirected for later tests.
                Console.SetOut(console);
            }
            return printed.ToString();
        }

        [Theory]
        [InlineData("Usage:")]
        [InlineData("Input header file does not exist!", "missing(alt.binaries.test).tsv", ".")]
        [InlineData("Output path does not exist!", "headers(alt.binaries.test).tsv", "missing")]
        [InlineData("Group name from file name not valid", "headers.tsv", ".")]
        public void ArgumentErrorsPrintTheirMessageAndEnd(string message, params string[] args)
        {
            // Both header files exist, so each case fails only on the argument it names; with no
            // arguments Usage is printed.
            File.WriteAllLines(this.header, CompleteRelease);
            File.WriteAllLines(Path.Combine(this.dir, "headers.tsv"), CompleteRelease);
            // These paths end the program, yet the exit code must still be 0, with no report
            // printed and no nzb written.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = this.dir, RedirectStandardOutput = true };
            start.ArgumentList.Add(typeof(Release).Assembly.Location);
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using (Process process = Process.Start(start))
            {
                string printed = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                Assert.Contains(message, printed);
                Assert.DoesNotContain("Total Articles", printed);
            }
            Assert.Empty(Directory.GetFiles(this.output));
        }

        [Fact]
        public void ExtractWritesCompleteReleaseKeepingLowerIndexIdOfDuplicates()
        {
            // Id 15 for part 2 is lower than the 20 already read, so it replaces it (Duplicate
            // Updated); id 25 for part 1 is higher than 10, so it is dropped.
            string printed = this.Run(CompleteRelease.Concat(new[]
            {
                Line(15, "My.Release [1/2] - \"my.rar\" yEnc (2/2)", "p2-earlier"),
                Line(25, "My.Release [1/2] - \"my.rar\" yEnc (1/2)", "p1-later"),
                IncompleteRelease,
            }).ToArray());

            Assert.Contains("Duplicate Updated : 1", printed);
            Assert.Contains("Duplicate Dropped : 1", printed);
            string nzb = Assert.Single(Directory.GetFiles(this.output));
            // The nzb is named by 40 uppercase hex digits followed by .nzb.gz.
            Assert.Matches("^[0-9A-F]{40}\\.nzb\\.gz$", Path.GetFileName(nzb));
            using (GZipStream unzip = new GZipStream(File.OpenRead(nzb), CompressionMode.Decompress))
            {
                XDocument doc = XDocument.Load(unzip);
                Assert.Equal("My.Release", doc.Descendants("meta").First().Value);
                // Segments in order show that p2-earlier took the place of p2.
                Assert.Equal(new[] { "p1", "p2-earlier", "p3" }, doc.Descendants("segment").Select(s => s.Value));
                Assert.All(doc.Descendants("group"), g => Assert.Equal("alt.binaries.test", g.Value));
            }
        }

        [Fact]
        public void ParseErrorsAreCondensedAndMergedWithOldFile()
        {
            // 1999 old lines plus one new error make exactly 2000, which still stays in the same
            // file with no -0000 file made.
            File.WriteAllLines(this.errorFile, Enumerable.Range(0, 1999).Select(i => "old " + i));

            this.Run(CompleteRelease.Append(BrokenLine).ToArray());

            string[] errors = File.ReadAllLines(this.errorFile);
            Assert.Equal(2000, errors.Length);
            Assert.Contains("old 0", errors);
            Assert.Contains("no part nums\tBroken post XX", errors);
            Assert.False(File.Exists("ParseErrors(alt.binaries.test)-0000.tsv"));
        }

        [Fact]
        public void ParseErrorsPastTwoThousandMoveOldFileAside()
        {
            File.WriteAllLines(this.errorFile, Enumerable.Range(0, 2000).Select(i => "old " + i));

            // With 2000 old lines already there, the old file moves to -0000 and the new file
            // holds only this run's error.
            this.Run(BrokenLine);

            Assert.Equal(new[] { "no part nums\tBroken post XX" }, File.ReadAllLines(this.errorFile));
            Assert.Equal(2000, File.ReadAllLines("ParseErrors(alt.binaries.test)-0000.tsv").Length);
        }

        [Fact]
        public void ArticlesOfWrittenReleaseAreFlaggedUsedAndSkippedNextRun()
        {
            this.Run(EveryKind);

            // The three CompleteRelease lines get 1 once their nzb is written; the incomplete and
            // broken lines stay 0.
            Assert.Equal(new[] { "1", "1", "1", "0", "0" }, File.ReadAllLines(this.header).Select(l => l.Split('\t')[6]));
            // The second run skips the flagged lines, leaving only the incomplete article valid,
            // so no nzb is written.
            string printed = this.Run();
            Assert.Contains("Valid Articles    : 1", printed);
            Assert.Contains("Nzb Written       : 0", printed);
        }

        [Fact]
        public void ReportPrintsTheCounts()
        {
            string printed = this.Run(EveryKind);

            // Five lines in total, four valid since the broken one fails; my.rar and my.par2 are
            // complete, and o.rar has too few parts.
            Assert.Contains("Total Articles    : 5", printed);
            Assert.Contains("Valid Articles    : 4", printed);
            Assert.Contains("Nzb Written       : 1", printed);
            Assert.Contains("Nzb Exists        : 0", printed);
            Assert.Contains("FilesComplete     : 2", printed);
            Assert.Contains("FilesToFew        : 1", printed);
            Assert.Contains("IncompleteRelease : 1", printed);
            Assert.Contains("CompleteReleases  : 1", printed);
        }
    }
}
