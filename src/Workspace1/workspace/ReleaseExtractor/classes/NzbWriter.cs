using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Security.Cryptography;
using System.IO.Compression;

namespace ReleaseExtractor.classes
{
    /// <summary>
    /// Writes one NZB per release into the output directory. The file name is a SHA-1 of the
    /// release name plus each file's name and first-part date, so re-running on the same data
    /// counts NzbExists instead of rewriting.
    /// </summary>
    public class NzbWriter
    {
        DirectoryInfo outputPath;
        string groupName = "";
        bool compress = true;

        public int NzbExists { get; set; }
        public int NzbWritten { get; set; }

        public NzbWriter(string group, DirectoryInfo outPath, bool comp)
        {
            this.outputPath = outPath;
            this.groupName = group;
            this.compress = comp;
        }

        //returns hash
        public String writeNZB(Release release)
        {
            // All dates in the NZB are written as seconds since the Unix epoch.
            DateTime dtStart = DateTime.UnixEpoch;
            StringBuilder hashBuilder = new StringBuilder();

            XmlDocument xdoc = new XmlDocument();
            XmlDeclaration xdec = xdoc.CreateXmlDeclaration("1.0", null, null);
            xdoc.AppendChild(xdec);

            XmlElement nzb = xdoc.CreateElement("nzb");
            xdoc.AppendChild(nzb);

            XmlElement head = xdoc.CreateElement("head");
            XmlElement meta = xdoc.CreateElement("meta");
            meta.SetAttribute("type", "title");
            hashBuilder.Append(release.ReleaseName);
            meta.InnerText = release.ReleaseName;
            head.AppendChild(meta);
            meta = xdoc.CreateElement("meta");
            meta.SetAttribute("type", "x-file-count");
            meta.InnerText = release.TotalFiles.ToString();
            head.AppendChild(meta);
            nzb.AppendChild(head);

            List<ReleaseFile> files = release.Files.Values.ToList<ReleaseFile>();
            // Files sort by file number and parts by part number, via their CompareTo.
            files.Sort();

            DateTime maxDate = DateTime.MinValue;
            DateTime minDate = DateTime.MaxValue;

            foreach (ReleaseFile file in files)
            {
                XmlElement fileElement = xdoc.CreateElement("file");
                fileElement.SetAttribute("poster", file.PostedBy);

                XmlElement segmentsElement = xdoc.CreateElement("segments");
                List<ReleaseFilePart> parts = file.Parts.Values.ToList<ReleaseFilePart>();
                parts.Sort();

                // parts[0] is the lowest part number. Its date becomes the file date and goes into
                // the hash. At least one part per file is needed, and Program calls this only for
                // complete releases.
                double secs = (parts[0].Date - dtStart).TotalSeconds;
                fileElement.SetAttribute("date", secs.ToString());

                hashBuilder.Append(file.FileName);
                // Only the day is hashed, so time-of-day differences don't change the file name.
                hashBuilder.Append(parts[0].Date.ToString("yyyy-MM-dd"));

                fileElement.SetAttribute("x-part-count", file.TotalFileParts.ToString());
                fileElement.SetAttribute("x-file-number", file.FileNumber.ToString());
                fileElement.SetAttribute("x-file-name", file.FileName);
                fileElement.SetAttribute("subject", file.Subject + " (1/" + file.TotalFileParts + ")");

                XmlElement groupsElement = xdoc.CreateElement("groups");
                XmlElement groupElement = xdoc.CreateElement("group");
                groupElement.InnerText = groupName;
                groupsElement.AppendChild(groupElement);
                fileElement.AppendChild(groupsElement);

                foreach (ReleaseFilePart part in parts)
                {
                    XmlElement segmentElement = xdoc.CreateElement("segment");
                    segmentElement.SetAttribute("bytes", part.Size.ToString());
                    segmentElement.SetAttribute("number", part.PartNo.ToString());
                    segmentElement.InnerText = part.MessageId;
                    segmentsElement.AppendChild(segmentElement);   

                    if(part.Date > maxDate)
                        maxDate = part.Date;

                    if (part.Date < minDate)
                        minDate = part.Date;
                }

                fileElement.AppendChild(segmentsElement);
                nzb.AppendChild(fileElement);
            }

            //write max date
            meta = xdoc.CreateElement("meta");
            meta.SetAttribute("type", "x-max-date");
            TimeSpan maxts = (maxDate - dtStart);
            meta.InnerText = maxts.TotalSeconds.ToString();
            head.AppendChild(meta);

            //write min date
            meta = xdoc.CreateElement("meta");
            meta.SetAttribute("type", "x-min-date");
            TimeSpan mints = (minDate - dtStart);
            meta.InnerText = mints.TotalSeconds.ToString();
            head.AppendChild(meta);

            string output = xdoc.OuterXml;

            SHA1 sha = new SHA1CryptoServiceProvider();
            ASCIIEncoding encoding = new ASCIIEncoding();
            // ASCIIEncoding turns non-ASCII characters into '?', so names differing only in such
            // characters give the same hash.
            byte[] msg = encoding.GetBytes(hashBuilder.ToString());
            sha.ComputeHash(msg);
            // BitConverter yields "AB-CD-…". Removing the dashes leaves 40 uppercase hex
            // characters.
            string fileHash = BitConverter.ToString(sha.Hash);
            fileHash = fileHash.Replace("-", "");
            string fileName = Path.Combine(outputPath.FullName, fileHash + (this.compress ? ".nzb.gz" : ".nzb"));

            FileInfo finfo = new FileInfo(fileName);

            if (!finfo.Exists)
            {
                this.NzbWritten++;
                if (!this.compress)
                {
                    using (StreamWriter writer = new StreamWriter(finfo.FullName))
                    {
                        writer.Write(output);
                    }
                }
                else
                {
                    // The XML goes to memory first. Flush and the Position reset are needed, or
                    // CopyTo would copy nothing into the gzip stream.
                    using (StreamWriter writer = new StreamWriter(new MemoryStream()))
                    {
                        writer.Write(output);
                        writer.Flush();
                        writer.BaseStream.Position = 0;

                        using (FileStream fstream = File.Create(finfo.FullName))
                        using (GZipStream gs = new GZipStream(fstream, CompressionMode.Compress))
                        {
                            writer.BaseStream.CopyTo(gs);
                        }
                    }
                }

            }
            else{
                this.NzbExists++;
            }
            return fileHash;
        }
    }
}
