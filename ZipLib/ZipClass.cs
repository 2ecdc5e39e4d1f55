/*
 * Builds zip archives from file lists with SharpZipLib and pulls either whole archives or selected
 * entries back out to disk. Each extraction method opens a ZipInputStream, sets any password
 * before the first GetNextEntry, and walks the entries in order. It copies an entry's data by
 * calling Read on the same stream until Read returns 0, then moves on. Most loops treat a failing
 * GetNextEntry as the end of the archive rather than an error. The static isSkip flag is shared by
 * every caller: UnMakeZipFolder clears it on entry and polls it to stop early. IsInsideFolder
 * keeps written paths under the chosen target folder, and CorrectFileName normalizes entry names
 * before they are matched.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;

namespace ZipLib
{
    public static class ZipClass
    {
        /// <summary>
        /// 获取档案中的所有档名(包含子目录)
        /// </summary>
        /// <param name="dirPath"></param>
        /// <returns></returns>
        public static string[] GetFiles(string dirPath)
        {
            // The first element is always dirPath itself, with a trailing backslash; the files
            // follow it. For example, "C:\data" yields "C:\data\" and then the full path of every
            // file below it. Subfolder paths are never added, only the files inside them.
            List<string> FileLsit = new List<string>();
            if (!dirPath.EndsWith(@"\"))
            {
                dirPath = dirPath + @"\";
            }
            FileLsit.Add(dirPath);
            if (!string.IsNullOrEmpty(dirPath))
            {
                // When the folder does not exist, the returned array holds only the normalized
                // dirPath.
                DirectoryInfo Dir = new DirectoryInfo(dirPath);
                if (Dir.Exists)
                {
                    RecursiveFile(ref FileLsit, Dir);
                }
            }
            return FileLsit.ToArray();
        }

        /// <summary>
        /// 递归取得档名
        /// </summary>
        /// <param name="FileLsit"></param>
        /// <param name="Dir"></param>
        private static void RecursiveFile(ref List<string> FileLsit, DirectoryInfo Dir)
        {
            // The files of this folder are added before recursing, so a folder's own files come
            // ahead of everything in its subfolders (depth-first order).
            FileInfo[] FileInDir = Dir.GetFiles();
            DirectoryInfo[] DirInDir = Dir.GetDirectories();
            foreach (FileInfo file in FileInDir)
            {
                FileLsit.Add(file.FullName);
            }
            foreach (DirectoryInfo D in DirInDir)
            {
                RecursiveFile(ref FileLsit, D);
            }
        }
        #region 使用方法
        /*
         * 使用方法: ZipClass.MakeZipFile(new string[] { "FileNameFrom" }, "FileNameDirectory", 9, "Password", "");
         * “FileNameFrom”表示要压缩的源檔名字(全名),包括路径;
         * “FileNameDirectory"表示压缩后档的名字,包括目录;
         */
        #endregion
        /// <summary>
        /// 压缩档案
        /// </summary>
        /// <param name="filenameToZip">档名阵列</param>
        /// <param name="Zipedfiledname">目标档名(含路径)</param>
        /// <param name="CompressionLevel">压缩级别(1-9)</param>
        /// <returns></returns>
        public static int MakeZipFile(string[] filenameToZip, string Zipedfiledname, int CompressionLevel,string password,string comment)
        {
            //小分块实现文件检测避免不小心删除硬盘空间导致无法启动
            Regex rx = new Regex(@"^(([a-zA-Z]:)|(\\{2}\w+)\$?)(\\(\w[\w   ]*.*))");//路径
            // The target must be an absolute Windows-style path: a drive letter such as "C:" or a
            // leading double backslash with a name, then a backslash and more text. "C:\out\a.zip"
            // passes. "out\a.zip" fails, and the method returns 1 without writing an archive.
            if (!rx.Match(Zipedfiledname).Success)
            {
                File.Delete(Zipedfiledname);
                return 1;
            }
            // FileMode.Create truncates any existing archive at this path.
            ZipOutputStream s = new ZipOutputStream(File.Open(Zipedfiledname, FileMode.Create));
            // The password is set before any PutNextEntry call, so the entries written after it
            // are written with that password.
            if (password !=null && password.Length>0 )
            {
                s.Password = password;//密码
            }
            if(comment!=null && comment.Length>0)
                s.SetComment(comment);//设置文件注释
            // The level goes to SharpZipLib unchanged; the method itself does no range check.
            s.SetLevel(CompressionLevel);//设置压缩率
            // The first element that is not an existing file (typically the folder entry from
            // GetFiles) fixes how much of each path is cut off. GetFiles("C:\data") puts
            // "C:\data\" first; its last backslash is at index 7, so the index becomes 8 and
            // "C:\data\sub\x.txt" is stored as "sub\x.txt". If every element is a file, the index
            // stays 0 and full paths become entry names.
            int sourceFolderPathIndex = 0;
            //获取文件名
            foreach (string file in filenameToZip)
            {
                if (!File.Exists(file))
                {
                    sourceFolderPathIndex = file.LastIndexOf(@"\") + 1;//获得文件夹的名称以便后面除去文件夹
                    break;
                }
            }
            //压缩文件 -- 使用SharpZipLib类库压缩文件
            foreach (string file in filenameToZip)
            {
                // Elements that are not existing files, such as the folder path, are skipped, so
                // only file data is written.
                if (File.Exists(file))
                {
                    System.IO.FileStream fs = File.OpenRead(file);
                    if (!rx.Match(Zipedfiledname).Success)//文件路径检验
                    {
                        File.Delete(Zipedfiledname);
                        return 1;
                    }
                    // The whole file is loaded into one buffer sized to its length, so memory use
                    // grows with the largest input file.
                    byte[] buffer = new byte[fs.Length];
                    fs.Read(buffer, 0, buffer.Length);//读取文件
                    ZipEntry entry = new ZipEntry(file.Substring(sourceFolderPathIndex));
                    entry.DateTime = DateTime.Now;
                    // Size is set on the entry before PutNextEntry, so the entry's header carries
                    // the uncompressed length.
                    entry.Size = fs.Length;
                    fs.Close();
                    s.PutNextEntry(entry);//添加ZipEntry
                    s.Write(buffer, 0, buffer.Length);
                }
            }
            // Finish writes the archive's central directory; Close then releases the underlying
            // file.
            s.Finish();
            s.Close();
            return 0;
        }

        /// <summary>
        /// Sums the uncompressed sizes declared in the entry headers; entries with an unknown size
        /// contribute -1, so the sum can come out at or below zero. The password opens encrypted entries.
        /// </summary>
        public static long GetFileTotalLength(string zipPath, string password = null)
        {
            long sum = 0;
            // The stream is opened only to read headers. GetNextEntry skips over the data of the
            // entry before it, so no data is decompressed into the caller's buffers here.
            using (ZipInputStream unzipStream = new ZipInputStream(File.OpenRead(zipPath)))
            {
                if (password != null && password.Length > 0)
                    unzipStream.Password = password;
                ZipEntry theEntry = unzipStream.GetNextEntry();
                while (theEntry != null)
                {
                    sum += theEntry.Size;
                    theEntry = unzipStream.GetNextEntry();
                }
            }
            return sum;
        }
        /// <summary>
        /// 解压档案
        /// </summary>
        /// <param name="zipPath">压缩档名</param>
        /// <param name="UnZipDir">解压目标目录</param>
        /// <param name="password">密码</param>
        /// <param name="progressEvent">进度回调</param>
        public static int UnMakeZipFolder(string zipPath, string UnZipDir, string password,Action<long,long> progressEvent=null)
        {
            // Clearing the flag here stops a cancel left over from an earlier run from ending this
            // one. Setting isSkip to true from another thread while this runs stops the extraction
            // after the current chunk.
            isSkip = false;
            if (!File.Exists(zipPath))
            {
                // When the archive is missing and UnZipDir names an existing file, that file is
                // deleted before returning 1.
                if (File.Exists(UnZipDir))
                    File.Delete(UnZipDir);
                return 1;
            }

            // totalSize is only computed when a callback is given. Otherwise it stays 0, the clamp
            // below keeps currentSize at 0, and nothing reports progress.
            long totalSize = 0;
            if (progressEvent != null)
            {
                totalSize = GetFileTotalLength(zipPath, password);
                // When the header sizes add up to zero or less, the archive's own length scaled by
                // 1.013 is used instead. For example, a 100,000,000-byte archive gives an estimate
                // of 101,300,000.
                if (totalSize <= 0)
                {
                    LogLib.LogMessager.WriteInfo("Get files total size failed:" + zipPath);
                    FileInfo sourceFile = new FileInfo(zipPath);
                    totalSize = (long)(sourceFile.Length * 1.013);
                }
            }

            // A second stream reads the archive again from the start, because the size pass above
            // consumed its own stream.
            ZipInputStream s = new ZipInputStream(File.OpenRead(zipPath));
            if (password != null && password.Length > 0)
                s.Password = password;
            ZipEntry theEntry = null;
           
            // A failure reading the first header (for example a damaged file) extracts nothing
            // and returns 1.
            try
            {
                theEntry = s.GetNextEntry();
            }
            catch
            {
                s.Close();
                return 1;
            }

            long currentSize = 0;
            while (theEntry != null)
            {
                //取消操作
                if (isSkip)
                    break;
                // Entries with empty names are skipped. If reading the next header fails there,
                // the loop ends as though the archive were finished.
                if (string.IsNullOrEmpty(theEntry.Name))
                {
                    try
                    {
                        theEntry = s.GetNextEntry();
                    }
                    catch
                    {
                        theEntry = null;
                    }
                    continue;
                }
                // The target folder is created only once a named entry arrives, so an archive with
                // no usable entries leaves no folder behind.
                if (!Directory.Exists(UnZipDir))
                    Directory.CreateDirectory(UnZipDir);

                // The trailing backslash makes Path.GetDirectoryName return the folder itself.
                // "D:\out\" gives "D:\out", whereas "D:\out" alone would give "D:\".
                if (!UnZipDir.EndsWith(@"\"))
                    UnZipDir += @"\";
                
                // For UnZipDir "D:\out\" and entry "a/b.txt", these lines give "D:\out", "a" and
                // "b.txt", and the combined folder becomes "D:\out\a". A root-level entry "b.txt"
                // gives an empty folder part and resolves to "D:\out\".
                string directorName = Path.GetDirectoryName(UnZipDir);
                string directorName2 = Path.GetDirectoryName(theEntry.Name);
                string fileName = Path.GetFileName(theEntry.Name);
                //兼容IOS文件
                directorName2 = directorName2.Replace(":", "$");
                directorName = directorName + @"\" + directorName2;
                // An entry whose folder resolves outside the target is skipped. For example,
                // "../x/y.txt" gives "D:\out\..\x", which resolves to "D:\x" and does not start
                // with "D:\out\".
                if (!IsInsideFolder(UnZipDir, directorName))
                {
                    try
                    {
                        theEntry = s.GetNextEntry();
                    }
                    catch
                    {
                        theEntry = null;
                    }
                    continue;
                }
                //创建文件夹
                Directory.CreateDirectory(directorName);
                //创建文件
                if (fileName != String.Empty)
                {
                    using (FileStream streamWriter = File.Create(directorName + @"\" + fileName))
                    {
                        // Data is copied in 5 MiB chunks. Read returns bytes of the current entry
                        // only and returns 0 at that entry's end.
                        byte[] data = new byte[5242880];
                        int size = 0;
                        while ((size = s.Read(data, 0, data.Length)) > 0)
                        {
                            //取消操作
                            if (isSkip)
                                break;
                            streamWriter.Write(data, 0, size);
                            //统计已解压大小
                            currentSize += size;
                            // The estimate can be smaller than the real output, so progress is
                            // clamped. With a total of 1000 and 1200 bytes written, the callback
                            // still receives 1000, 1000.
                            if (currentSize > totalSize)
                                currentSize = totalSize;
                            //更新进度
                            if (progressEvent != null)
                            {
                                // The callback runs synchronously on the extracting thread after
                                // every chunk, so slow handlers slow the extraction.
                                progressEvent.Invoke(currentSize, totalSize);//进度是简单的百分数方法
                            }
                        }
                    }
                }
                //取消操作
                if (isSkip)
                    break;
                // A failure reading the next header ends the loop. Unless cancelled, the method
                // then returns 0 even though later entries were never read.
                try
                {
                    theEntry = s.GetNextEntry();
                }
                catch
                {
                    theEntry = null;
                }
            }
            s.Close();
            // 1 means the extraction was cancelled part way (or, above, the archive is missing or
            // unreadable); files already written are left in place.
            if (isSkip)
                return 1;
            else
                return 0;
        }

        /// <summary>
        /// 解压缩一个 zip 档中指定的档案
        /// </summary>
        /// <param name="zipfilename">压缩档</param>
        /// <param name="fileName">要提取的档名</param>
        /// <param name="UnZipDir">要解压的目录</param>
        /// <param name="password">压缩档密码</param>
        /// <returns>返回解压档全路径</returns>
        public static string UnZipExtractMetadata(string zipfilename,string fileName, string UnZipDir, string password)
        {
            // The empty string is both the "not found" result and the failure marker.
            string extractedPath = "";
            if (!File.Exists(zipfilename))
                return extractedPath;
            ZipInputStream s = new ZipInputStream(File.OpenRead(zipfilename));
            if (password != null && password.Length > 0)
                s.Password = password;

            ZipEntry theEntry;
            try
            {
                theEntry = s.GetNextEntry();
            }
            catch
            {
                theEntry = null;
            }
            while (theEntry != null)
            {
                string FileSourceName = "";
                #region  解决中文乱码

                // Folder entries keep an empty name. They reach the write block with nothing to
                // write and move on to the next entry.
                if (!theEntry.IsDirectory)
                {
                    try
                    {
                        // CorrectFileName adds a leading "/" and strips illegal characters, then
                        // only the last segment is kept. "OEBPS/content.opf" becomes
                        // "content.opf". Matching therefore ignores folders, and the first entry
                        // anywhere with that name is taken.
                        FileSourceName = Path.GetFileName(CorrectFileName(theEntry.Name));
                    }
                    catch (Exception ex)
                    {
                        FileSourceName = theEntry.Name;
                        LogLib.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogLib.LogMessager.LogMessageType.Exception);
                    }
                }

                #endregion
                // The comparison ignores case by lowercasing both names.
                if (FileSourceName.ToLower() != fileName.ToLower())
                {
                    try
                    {
                        theEntry = s.GetNextEntry();
                    }
                    catch
                    {
                        theEntry = null;
                    }
                    continue;
                }

                if (!Directory.Exists(UnZipDir))
                {
                    try
                    {
                        Directory.CreateDirectory(UnZipDir);
                    }
                    catch (Exception ex)
                    {
                        LogLib.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogLib.LogMessager.LogMessageType.Exception);
                    }
                }

                if (FileSourceName != String.Empty)
                {
                    try
                    {
                        extractedPath = Path.Combine(UnZipDir, FileSourceName);
                        // An existing file at the target is removed first. If that deletion or the
                        // path build throws, the path is cleared and the loop stops with an empty
                        // result.
                        if (File.Exists(extractedPath))
                        {
                            File.Delete(extractedPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        extractedPath = "";
                        LogLib.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogLib.LogMessager.LogMessageType.Exception);
                    }
                    if (string.IsNullOrEmpty(extractedPath))
                        break;
                    // From here until the matching entry ends, the stream's data goes into this
                    // file.
                    FileStream fileWriter = File.Create(extractedPath);
                    byte[] data = new byte[2048];
                    while (true)
                    {
                        int size = 0;
                        try
                        {
                            size = s.Read(data, 0, data.Length);
                        }
                        catch
                        {
                            // A read error (a wrong password, a damaged entry) leaves a cut file:
                            // no path is returned for it.
                            size = 0;
                            extractedPath = "";
                        }
                        if (size > 0)
                        {
                            fileWriter.Write(data, 0, size);
                        }
                        else
                        {
                            break;
                        }
                    }
                    fileWriter.Close();
                    // Only the first matching entry is extracted; the rest of the archive is not
                    // read.
                    break;
                }
                try
                {
                    theEntry = s.GetNextEntry();
                }
                catch
                {
                    theEntry = null;
                }
            }
            s.Close();
            // Empty when the archive is missing, no entry matches, the target could not be
            // prepared or the entry could not be read.
            return extractedPath;
        }

        /// <summary>
        /// 解压 //////// opf iTunesMetadata.plist文件
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="tempPath"></param>
        public static void GetiBookOPFFile(string filePath, string tempPath, string itunesmetadata, string password)
        {
            ZipInputStream s = new ZipInputStream(File.OpenRead(filePath));
            if (password != null && password.Length > 0)
                s.Password = password;

            ZipEntry theEntry = null;
            //压缩档中没有OPF,直接返回
            
                try
                {
                    theEntry = s.GetNextEntry();
                }
                catch
                {
                    theEntry = null;
                }
           
            while (theEntry != null)
            {
                string fileName = "";
                try
                {
                    fileName = Path.GetFileName(theEntry.Name);
                }
                catch (Exception ex)
                {
                    fileName = string.IsNullOrEmpty(theEntry.Name) ? "unkown" : theEntry.Name;
                    LogLib.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogLib.LogMessager.LogMessageType.Exception);
                }
                fileName = fileName.ToLower();
                // Names are matched by substring after lowercasing. Any name containing ".opf"
                // goes to tempPath, and any other name containing "itunesmetadata" goes to
                // itunesmetadata. A later match of the same kind overwrites the earlier file,
                // because File.Create truncates.
                if (fileName.Contains(".opf") || fileName.Contains("itunesmetadata"))
                {
                    FileStream writer = null;
                    if(fileName.Contains(".opf"))
                        writer=File.Create(tempPath);
                    else
                        writer = File.Create(itunesmetadata);
                   
                    byte[] data = new byte[2048];
                    while (true)
                    {
                        int size = 0;
                        try
                        {
                            size = s.Read(data, 0, data.Length);
                        }
                        catch
                        {
                            // A read failure ends the copy, and the file keeps the bytes written
                            // so far.
                            size = 0;
                        }
                        if (size > 0)
                            writer.Write(data, 0, size);
                        else
                            break;
                    }
                    writer.Close();
                    // The early exit checks the disk, so a file already present at either path
                    // before the call counts as found.
                    if (File.Exists(tempPath)&&File.Exists(itunesmetadata))
                        break;
                }
                try
                {
                    theEntry = s.GetNextEntry();
                }
                catch
                {
                    theEntry = null;
                }
            }
            s.Close();
        }

        /// <summary>
        /// 解压EPUB所有档案
        /// </summary>
        /// <param name="zipfilename">压缩档名</param>
        /// <param name="UnZipDir">解压路劲</param>
        /// <param name="password">密码</param>
        public static void UnZipEPUBFiles(string zipfilename, string UnZipDir, string password, ref long totalSize)
        {
            // The target folder is removed first and then recreated, so afterwards it holds only
            // what this archive produced.
            FileLib.FileUtil.TryDeleteFolder(UnZipDir);
            ZipInputStream s = null;
            try
            {
                if (!Directory.Exists(UnZipDir))
                    Directory.CreateDirectory(UnZipDir);

                s = new ZipInputStream(File.OpenRead(zipfilename));
                if (password != null && password.Length > 0)
                    s.Password = password;
                ZipEntry theEntry;
                try
                {
                    theEntry = s.GetNextEntry();
                }
                catch
                {
                    theEntry = null;
                }
                string destDir = "";
                while (theEntry != null)
                {
                    if (string.IsNullOrEmpty(theEntry.Name))
                    {
                        try
                        {
                            theEntry = s.GetNextEntry();
                        }
                        catch
                        {
                            theEntry = null;
                        }
                        continue;
                    }

                    string directorName = Path.GetDirectoryName(theEntry.Name);
                    string fileName = Path.GetFileName(theEntry.Name);
                    //去除不正确的文件名
                    fileName = FileLib.FileUtil.CorrectFileName(fileName);
                    // When the cleaned name has a dot but nothing before its extension, such as
                    // ".css", the whole entry name is run through the helper instead.
                    if (fileName.Contains(".") && string.IsNullOrEmpty(Path.GetFileNameWithoutExtension(fileName)))
                    {
                        fileName = FileLib.FileUtil.CorrectFileName(theEntry.Name);
                    }

                    //兼容IOS文件
                    directorName = directorName.Replace(":", "$");
                    // This folder is built by simple concatenation, and the check below rejects it
                    // if ".." segments or a rooted part carry it outside UnZipDir.
                    destDir = UnZipDir + "\\" + directorName;
                    if (!IsInsideFolder(UnZipDir, destDir))
                    {
                        try
                        {
                            theEntry = s.GetNextEntry();
                        }
                        catch
                        {
                            theEntry = null;
                        }
                        continue;
                    }
                    if (!Directory.Exists(destDir))
                        Directory.CreateDirectory(destDir);

                    // The full file path is checked again because fileName may carry separators of
                    // its own, for example when it came from the whole entry name above.
                    if (fileName != String.Empty && IsInsideFolder(UnZipDir, destDir + @"\" + fileName))
                    {
                        FileStream fileWriter = File.Create(destDir + @"\" + fileName);
                        byte[] data = new byte[2048];
                        while (true)
                        {
                            int size = 0;
                            try
                            {
                                size = s.Read(data, 0, data.Length);
                            }
                            catch
                            {
                                size = 0;
                            }
                            if (size > 0)
                            {
                                fileWriter.Write(data, 0, size);
                                // totalSize is added to, never reset. A caller passing 0 gets 800
                                // after two files of 300 and 500 bytes; a caller passing 100 gets
                                // 900.
                                totalSize = totalSize + size;
                            }
                            else
                                break;
                        }
                        fileWriter.Close();
                    }
                    try
                    {
                        theEntry = s.GetNextEntry();
                    }
                    catch
                    {
                        theEntry = null;
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, so the caller cannot tell a partial
                // result from a complete one. totalSize then counts only the bytes already
                // written.
                LogLib.LogMessager.WriteError("UnZipped EPUBBook Data Error:" + ex.ToString());
                LogLib.LogMessager.WriteError("zipfilename: " + zipfilename);
                LogLib.LogMessager.WriteError("UnZipDir: " + UnZipDir);
                return;
            }
            finally
            {
                // The finally block closes the stream on both the normal and the exception path.
                if (s != null)
                    s.Close();
            }
        }

        /// <summary>
        /// 压缩档提取app文件
        /// </summary>
        /// <param name="filePath">来源压缩档路径</param>
        /// <param name="tempPath">目标路径...一般为临时目录</param>
        /// <returns></returns>
        public static List<string> GetAppSyncFile(string filePath, string tempPath,string password)
        {
            var extractedPaths = new List<string>();
            try
            {
                ZipInputStream s = new ZipInputStream(File.OpenRead(filePath));
                if (password != null && password.Length > 0)
                    s.Password = password;

                ZipEntry theEntry = null;
                //压缩档中没有指定文件-> 直接返回

                try
                {
                    theEntry = s.GetNextEntry();
                }
                catch
                {
                    theEntry = null;
                }

                string extractedPath = "";

                while (theEntry != null)
                {
                    string fileName = "";
                    string folderName = "";
                    try
                    {
                       
                        // CorrectFileName forces a leading "/", so a top-level entry
                        // "iTunesMetadata.plist" has folder "\" on Windows or "/" elsewhere. That
                        // is why both separators are tested below.
                        var filename = CorrectFileName(theEntry.Name);
                        fileName = Path.GetFileName(filename);
                        folderName = Path.GetDirectoryName(filename);
                    }
                    catch (Exception ex)
                    {
                        // When name parsing throws, folderName stays empty, so none of the cases
                        // below match and the entry is skipped.
                        fileName = string.IsNullOrEmpty(theEntry.Name) ? "unkown" : theEntry.Name;
                        LogLib.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogLib.LogMessager.LogMessageType.Exception);
                    }
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        string lowerFileName = fileName.ToLower();
                        bool need = false;
						//info.plist 必须直接放在app下(也就是info.plist上层目录必须是.app目录)
						if (folderName.ToLower().EndsWith(".app") && lowerFileName == "info.plist")
                        {
							need = true;
                        }
                        else if (folderName == "\\" || folderName == "/")//itunesmetadata.plist itunesartwork 在所有目录下(比如TTH)
                        {
                            if (lowerFileName == "itunesmetadata.plist" || lowerFileName == "itunesartwork")
                            {
                                need = true;
                            }
                            else
                            {
                                need = false;
                            }
                        }
                        else
                            need = false;
                        if (need)
                        {
                            try
                            {
                                // Files are written flat into tempPath by bare name. An existing
                                // file is not overwritten, but its path is still added, so the
                                // list can hold the same path twice.
                                extractedPath = Path.Combine(tempPath, fileName);
                                if (!File.Exists(extractedPath))
                                {
                                    FileStream fileWriter = File.Create(extractedPath);
                                    byte[] data = new byte[1024];
                                    while (true)
                                    {
                                        int size = 0;
                                        try
                                        {
                                            size = s.Read(data, 0, data.Length);
                                        }
                                        catch(Exception ex)
                                        {
                                            LogLib.LogMessager.WriteInfo($"GetAppSyncFile method,Message:{ex.Message},Stack:{ex.StackTrace}");
                                            size = 0;
                                        }
                                        if (size > 0)
                                        {
                                            fileWriter.Write(data, 0, size);
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                    fileWriter.Close();
                                }
                                extractedPaths.Add(extractedPath);
                            }
                            catch (Exception ex)
                            {
                                LogLib.LogMessager.Write(string.Format("ZipClass IO:{0}", ex.Message), LogLib.LogMessager.LogMessageType.Exception);
                            }
                        }
                    }
                    try
                    {
                        theEntry = s.GetNextEntry();
                    }
                    catch
                    {
                        theEntry = null;
                    }
                }
                s.Close();
            }
            catch (Exception ex)
            {
                // Failures such as a missing archive are logged, and the paths gathered so far are
                // still returned.
                LogLib.LogMessager.Write("Read Zip File Exception:" + ex.Message + "----StackTrace :" + ex.StackTrace, LogLib.LogMessager.LogMessageType.Exception);
            }
            return extractedPaths;
        }

        /// <summary>
        /// Both paths are made absolute and given a trailing separator before the prefix test. With
        /// base "D:\out", the path "D:\out\a" is inside and "D:\out" itself counts as inside.
        /// "D:\outx" becomes "D:\outx\", does not start with "D:\out\", and is rejected. Case is
        /// ignored.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            string separator = Path.DirectorySeparatorChar.ToString();
            string root = Path.GetFullPath(baseDir);
            if (!root.EndsWith(separator))
                root += separator;
            string full = Path.GetFullPath(path);
            if (!full.EndsWith(separator))
                full += separator;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static bool CheckNeedFiles(string fileName)
        {
            // Any name containing "icon-" is accepted outright.
            if (fileName.Contains("icon-"))
                return true;
            bool need = true;
            // Every occurrence of the three extensions is removed, not just a trailing one. The
            // rest must be entirely numeric characters: "120.png" gives "120" and is accepted,
            // "a1.png" is rejected, and ".png" leaves nothing and returns false.
            string name = fileName.Replace(".png", "")
                               .Replace(".jpg", "")
                               .Replace(".jpeg", "");
            if (!string.IsNullOrEmpty(name))
            {
                for (int i = 0; i < name.Length; i++)
                {
                    if (!char.IsNumber(name[i]))
                    {
                        need = false;
                        break;
                    }
                }
                return need;
            }
            return false;
        }

        public static string CorrectFileName(string fileName)
        {
            // Null or empty input is logged and returns an empty string, so callers still receive
            // a string.
            if (string.IsNullOrEmpty(fileName))
            {
                LogLib.LogMessager.WriteInfo("Export FileNameValidate parameter is null");
                return "";
            }
            //删除空字符
            fileName = fileName.Replace("\0", "");
            // The name always starts with "/" and loses one trailing "/". Then every backslash, ?,
            // *, |, <, >, colon, double quote and control character listed is removed.
            // "dir/a:b?.txt/" becomes "/dir/ab.txt". A backslash separator is removed too, so
            // "a\b.txt" becomes "/ab.txt".
            if (!fileName.StartsWith("/"))
                fileName = "/" + fileName;
            //去除结尾"/"
            if (fileName.EndsWith("/"))
                fileName = fileName.Substring(0, fileName.Length - 1);
            return Regex.Replace(fileName, @"[\\?\\*\\|<>:\""\a\b\f\n\r\t\v\0]", "");
        }

        /// <summary>
        /// 是否取消解压
        /// </summary>
        public static bool isSkip = false;

    }
}
