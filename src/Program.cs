/*
 * Imports gzip-compressed .nzb.gz files into a SQL Server database and copies each one into a
 * directory store. Main reads key=value settings through LoadConfig, gathers the input files from
 * a directory or a single file, and opens one connection that every file shares. For each file not
 * yet in the store, Main checks the releases table by file name. If the name is absent, Main
 * decompresses the file in memory and passes its XML text to InsertNzbInfo, which writes a
 * releases row, a release_files row per file element and a groups row when needed. Any exception
 * ends the whole run in Main's catch, which prints it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Xml;

namespace ReleaseDbImport
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // A relative default, so it resolves against the current working directory. The
                // default is replaced by args[0] only when that path names an existing file;
                // otherwise the default is used without any message.
                string confFile = "ReleaseDbImport.conf";
                if (args.Length > 0)
                {
                    var fI = new FileInfo(args[0]);
                    if (fI.Exists)
                    {
                        confFile = fI.FullName;
                    }
                }
                Dictionary<string, string> Config = LoadConfig(confFile);


                // All three keys must be present with exact spelling and case, since the
                // dictionary uses the default ordinal comparer.
                if (!Config.ContainsKey("ConnectionString") ||
                    !Config.ContainsKey("InputPath") ||
                    !Config.ContainsKey("OutputPath"))
                {
                    Console.WriteLine("Config file not vaild");
                    return;
                }

                FileAttributes attr = File.GetAttributes(Config["InputPath"]);
                FileInfo[] tFiles = null;
                // A directory is searched for *.nzb.gz files in its top level only. A single file
                // is taken as is, whatever its extension.
                if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    // it is a directory
                    var tInPath = new DirectoryInfo(Config["InputPath"]);
                    if (tInPath.Exists)
                    {
                        tFiles = tInPath.GetFiles("*.nzb.gz");
                    }
                }
                else
                {
                    // it is a file
                    var tInPath = new FileInfo(Config["InputPath"]);
                    if (tInPath.Exists)
                    {
                        tFiles = new FileInfo[] { tInPath };
                    }
                }
                if (tFiles == null)
                {
                    Console.WriteLine("Error with INPUT path, not found.");
                    return;
                }
                if (tFiles.Length == 0)
                {
                    Console.WriteLine("Error with INPUT path, no nzb.gz files.");
                    return;
                }

                var diOutPath = new DirectoryInfo(Config["OutputPath"]);
                if (!diOutPath.Exists)
                {
                    diOutPath.Create();
                }

                // One connection serves every file, and InsertNzbInfo begins its own transaction
                // on it for each release.
                SqlConnection oConn = new SqlConnection(Config["ConnectionString"]);
                oConn.Open();

                for (int i = 0; i < tFiles.Length; i++)
                {
                    // The store path is built from the first nine characters of the upper-cased
                    // name in three three-character levels, while the file keeps its original
                    // name. For example, abcdefghij.nzb.gz goes to
                    // OutputPath/ABC/DEF/GHI/abcdefghij.nzb.gz. A name shorter than nine
                    // characters makes Substring throw, which ends the run.
                    string nzbSave = diOutPath.FullName;
                    string fName = tFiles[i].Name.ToUpper();

                    nzbSave = Path.Combine(nzbSave, fName.Substring(0, 3));
                    nzbSave = Path.Combine(nzbSave, fName.Substring(3, 3));
                    nzbSave = Path.Combine(nzbSave, fName.Substring(6, 3));
                    DirectoryInfo tDi = new DirectoryInfo(nzbSave);
                    if (!tDi.Exists)
                    {
                        tDi.Create();
                    }
                    nzbSave = Path.Combine(nzbSave, tFiles[i].Name);

                    FileInfo fInfo = new FileInfo(nzbSave);

                    // A file that already exists in the store is skipped entirely, with no
                    // database check, so rerunning over the same input handles only new names.
                    if (!fInfo.Exists)
                    {
                        bool alreadyinDB = false;
                        using (SqlCommand tCmd = oConn.CreateCommand())
                        {
                            // check if it is already in the db
                            tCmd.CommandText = "SELECT id FROM releases WHERE nzb_name = @NZB_NAME";
                            // The lookup uses the original-case file name, which is the same value
                            // InsertNzbInfo stores in nzb_name.
                            tCmd.Parameters.Add("@NZB_NAME", System.Data.SqlDbType.VarChar).Value = tFiles[i].Name;
                            SqlDataReader dr = tCmd.ExecuteReader();
                            if (dr.Read())
                            {
                                // already in the db
                                alreadyinDB = true;
                            }
                            dr.Close();
                        }

                        if (!alreadyinDB)
                        {
                            // The whole decompressed file is held in memory. Position is reset so
                            // the reader starts at the beginning of what CopyTo wrote, not at its
                            // end.
                            using (Stream Output = new MemoryStream())
                            {
                                using (Stream Input = File.OpenRead(tFiles[i].FullName))
                                using (Stream s = new GZipStream(Input, CompressionMode.Decompress))
                                {
                                    s.CopyTo(Output);

                                    Output.Flush();
                                    Output.Position = 0;

                                    using (StreamReader sRead = new StreamReader(Output))
                                    {
                                        // read the file and insert it in to the db
                                        InsertNzbInfo(oConn, tFiles[i].Name, sRead.ReadToEnd());
                                    }
                                }
                            }
                        }
                        else
                        {
                            Console.WriteLine("Already in DB   : " + tFiles[i].Name);
                        }

                        // move the file to the NZBstore.
                        Console.WriteLine("Moving nzb to store : " + nzbSave);
                        // This also runs for files found in the database, so those still reach the
                        // store. CopyTo without overwrite would throw on an existing target, which
                        // the Exists check above has ruled out.
                        tFiles[i].CopyTo(nzbSave);
                    }
                }
                oConn.Close();

            }
            catch (Exception tException)
            {
                // A failure on one file stops the loop, and files handled before it stay imported
                // and copied.
                Console.WriteLine(tException.ToString());
            }
        }

        /// <summary>
        /// Parses one file's XML and writes its release, groups and files. Each meta element's type
        /// attribute selects which header value is kept, and a later meta of the same type
        /// overwrites an earlier one.
        /// </summary>
        static private void InsertNzbInfo(SqlConnection conn, string baseFileName, string fileData)
        {
            // load the xml into a doc
            XmlDocument xmlDoc = new XmlDocument();
            // External resources referenced by the document are not resolved while loading.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(fileData);
            // Epoch seconds from the XML are added to this base. ToLocalTime treats the
            // unspecified 1970 value as UTC, so stored dates are local times; a value of 3600
            // yields one hour after the epoch in the machine's time zone.
            DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, 0).ToLocalTime();
            XmlNodeList metaNodes = xmlDoc.SelectNodes("//nzb/head/meta");
            string title = "";
            string numFilesStr = "";
            string maxDate = null;
            string minDate = null;
            foreach (XmlNode n in metaNodes)
            {
                if (n.Attributes["type"] != null)
                {
                    if (n.Attributes["type"].Value == "title")
                    {
                        title = n.InnerText;
                    }
                    else if (n.Attributes["type"].Value == "x-file-count")
                    {
                        numFilesStr = n.InnerText;
                    }
                    else if (n.Attributes["type"].Value == "x-max-date")
                    {
                        maxDate = n.InnerText;
                    }
                    else if (n.Attributes["type"].Value == "x-min-date")
                    {
                        minDate = n.InnerText;
                    }
                }

            }

            // DateTime.MinValue stands for a date that was not present in the header.
            DateTime maxDateTime = DateTime.MinValue;
            DateTime minDateTime = DateTime.MinValue;

            if (maxDate != null)
            {
                maxDateTime = unixEpoch.AddSeconds(Int64.Parse(maxDate));
            }

            if (minDate != null)
            {
                minDateTime = unixEpoch.AddSeconds(Int64.Parse(minDate));
            }

            Console.WriteLine("Inserting Release : " + title);

            int releaseID = -1;
            // The rows of a release are written in one transaction, committed only once every
            // statement has gone through, so a release that fails partway leaves no rows.
            SqlTransaction tTrans = conn.BeginTransaction();
            using (SqlCommand tCmd = conn.CreateCommand())
            {
                tCmd.Transaction = tTrans;
                // Post dates are stored only when both x-min-date and x-max-date were found. With
                // just one of them, neither column is set.
                if (minDateTime != DateTime.MinValue && maxDateTime != DateTime.MinValue)
                {
                    tCmd.CommandText = "INSERT INTO releases (name, fileCount, nzb_name, insertedDate, minPostDate, maxPostDate) " +
                                   "VALUES(@NAME, @FILECOUNT, @NZB_NAME, @INSERT_DATE, @MINPOSTDATE, @MAXPOSTDATE)" +
                                   ";SELECT @@IDENTITY AS 'identity'";
                }
                else
                {
                    tCmd.CommandText = "INSERT INTO releases (name, fileCount, nzb_name, insertedDate) " +
                                       "VALUES(@NAME, @FILECOUNT, @NZB_NAME, @INSERT_DATE)" +
                                       ";SELECT @@IDENTITY AS 'identity'";
                }
                tCmd.Parameters.Add("@NAME", System.Data.SqlDbType.VarChar).Value = title;
                // A missing x-file-count leaves numFilesStr empty, so Int32.Parse throws before
                // the insert runs.
                tCmd.Parameters.Add("@FILECOUNT", System.Data.SqlDbType.Int).Value = Int32.Parse(numFilesStr);
                tCmd.Parameters.Add("@NZB_NAME", System.Data.SqlDbType.VarChar).Value = baseFileName;
                tCmd.Parameters.Add("@INSERT_DATE", System.Data.SqlDbType.DateTime).Value = DateTime.Now;

                if (minDateTime != DateTime.MinValue && maxDateTime != DateTime.MinValue)
                {
                    tCmd.Parameters.Add("@MINPOSTDATE", System.Data.SqlDbType.DateTime).Value = minDateTime;
                    tCmd.Parameters.Add("@MAXPOSTDATE", System.Data.SqlDbType.DateTime).Value = maxDateTime;
                }

                // @@IDENTITY comes back as a SQL numeric, which arrives as a boxed decimal, so it
                // is unboxed to decimal before being narrowed to int.
                releaseID = (int)(decimal)tCmd.ExecuteScalar();
            }

            // insert in the files
            XmlNodeList fileNodes = xmlDoc.DocumentElement.SelectNodes("//nzb/file");
            string tGroup = "";
            int groupID = -1;
            // The release total is summed as a long, while each file's own size is an int.
            long totalSize = 0;

            DateTime postDate = DateTime.MinValue;
            foreach (XmlNode n in fileNodes)
            {
                XmlNodeList groupNodes = n.SelectNodes("groups/group");
                // Only the first group listed on each file is used. A file with no group element
                // makes groupNodes[0] null and throws.
                tGroup = groupNodes[0].InnerText;

                string fileName = "";
                if (n.Attributes["x-file-name"] != null)
                {
                    fileName = n.Attributes["x-file-name"].Value;
                }

                string fileNumber = "";
                if (n.Attributes["x-file-number"] != null)
                {
                    fileNumber = n.Attributes["x-file-number"].Value;
                }

                string totalParts = "";
                if (n.Attributes["x-part-count"] != null)
                {
                    totalParts = n.Attributes["x-part-count"].Value;
                }

                // The posted date comes from the first file element that carries a date attribute,
                // and dates on later files are ignored.
                if (postDate == DateTime.MinValue)
                {
                    if (n.Attributes["date"] != null)
                    {
                        postDate = unixEpoch.AddSeconds(Int64.Parse(n.Attributes["date"].Value));
                    }
                }

                // get all the segments
                XmlNodeList segments = n.SelectNodes("segments/segment");
                int totalFileSize = 0;
                // Segments without a bytes attribute add nothing. For example, segments of 500000
                // and 250000 bytes give a file size of 750000.
                foreach (XmlNode s in segments)
                {
                    if (s.Attributes["bytes"] != null)
                    {
                        totalFileSize += Int32.Parse(s.Attributes["bytes"].Value);
                    }
                }
                totalSize += totalFileSize;

                // The group id is resolved once per release from the first file's group. Later
                // files reuse that id even if they list a different group.
                if (groupID == -1)
                {
                    using (SqlCommand tCmd = conn.CreateCommand())
                    {
                        tCmd.Transaction = tTrans;
                        tCmd.CommandText = "SELECT id FROM groups WHERE name = @GROUPNAME";
                        tCmd.Parameters.Add("@GROUPNAME", System.Data.SqlDbType.VarChar).Value = tGroup;
                        SqlDataReader dr = tCmd.ExecuteReader();
                        if (dr.Read())
                        {
                            groupID = dr.GetInt32(0);
                        }
                        dr.Close();
                    }
                }

                // A value still at -1 means the name was not found, so a groups row is created
                // inside the same transaction and is kept only if the release commits.
                if (groupID == -1)
                {
                    using (SqlCommand tCmd = conn.CreateCommand())
                    {
                        tCmd.Transaction = tTrans;
                        tCmd.CommandText = "INSERT INTO groups (name) VALUES(@GROUPNAME)" +
                                           ";SELECT @@IDENTITY AS 'identity'";
                        tCmd.Parameters.Add("@GROUPNAME", System.Data.SqlDbType.VarChar).Value = tGroup;
                        groupID = (int)(decimal)tCmd.ExecuteScalar();
                    }
                }

                using (SqlCommand tCmd = conn.CreateCommand())
                {
                    tCmd.Transaction = tTrans;
                    tCmd.CommandText = "INSERT INTO release_files (releaseID, name, groupID, fileNumber, totalParts, size) " +
                                       "VALUES(@REL_ID, @FILE_NAME, @GROUP_ID, @FILE_NUMBER, @TOTAL_PARTS, @SIZE)";
                    tCmd.Parameters.Add("@REL_ID", System.Data.SqlDbType.Int).Value = releaseID;
                    tCmd.Parameters.Add("@FILE_NAME", System.Data.SqlDbType.VarChar).Value = fileName;
                    tCmd.Parameters.Add("@GROUP_ID", System.Data.SqlDbType.Int).Value = groupID;
                    // An empty x-file-number or x-part-count makes the parse throw partway
                    // through, and the uncommitted release row and earlier file rows are dropped.
                    tCmd.Parameters.Add("@FILE_NUMBER", System.Data.SqlDbType.Int).Value = Int32.Parse(fileNumber);
                    tCmd.Parameters.Add("@TOTAL_PARTS", System.Data.SqlDbType.Int).Value = Int32.Parse(totalParts);
                    tCmd.Parameters.Add("@SIZE", System.Data.SqlDbType.Int).Value = totalFileSize;
                    tCmd.ExecuteNonQuery();
                }
            }

            using (SqlCommand tCmd = conn.CreateCommand())
            {
                tCmd.Transaction = tTrans;
                // The total size and posted date are only known after every file has been read, so
                // they are written in a second step once the release row exists. A release with no
                // date attribute on any file gets DateTime.MinValue, which is earlier than SQL
                // DATETIME allows, so this update fails and the release is not committed.
                tCmd.CommandText = "UPDATE releases SET size = @SIZE, postedDate = @POSTED WHERE id = @ID";
                tCmd.Parameters.Add("@SIZE", System.Data.SqlDbType.BigInt).Value = totalSize;
                tCmd.Parameters.Add("@POSTED", System.Data.SqlDbType.DateTime).Value = postDate;
                tCmd.Parameters.Add("@ID", System.Data.SqlDbType.Int).Value = releaseID;
                tCmd.ExecuteNonQuery();
            }
            tTrans.Commit();
        }

        /// <summary>
        /// Reads key=value lines, skipping blank lines, lines without '=' and lines that start with
        /// '#' after trimming. A repeated key makes Add throw, and Main reports that and stops.
        /// </summary>
        static private Dictionary<string, string> LoadConfig(string fileName)
        {
            Dictionary<string, string> tConfig = new Dictionary<string, string>();
            using StreamReader tRead = new StreamReader(fileName);
            string tData = tRead.ReadLine();
            while (tData != null)
            {
                tData = tData.Trim();
                if (!tData.StartsWith("#"))
                {
                    int idx = tData.IndexOf("=");
                    if (idx > -1)
                    {
                        // The split is at the first '=', so ConnectionString=Server=a;Database=b
                        // gives the key ConnectionString and the value Server=a;Database=b. Text
                        // around the '=' is not trimmed, so 'InputPath = x' stores the key
                        // 'InputPath ' and fails Main's key check.
                        string key = tData.Substring(0, idx);
                        string val = tData.Substring(idx + 1);
                        tConfig.Add(key, val);
                    }
                }
                tData = tRead.ReadLine();
            }
            return tConfig;
        }
    }
}
