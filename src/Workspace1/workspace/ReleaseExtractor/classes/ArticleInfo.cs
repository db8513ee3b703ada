/*
 * Parses one header line into article fields, and from the subject extracts the release name, the
 * file name, the file's position in the release and the part's position in the file. The data
 * constructor splits the line on tabs, stops early for empty or already-used lines, reads the
 * fixed fields, then calls ParseSubject. ParseResult records the outcome: -1 empty, -2 used, -3
 * subject rejected, 0 parsed. For -3, GetError returns the reason together with the subject.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;

namespace ReleaseExtractor.classes
{
    public class ArticleInfo
    {
        public string ReleaseName { get; private set; }
        public string FileName { get; private set; }
        public string FileSubject { get; private set; }
        public int FilePartNo { get; private set; }
        public int TotalFileParts { get; private set; }
        public int ReleaseFileNo { get; private set; }
        public int ReleaseTotalFiles { get; private set; }
        public int ParseResult { get; private set; }

        public string ArticleId { get; private set; }
        public DateTime ArticleDate { get; private set; }
        public string ArticleSubject { get; private set; }
        public string ArticlePostedBy { get; private set; }
        public long ArticleIndexId { get; private set; }
        public int ArticleBytes { get; private set; }

        public bool Option_IfNoRelNameUseFileName { get; set; }
        public int Option_MinCharsForRelName { get; set; }
        public bool Option_AddFileCountToName { get; set; }
        private string errorLog = "";

        private static readonly char[] PartsStartChars = {'(' };
        private static readonly char[] PartsEndChars = {')' };
        private static readonly char[] FileNumStartChars = { '(', '[' }; //filenumber only
        private static readonly char[] FileNumEndChars = { ')', ']' }; //filenumber only
        private static readonly char[] FileNameStartChars = { '"' }; //double quote
        private static readonly char[] FileNameEndChars = { '"' }; //double quote

        /// <summary>
        /// The data constructor chains here and parses before a caller could set any option.
        /// Parsing through it therefore always uses these defaults: at least 4 non-space characters
        /// in the release name, and no fallback to the file name.
        /// </summary>
        public ArticleInfo() {
            Option_MinCharsForRelName = 4;
            Option_IfNoRelNameUseFileName = false;
            Option_AddFileCountToName = true;
        }

        public ArticleInfo(string data) : this() {
            if (data == null || data.Length == 0)
            {
                this.ParseResult = -1;
                return;
            }

            string[] dataFields = data.Split('\t');
            // A used flag of 1 stops parsing before any other field is read, leaving every parsed
            // property at its default.
            if(int.Parse(dataFields[6]) == 1)
            {
                this.ParseResult = -2;
                return;
            }

            // Field order is: 0 index id, 1 date in the "u" universal sortable format, 2 subject,
            // 3 poster, 4 message id with optional angle brackets, 5 byte count.
            ArticleIndexId = long.Parse(dataFields[0]);

            ArticleDate = DateTime.ParseExact(dataFields[1], "u", CultureInfo.InvariantCulture);
            ArticleSubject = dataFields[2];
            ArticlePostedBy = dataFields[3];
            ArticleId = dataFields[4];
            ArticleBytes = int.Parse(dataFields[5]);

            //remove <> from message id
            if (this.ArticleId.StartsWith("<"))
            {
                this.ArticleId = this.ArticleId.Substring(1);
            }
            if (this.ArticleId.EndsWith(">"))
            {
                this.ArticleId = this.ArticleId.Substring(0, this.ArticleId.Length - 1);
            }

            //parse subject info
            string err = null;
            // Any exception from ParseSubject becomes an "exception(message)" reason and is
            // treated like any other rejection (-3).
            try
            {
                err = this.ParseSubject();
            }
            catch (Exception e)
            {
                err = "exception(" + e.Message + ")";
            }
            if (err != null)
            {
                this.ParseResult = -3;
                this.errorLog = err + "\t" + this.ArticleSubject;
                return;
            }
            //else
            this.ParseResult = 0;
        }

        public String GetError()
        {
            return this.errorLog;
        }

        /// <summary>
        /// Returns null on success, or a short reason; properties set before a failing step keep
        /// their values. The steps below are traced on the subject `My Rel [03/26] - "file.rar"
        /// yEnc (045/123)`.
        /// </summary>
        private String ParseSubject()
        {
            // The greedy first group makes the last "(n/m)" of 1–4 digits the part counter. In the
            // example this gives part 45 of 123, and the file subject `My Rel [03/26] - "file.rar"
            // yEnc`.
            string strRe = @"(.*)\(([0-9]{1,4})\/([0-9]{1,4})\)";
            Regex myRegex = new Regex(strRe, RegexOptions.IgnoreCase);
            MatchCollection myMatch = myRegex.Matches(ArticleSubject);

            if (myMatch.Count == 0)
                return "no part nums";

            string file_subject = myMatch[0].Groups[1].Value.Trim(); //(045/123)
            string part_curr = myMatch[0].Groups[2].Value.Trim();
            string part_total = myMatch[0].Groups[3].Value.Trim();

            this.FilePartNo = int.Parse(part_curr);
            this.TotalFileParts = int.Parse(part_total);

            if (this.FilePartNo > this.TotalFileParts)
                return "to many parts";

            this.FileSubject = file_subject;
            this.FileSubject = this.FileSubject.Trim();
            //parse filename
            strRe = @".*\""(.*)\"".*";
            myRegex = new Regex(strRe, RegexOptions.IgnoreCase);
            myMatch = myRegex.Matches(file_subject);

            if (myMatch.Count != 1)
                return "no filename";

            this.FileName = myMatch[0].Groups[1].Value.Trim();
            if (String.IsNullOrEmpty(this.FileName))
                return "filename empty";

            //remove the filename from the string
            file_subject = file_subject.Replace(this.FileName, "");

            //parse file count curr/total
            strRe = @"(([0-9]{1,4})[\s]*\/[\s]*([0-9]{1,4}))";
            myRegex = new Regex(strRe, RegexOptions.IgnoreCase);
            myMatch = myRegex.Matches(file_subject);

            if (myMatch.Count != 1)
            {
                //parse file count "(16 of 26)"
                strRe = @"(([0-9]{1,4})[\s]*of[\s]*([0-9]{1,4}))";
                myRegex = new Regex(strRe, RegexOptions.IgnoreCase);
                myMatch = myRegex.Matches(file_subject);

                if (myMatch.Count != 1)
                    return "no file nums";
            }

            string file_count_all = myMatch[0].Groups[1].Value.Trim();
            string file_count_curr = myMatch[0].Groups[2].Value.Trim();
            string file_count_total = myMatch[0].Groups[3].Value.Trim();

            this.ReleaseFileNo = int.Parse(file_count_curr);
            this.ReleaseTotalFiles = int.Parse(file_count_total);

            if (this.ReleaseFileNo > this.ReleaseTotalFiles)
                return "to many files";

            //remove release name
            int toTrim = this.ArticleSubject.IndexOf('\"' + this.FileName + '\"', StringComparison.InvariantCultureIgnoreCase);
            int index_file_count = this.ArticleSubject.IndexOf(file_count_all,StringComparison.InvariantCultureIgnoreCase);
            if (index_file_count < toTrim)
                toTrim = index_file_count;

            this.ReleaseName = this.ArticleSubject.Substring(0, toTrim);
            this.ReleaseName = this.ReleaseName.Trim();

            //remove extra chars
            while(this.ReleaseName.EndsWith("-") 
                || this.ReleaseName.EndsWith("[")
                || this.ReleaseName.EndsWith("(") )
            {
                
                this.ReleaseName = this.ReleaseName.Substring(0, this.ReleaseName.Length - 1);
                this.ReleaseName = this.ReleaseName.Trim();
            }

            //check if the release name is valid
            if (this.ReleaseName.Replace(" ", "").Length < this.Option_MinCharsForRelName)
            {
                if (Option_IfNoRelNameUseFileName)
                {
                    ReleaseName = FileName;
                }
                else
                {
                    return "no rel name";
                }               
            }
            return null;
        }
    }
}
