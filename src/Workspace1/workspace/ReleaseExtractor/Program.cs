/*
 * Turns a tab-separated header dump for one group into release records and marks which articles
 * were used. Main feeds each line to ArticleInfo and groups the parsed articles into Release,
 * ReleaseFile and ReleaseFilePart objects, keyed by release name, file and part number. It then
 * merges condensed parse errors into a per-group error file. Each Release computes its stats,
 * complete releases are handed to NzbWriter, and the index ids of their parts are collected. Last,
 * the header file is rewritten so those articles carry a used flag of 1, which ArticleInfo skips
 * on later runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ReleaseExtractor.classes;

namespace ReleaseExtractor
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args == null)
            {
                throw new ArgumentNullException("args");
            }

            // Exactly two arguments are expected: the header file to read and an existing
            // directory that is passed to NzbWriter.
            if (args.Length != 2)
            {
                Console.WriteLine("Usage:\nReleaseExtractor \"input header file\" \"output directory\"");
                Environment.Exit(0);
            }

            FileInfo inputHeaderFile = new FileInfo(args[0]);
            DirectoryInfo nzbTargetPath = new DirectoryInfo(args[1]);

            if (!inputHeaderFile.Exists)
            {
                Console.WriteLine("Input header file does not exist!\n" + inputHeaderFile.FullName);
                Environment.Exit(0);
            }

            if (!nzbTargetPath.Exists)
            {
                Console.WriteLine("Output path does not exist!\n" + nzbTargetPath.FullName);
                Environment.Exit(0);
            }

            Console.WriteLine("Input File : " + inputHeaderFile.Name);
            Console.WriteLine("Output Dir : " + nzbTargetPath.Name);

            //get the group name
            string groupFromName = inputHeaderFile.Name;
            // The group name is the text inside the last pair of parentheses in the file name. The
            // '(' search runs backward from the last ')'. For example, in "headers(my.group).txt"
            // the ')' is at 16 and the '(' at 7, so Substring(8, 8) gives "my.group".
            int bracketclose = groupFromName.LastIndexOf(')');
            int bracketopen = -1;
            if (bracketclose != -1)
                bracketopen = groupFromName.LastIndexOf('(', bracketclose);


            // The program exits when no '(' comes before the last ')', and also when the name has
            // no ')' at all, because bracketopen then stays -1.
            if (bracketopen == -1 || (bracketclose == -1 && bracketclose - bracketopen > 0))
            {
                Console.WriteLine("Group name from file name not valid, make sure the gourp name is in brackets ()\n" + inputHeaderFile.Name);
                Environment.Exit(0);
            }

            groupFromName = groupFromName.Substring(bracketopen + 1, bracketclose - bracketopen - 1);
            Console.WriteLine("Group      : " + groupFromName);

            // Releases are keyed by name plus file count, so the same name posted with a different
            // file count becomes a separate release. parseErrors holds each distinct condensed
            // error once.
            Dictionary<string, Release> releases = new Dictionary<string, Release>();
            HashSet<string> parseErrors = new HashSet<string>();
            int countDupUpdated = 0;
            int countDupDropped = 0;
            int countLinesValid = 0;

            int countLinesTotal = 0;            

            //read header file
            StreamReader reader = new StreamReader(inputHeaderFile.FullName);
            string line = reader.ReadLine();
            DateTime dtTimer = DateTime.Now;
            while (line != null)
            {
                try
                {
                    // The constructor reads the used flag in field 6 first. A line with fewer than
                    // seven tab fields, or a bad number or date, throws here and is reported by
                    // the catch below; the loop then moves on to the next line.
                    ArticleInfo info = new ArticleInfo(line);
                    // Only lines that reached subject parsing are counted (0 parsed, -3 rejected).
                    // Empty lines (-1) and lines already flagged as used (-2) are left out, so the
                    // valid percentage is relative to unused articles.
                    if (info.ParseResult == -3 || info.ParseResult == 0)
                        countLinesTotal++;

                    if (info.ParseResult == 0)
                    {
                        countLinesValid++;

                        // For example, release "My Rel" with 26 files gets the key "My Rel (26)".
                        string releaseKey = info.ReleaseName + " (" + info.ReleaseTotalFiles + ")";
                        Release release;
                        if (releases.ContainsKey(releaseKey))
                        {
                            release = releases[releaseKey];
                        }
                        else
                        {
                            release = new Release();
                            release.ReleaseName = info.ReleaseName;
                            release.TotalFiles = info.ReleaseTotalFiles;

                            releases.Add(releaseKey, release);
                        }

                        // The key joins the file name, its position in the release and its part
                        // count, for example "file.rar (3)(123)". A repost with a different part
                        // count is therefore kept as a separate file.
                        string fileKey = info.FileName + " (" + info.ReleaseFileNo + ")(" + info.TotalFileParts + ")";
                        ReleaseFile file;
                        if (release.Files.ContainsKey(fileKey))
                        {
                            file = release.Files[fileKey];
                        }
                        else
                        {
                            file = new ReleaseFile();
                            file.FileName = info.FileName;
                            file.TotalFileParts = info.TotalFileParts;
                            file.FileNumber = info.ReleaseFileNo;
                            file.Subject = info.FileSubject;
                            file.PostedBy = info.ArticlePostedBy;
                            release.Files.Add(fileKey, file);
                        }

                        // When a part number repeats, the stored article is overwritten in place
                        // only if the new one has a lower index id. The lowest index wins no
                        // matter which line is read first; otherwise the newcomer is only counted
                        // as dropped.
                        if (file.Parts.ContainsKey(info.FilePartNo))
                        {
                            //duplicate
                            ReleaseFilePart part = file.Parts[info.FilePartNo];
                            //check if indexid is lower (this means the article came before the previous part)
                            if (info.ArticleIndexId < part.MessageIndexId)
                            {
                                countDupUpdated++;
                                part.PartNo = info.FilePartNo;
                                part.MessageId = info.ArticleId;
                                part.MessageIndexId = info.ArticleIndexId;
                                part.Size = info.ArticleBytes;
                                part.Date = info.ArticleDate;
                            }
                            else
                            {
                                countDupDropped++;
                            }                         
                        }
                        else
                        {
                            ReleaseFilePart part = new ReleaseFilePart();
                            part.PartNo = info.FilePartNo;
                            part.MessageId = info.ArticleId;
                            part.MessageIndexId = info.ArticleIndexId;
                            part.Size = info.ArticleBytes;
                            part.Date = info.ArticleDate;

                            file.Parts.Add(info.FilePartNo, part);
                        }
                    }
                    else if (info.ParseResult == -3)
                    {
                        // Error text is the reason, a tab, then the subject. Digits become 'X', so
                        // subjects that differ only in numbers collapse into one set entry;
                        // "(045/123)" and "(046/123)" both become "(XXX/XXX)".
                        string errStr = info.GetError();
                        string condensed = "";
                        for (var f = 0; f < errStr.Length; f++)
                        {
                            if (errStr[f] >= '0' && errStr[f] <= '9')
                            {
                                condensed += 'X';
                            }
                            else
                            {
                                condensed += errStr[f];
                            }

                        }
                        parseErrors.Add(condensed);
                    }
                }
                catch (Exception e)
                {
                    //some files have lines that cant be read
                    Console.WriteLine("Error parsing header line");
                    Console.WriteLine(line);
                    Console.WriteLine(e.ToString());
                }
                line = reader.ReadLine();
            }
            reader.Close();

            Console.WriteLine("Parsing Headers Duration : " + DateTime.Now.Subtract(dtTimer).TotalSeconds);
            dtTimer = DateTime.Now;

            // oldErrors starts with this run's errors and adds every line of the existing error
            // file. That file name has no directory, so it is resolved against the current working
            // directory.
            HashSet<string> oldErrors = new HashSet<string>();
            oldErrors.UnionWith(parseErrors);

            String errorFileName = "ParseErrors(" + groupFromName + ").tsv";

            FileInfo parseErrorsFile = new FileInfo(errorFileName);
            if (parseErrorsFile.Exists)
            {
                using (StreamReader parseErrorReader = new StreamReader(errorFileName))
                {
                    String pErrName = parseErrorReader.ReadLine();
                    while (pErrName != null)
                    {
                        oldErrors.Add(pErrName);
                        pErrName = parseErrorReader.ReadLine();
                    }
                }                
            }

            // When the merged set exceeds 2000 entries, the old file is moved to the first free
            // "ParseErrors(group)-NNNN.tsv", starting at 0000, and the new file holds only this
            // run's errors. Otherwise the merged set is written back. HashSet order decides the
            // line order.
            if (parseErrorsFile.Exists && oldErrors.Count > 2000)
            {
                int fileCount = 0;
                FileInfo newFile = new FileInfo("ParseErrors(" + groupFromName + ")-" + fileCount.ToString("0000") + ".tsv");
                while (newFile.Exists)
                {
                    fileCount++;
                    newFile = new FileInfo("ParseErrors(" + groupFromName + ")-" + fileCount.ToString("0000") + ".tsv");
                }
                parseErrorsFile.MoveTo(newFile.FullName);
            }
            else
            {
                //keep old and write appended
                parseErrors = oldErrors;
            }

            // This overwrites errorFileName. In the rotation case the old file has already been
            // moved away, so a new file is created.
            using (StreamWriter errWriter = new StreamWriter(errorFileName))
            {
                foreach (var perr in parseErrors)
                {
                    errWriter.WriteLine(perr);
                }
              
            }

            Console.WriteLine("Writing Parse Errors Duration : " + DateTime.Now.Subtract(dtTimer).TotalSeconds);

            Console.WriteLine("Total Articles    : " + countLinesTotal.ToString("N0"));
            Console.WriteLine("Valid Articles    : " + countLinesValid.ToString("N0"));
            Console.WriteLine("Valid %           : " + (((double)countLinesValid / countLinesTotal) * 100).ToString("000.000"));
            Console.WriteLine("Duplicate Updated : " + countDupUpdated.ToString("N0"));
            Console.WriteLine("Duplicate Dropped : " + countDupDropped.ToString("N0"));
            Console.WriteLine("Verifying and writing NZBs");

            int fileComplete = 0;
            int fileToFew = 0;
            int fileToMany = 0;
            int fileSeqError = 0;
            int incompleteCount = 0;
            int completeCount = 0;

            dtTimer = DateTime.Now;

            NzbWriter nzbWriter = new NzbWriter(groupFromName, nzbTargetPath, true);

            List<Release> releaseList = releases.Values.ToList<Release>();

            // usedKeys collects the index ids of parts in complete releases only. It decides which
            // header lines get a used flag of 1 in the rewrite below.
            HashSet<long> usedKeys = new HashSet<long>();

            foreach (Release release in releaseList)
            {
                // UpdateStats also appends ids for files with the right part count in releases
                // that turn out incomplete. So this list is merged into usedKeys only after
                // IsComplete passes, and articles of incomplete releases stay unused for a later
                // run. IsComplete throws unless UpdateStats ran first.
                List<long> usedFileIndexIds = new List<long>();
                release.UpdateStats(usedFileIndexIds);

                bool isComplete = release.IsComplete();
                // The file statistics are summed over every release, complete or not.
                fileComplete += release.StatFilesComplete;
                fileToFew += release.StatFilesToFew;
                fileToMany += release.StatFilesToMany;
                fileSeqError += release.StatFilesSeqError;
                if (!isComplete)
                {
                    incompleteCount++;
                    continue;
                }
               

                usedKeys.UnionWith(usedFileIndexIds);

                completeCount++;
                nzbWriter.writeNZB(release);
            }

            Console.WriteLine("Writing NZBs Duration : " + DateTime.Now.Subtract(dtTimer).TotalSeconds);

            Console.WriteLine("Nzb Written       : " + nzbWriter.NzbWritten);
            Console.WriteLine("Nzb Exists        : " + nzbWriter.NzbExists);         
            Console.WriteLine("FilesComplete     : " + fileComplete);
            Console.WriteLine("FilesToFew        : " + fileToFew);
            Console.WriteLine("FilesToMany       : " + fileToMany);
            Console.WriteLine("FilesSeqError     : " + fileSeqError);
            Console.WriteLine("IncompleteRelease : " + incompleteCount);
            Console.WriteLine("CompleteReleases  : " + completeCount);

            Console.WriteLine("Updating Header File");
            Console.WriteLine("Used Id List Size : " + usedKeys.Count);
            dtTimer = DateTime.Now;


            // The second pass re-reads the original file instead of using the parsed objects.
            // Every line, including used or rejected ones, is copied with only its last field
            // recomputed.
            reader = new StreamReader(inputHeaderFile.FullName);

            FileInfo updatedHeaderFile = new FileInfo(inputHeaderFile.FullName + ".updated");
            StreamWriter writer = new StreamWriter(updatedHeaderFile.FullName);
            line = reader.ReadLine();
            while (line != null)
            {
                String[] splitLine = line.Split('\t');
                
                try
                {
                    //add all incomplete files
                    if (splitLine.Length == 7)
                    {
                        long msgIndex = long.Parse(splitLine[0]);
                        DateTime msgDate = DateTime.ParseExact(splitLine[1], "u", System.Globalization.CultureInfo.InvariantCulture);
                        int msgBytes = int.Parse(splitLine[5]);
                        int used = int.Parse(splitLine[6]);

                        // A flag of 1 stays 1. A flag of 0 becomes 1 when the index id belongs to
                        // a part of a complete release; for example, index 42 with flag 0 that is
                        // in usedKeys is written with flag 1.
                        if (used == 1 || usedKeys.Contains(msgIndex))
                        {                                                        
                            writer.WriteLine(splitLine[0] + "\t" + splitLine[1] + "\t" + splitLine[2] + "\t" + splitLine[3] + "\t" + splitLine[4] + "\t" + splitLine[5] + "\t" + 1);
                        }
                        else
                        {
                            writer.WriteLine(splitLine[0] + "\t" + splitLine[1] + "\t" + splitLine[2] + "\t" + splitLine[3] + "\t" + splitLine[4] + "\t" + splitLine[5] + "\t" + 0);
                        }
                        
                    }
                }
                catch (Exception e)
                {
                }            
                line = reader.ReadLine();
            }
            // Both streams are closed before the original is deleted and the ".updated" copy is
            // moved to its name, so neither file is still held open.
            reader.Close();
            writer.Close();


            Console.WriteLine("Updating Headers Duration : " + DateTime.Now.Subtract(dtTimer).TotalSeconds);

            //delete the orginal and rename new
            inputHeaderFile.Delete();
            updatedHeaderFile.MoveTo(inputHeaderFile.FullName);

        }
    }
}
