/*
 * Checks how ArticleInfo turns one tab-separated header line into release, file and part fields,
 * and the code it leaves in ParseResult: 0 when parsed, -1 for an empty line, -2 for a line
 * flagged used, and -3 for a subject that fails, with GetError giving the reason. Every line is
 * built with ProgramTests.Line, so the columns match the header files the program reads.
 */
using ReleaseExtractor.classes;
using Xunit;

namespace ReleaseExtractor.Tests
{
    public class ArticleInfoTests
    {
        [Theory]
        [InlineData("My.Release [3/4] - \"my.r01\" yEnc (2/5)")]
        [InlineData("My.Release (3 of 4) \"my.r01\" (2/5)")]
        public void ParsesSubjectWithEitherFileCount(string subject)
        {
            // Both subject styles, "[3/4]" and "(3 of 4)", must give file 3 of 4 and part 2 of 5;
            // Line wraps the message id in angle brackets, and ArticleId is expected without them.
            ArticleInfo info = new ArticleInfo(ProgramTests.Line(7, subject, "m7@example.com"));

            Assert.Equal(0, info.ParseResult);
            Assert.Equal("My.Release", info.ReleaseName);
            Assert.Equal("my.r01", info.FileName);
            Assert.Equal(3, info.ReleaseFileNo);
            Assert.Equal(4, info.ReleaseTotalFiles);
            Assert.Equal(2, info.FilePartNo);
            Assert.Equal(5, info.TotalFileParts);
            Assert.Equal("m7@example.com", info.ArticleId);
            Assert.Equal(7, info.ArticleIndexId);
        }

        [Theory]
        [InlineData("no part nums", "My.Release [1/2] - \"a.rar\" yEnc")]
        [InlineData("to many parts", "My.Release [1/2] - \"a.rar\" yEnc (3/2)")]
        [InlineData("no filename", "My.Release [1/2] - a.rar yEnc (1/2)")]
        [InlineData("filename empty", "My.Release [1/2] - \"\" yEnc (1/2)")]
        [InlineData("no file nums", "My.Release - \"a.rar\" yEnc (1/2)")]
        [InlineData("to many files", "My.Release [3/2] - \"a.rar\" yEnc (1/2)")]
        [InlineData("no rel name", "ab [1/2] - \"a.rar\" yEnc (1/2)")]
        public void ReportsWhySubjectFailsToParse(string error, string subject)
        {
            // The error text is the label from the first argument, a tab, then the raw subject
            // unchanged; for example "[3/2]" has a file number above its total and "(3/2)" a part
            // number above its total.
            ArticleInfo info = new ArticleInfo(ProgramTests.Line(7, subject, "m7"));

            Assert.Equal(-3, info.ParseResult);
            Assert.Equal(error + "\t" + subject, info.GetError());
        }

        [Fact]
        public void SkipsEmptyAndUsedLines()
        {
            Assert.Equal(-1, new ArticleInfo("").ParseResult);
            // The subject is valid here, so -2 comes only from the last column being 1.
            Assert.Equal(-2, new ArticleInfo(ProgramTests.Line(7, "My.Release [1/1] - \"a.rar\" yEnc (1/1)", "m7", 1)).ParseResult);
        }
    }
}
