/*
 * Static helpers for file paths and files: they read extensions and file names, empty or delete
 * folders, copy files with numeric result codes, clean up names, hash files, find an unused file
 * name and show an item in Explorer. Most failures are caught and logged through LogMessager and
 * are not thrown, so callers get "", null, false or a negative code. CorrectFileName runs a name
 * through TryCheckDirNameOrFileName, which calls GetCurrentCharsName, and then filters it again.
 * TryCopyFile uses HResultPublic to pick its error code. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Security.Cryptography;
using LogLib;

namespace FileLib
{
    /// <summary>
    /// All members are static and the class holds no fields, so calls can come in any order.
    /// </summary>
    public class FileUtil
    {
        /// <summary>
        /// Returns the extension with its dot, or "" for null, empty or unparsable input.
        /// Path.GetExtension is tried first, and a manual split on the last '.' is the fallback.
        /// For example "dir/file.txt" gives ".txt". For "file." Path.GetExtension gives "", but the
        /// fallback finds the dot at index 4 and returns ".".
        /// </summary>
        public static string TryGetExtension(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return "";
            }
            string strExtension = "";
            try
            {
                strExtension = Path.GetExtension(path);
            }
            catch (Exception exception)
            {
                strExtension = "";
                LogMessager.WriteInfo("Exception:" + exception.Message + "\r\n StackTrace:" + exception.StackTrace + "TryGetExtension Path:" + path);
            }
            if (string.IsNullOrEmpty(strExtension))
            {
                try
                {
                    // lastIndex > 0 skips a dot at index 0, so ".txt" gets no fallback extension.
                    int lastIndex = path.LastIndexOf(".");
                    if (lastIndex > 0)
                    {
                        strExtension = path.Substring(lastIndex, path.Length - lastIndex);
                        // A dot followed by a separator belonged to a folder name, as in "a.b/c",
                        // so there is no extension.
                        if (strExtension.Contains("\\") || strExtension.Contains("/"))
                        {
                            strExtension = "";
                        }
                    }
                }
                catch
                {
                    strExtension = "";
                }
            }
            return strExtension;
        }

        /// <summary>
        /// Returns the last path segment, or "" for null or empty input. Path.GetFileName is tried
        /// first. The fallback splits only on '/', so "C:/dir/a.txt" gives "a.txt". A path ending
        /// in '/' gives "" both ways.
        /// </summary>
        public static string TryGetFileName(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return "";
            }
            string strFileName = "";
            try
            {
                strFileName = Path.GetFileName(path);
            }
            catch (Exception exception)
            {
                strFileName = "";
                LogMessager.WriteInfo("Exception:" + exception.Message + "\r\n StackTrace:" + exception.StackTrace + "TryGetExtension Path:" + path);
            }
            if (string.IsNullOrEmpty(strFileName))
            {
                try
                {
                    int lastIndex = path.LastIndexOf("/");
                    if (lastIndex > 0)
                    {
                        strFileName = path.Substring(lastIndex + 1, path.Length - lastIndex - 1);
                        // The text after the last '/' cannot hold another '/', but it can hold a
                        // backslash, and then nothing is returned.
                        if (strFileName.Contains("\\") || strFileName.Contains("/"))
                        {
                            strFileName = "";
                        }
                    }
                }
                catch
                {
                    strFileName = "";
                }
            }
            return strFileName;
        }

        /// <summary>
        /// Empties a folder. Each top-level file is deleted, and each subfolder is deleted with all
        /// its contents. The folder itself is removed only when it already had no entries, or could
        /// not be listed, and isNextDirectory is true. A folder that had entries is kept, even with
        /// isNextDirectory set. A missing folder does nothing.
        /// </summary>
        public static void DeleteFolder(string deleteDirectory, bool isNextDirectory = false)
        {
            if (Directory.Exists(deleteDirectory))
            {
                string[] files = null;
                try
                {
                    // The entries include both files and subfolders, which the loop below tells
                    // apart.
                    files = Directory.GetFileSystemEntries(deleteDirectory);
                }
                catch (Exception exception)
                {
                    files = null;
                    LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", exception.StackTrace, exception.Message), LogMessager.LogMessageType.Error);
                }

                // A listing failure is treated like an empty folder.
                if (files == null || files.Length == 0)
                {
                    if (isNextDirectory)
                    {
                        TryDeleteFolder(deleteDirectory);
                    }
                }
                else
                {
                    foreach (string file in files)
                    {
                        // An entry that vanished after listing matches neither branch and is
                        // skipped. A failed delete is only logged, and the loop goes on with the
                        // next entry.
                        if (File.Exists(file))
                        {
                            TryDeleteFile(file);
                        }
                        else if (Directory.Exists(file))
                        {
                            TryDeleteFolder(file);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a folder and everything under it. It returns true when the folder did not exist.
        /// It returns false only when Directory.Delete threw, for example on a read-only or locked
        /// item.
        /// </summary>
        public static bool TryDeleteFolder(string path)
        {
            bool isDeleted = true;
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch (Exception exception)
            {
                isDeleted = false;
                LogMessager.WriteInfo(string.Format("delete [{0}] failed.", path));
                LogMessager.WriteInfo("StackTrace:" + exception.StackTrace);
                LogMessager.WriteInfo("Message:" + exception.Message);
            }
            return isDeleted;
        }

        /// <summary>
        /// Returns true when the file was deleted or did not exist. File.Delete throws on a
        /// read-only or locked file, which is logged here and gives false.
        /// </summary>
        public static bool TryDeleteFile(string path)
        {
            bool isDeleted = true;
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception exception)
            {
                isDeleted = false;
                LogMessager.WriteInfo(string.Format("delete [{0}] failed.", path));
                LogMessager.WriteInfo("StackTrace:" + exception.StackTrace);
                LogMessager.WriteInfo("Message:" + exception.Message);
            }
            return isDeleted;
        }

        /// <summary>
        /// Returns 0 on success. It returns -39 for an IOException whose HResultPublic value is
        /// 0x70, and -10 for any other failure. A missing source also returns 0, with no copy made.
        /// </summary>
        public static int TryCopyFile(string sourcePath, string targetPath)
        {
            int result = 0;
            try
            {
                // The existing target is deleted before the source is checked, so a missing source
                // or a failed copy leaves no target at all.
                if (File.Exists(targetPath))
                {
                    File.Delete(targetPath);
                }
                string targetDir = Path.GetDirectoryName(targetPath);
                // A bare file name has no folder part: it is copied into the current folder.
                if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }
                if (File.Exists(sourcePath))
                {
                    FileInfo fileSource = new FileInfo(sourcePath);
                    fileSource.CopyTo(targetPath, true);
                }

                result = 0;
            }
            catch (IOException ioException)
            {
                if (HResultPublic(ioException) == 0x70)
                {
                    result = -39;
                }
                else
                {
                    result = -10;
                }
                LogMessager.WriteInfo("TryCopyFile IoException:" + ioException.Message + "\r\nStackTrace:" + ioException.StackTrace);

            }
            catch (Exception exception)
            {
                result = -10;
                LogMessager.WriteInfo(string.Format("copy source [{0}] to [{1}] failed.", sourcePath, targetPath));
                LogMessager.WriteInfo("StackTrace:" + exception.StackTrace);
                LogMessager.WriteInfo("Message:" + exception.Message);
            }
            return result;
        }

        /// <summary>
        /// Reads HResult through reflection with public and non-public bindings and keeps its low
        /// 16 bits. For example 0x80070070 gives 0x0070. The value 0x1620 is mapped to 0x70, so
        /// TryCopyFile treats both the same way.
        /// </summary>
        public static int HResultPublic(Exception exception)
        {
            int result = 0;
            PropertyInfo[] propertyInfos = exception.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (propertyInfos != null && propertyInfos.Count() > 0)
            {
                // First() throws when no property is named HResult. Every Exception type has one,
                // so a match is found.
                result = Convert.ToInt32(propertyInfos.Where(z => z.Name.Equals("HResult")).First().GetValue(exception, null)) & 0xFFFF;
            }
            if (result == 0x1620)
                result = 0x70;
            return result;
        }

        /// <summary>
        /// Cleans a file name in four passes: strip and truncate, regex removal, removal of this
        /// platform's invalid file-name characters, then removal of AUX. It returns "" for null or
        /// empty input and "unknown name" when nothing is left. For example "???" and "aux" both
        /// end as "unknown name".
        /// </summary>
        public static string CorrectFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return "";
            }

            // With isFile true and no target path, a name longer than 260 characters is cut to its
            // first 258 before the later passes. The later passes can only shorten it further.
            fileName = TryCheckDirNameOrFileName(fileName, true);
            //将字符串中的\\?/*|<>:\"\a\b\f\n\r\t\v\0替换为""
            string str = System.Text.RegularExpressions.Regex.Replace(fileName, "[\\\\\\\\\\\\?\\\\/\\\\*\\\\|<>:\\\\\\\"\\a\\b\\f\\n\\r\\t\\v\\0\uFFFD]", "");

            //创建一个字符串生成器，绕过.Net字符串不能交变的缺陷，也绕过string类型进行单字符处理带来的转换字符的内存消耗和时间消耗过大的问题
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            string legalizeName;

            //用途：遍历比较待转换的文本，把特殊字符用""进行替换
            try
            {
                //Path.GetInvalidFileNameChars()，获取提供平台那个无效文件或者目录名的字符数组
                char[] invalidFileChars = Path.GetInvalidFileNameChars();
                for (int i = 0; i < str.Length; i++)
                {
                    char tmpChar = str[i];
                    int tmpValue = tmpChar;
                    // Code 65533 is the Unicode replacement character and 127 is DEL. Both are
                    // dropped here too.
                    if (tmpValue == 65533 || tmpValue == 127)
                    {
                        continue;
                    }
                    bool canCopy = true;
                    foreach (char invalidChar in invalidFileChars)
                    {
                        if (invalidChar == tmpChar)
                        {
                            canCopy = false;
                            break;
                        }
                    }
                    if (canCopy)
                    {
                        sb.Append(str[i]);
                    }
                }
            }
            catch (Exception exception)
            {
                LogMessager.WriteInfo(string.Format("StackTrace:{0}---Message:{1}", exception.StackTrace, exception.Message));
            }

            // If the loop threw, the characters appended before the failure still form the result.
            legalizeName = sb.ToString();
            if (!string.IsNullOrEmpty(legalizeName))
            {
                // All eight spellings of AUX are removed, and each one is removed anywhere in the
                // name, not only when it is the whole name.
                legalizeName = legalizeName.Replace("AUX", "");
                legalizeName = legalizeName.Replace("AUx", "");
                legalizeName = legalizeName.Replace("Aux", "");
                legalizeName = legalizeName.Replace("auX", "");
                legalizeName = legalizeName.Replace("AuX", "");
                legalizeName = legalizeName.Replace("aUX", "");
                legalizeName = legalizeName.Replace("aUx", "");
                legalizeName = legalizeName.Replace("aux", "");
            }

            if (string.IsNullOrEmpty(legalizeName))
            {
                legalizeName = "unknown name";
            }
            return legalizeName;
        }

        #region TryCheckDirNameOrFileName

        /// <summary>
        /// Returns null for null or empty input. Otherwise it strips characters with
        /// GetCurrentCharsName, which also removes '.' from folder names. The budget is 248
        /// characters for a folder and 260 for a file, less the length of targetPath. A name over
        /// the budget is cut to budget minus 2. For example, a folder name of 200 characters with a
        /// 100-character targetPath has a budget of 148 and is cut to 146. A name of exactly 148
        /// characters is kept.
        /// </summary>
        public static string TryCheckDirNameOrFileName(string checkName, bool isFile, string targetPath = "")
        {
            if (string.IsNullOrEmpty(checkName))
            {
                return null;
            }
            //计算总的字符长度
            int maxCharsDir = 248;
            // isFile is inverted because GetCurrentCharsName takes the opposite flag, isFolder.
            checkName = GetCurrentCharsName(checkName, !isFile);
            //判断是否是文件夹
            if (!isFile)
            {
                //如果要判断的目标路径目标路径不为空，则把目标路的字段长度减去
                if (!string.IsNullOrEmpty(targetPath))
                {
                    //如果字符串个数大于目标路径的字符总数，则把目标路的字段长度减去
                    if (maxCharsDir - targetPath.Length > 2)
                    {
                        maxCharsDir -= targetPath.Length;
                    }
                    else
                    {
                        // When the target path leaves 2 chars or fewer of the budget, the name
                        // still gets 10 chars, which are then cut to 8.
                        maxCharsDir = 10;
                    }
                }
                //如果字符依然比允许创建的最大长度大，则截取字符
                if (checkName.Length > maxCharsDir)
                {
                    return checkName.Substring(0, maxCharsDir - 2);
                }
                return checkName;
            }
            int maxCharsFile = 260;
            if (!string.IsNullOrEmpty(targetPath))
            {
                if (maxCharsFile - targetPath.Length > 2)
                {
                    maxCharsFile -= targetPath.Length;
                }
                else
                {
                    // As in the folder branch, a targetPath that leaves 2 characters or fewer
                    // still allows 10, which are cut to 8.
                    maxCharsFile = 10;
                }
            }
            //超过长度则截取字符串为最大值
            if (checkName.Length > maxCharsFile)
            {
                return checkName.Substring(0, maxCharsFile - 2);
            }
            return checkName;
        }

        /// <summary>
        /// Builds a new string that keeps only the allowed characters. Codes 65533, 127, 124 and 5
        /// are always dropped, and so is each listed character; '.' is dropped only for folders. A
        /// null resourceName throws on .Length. TryCheckDirNameOrFileName guards against that, but
        /// a direct caller does not.
        /// </summary>
        public static string GetCurrentCharsName(string resourceName, bool isFolder)
        {
            //创建一个特定字符和非打印字符的字符组
            string[] illegalChars = isFolder ?
                new string[] { "\\", "/", ":", "*", "?", "\"", "<", ">", "|", "." }
                : new string[] { "\\", "/", ":", "*", "?", "\"", "<", ">", "|" };
            StringBuilder sb = new StringBuilder();
            for (int j = 0; j < resourceName.Length; j++)
            {
                char c = resourceName[j];
                int tmpNum = c;
                if (tmpNum == 65533 || tmpNum == 127 || tmpNum == 124 || tmpNum == 5)
                {
                    continue;
                }
                bool canCopy = true;
                foreach (string str in illegalChars)
                {
                    // Each comparison builds a one-character string so it can be matched against
                    // the string array.
                    char[] check = { c };
                    //判断是否在待复制的字符组中
                    if (str == new string(check))
                    {
                        canCopy = false;
                        break;
                    }
                }
                //如果字符组check中的字符不在待复制的字符组中，则把相应的字符串依次添加到字符串缓冲区中
                if (canCopy)
                {
                    sb.Append(c);
                }
            }
            resourceName = sb.ToString();
            return resourceName;
        }

        #endregion

        #region other hash and  createfolder and get unique folder


        #region CreateFolder

        /// <summary>
        /// Returns the combined path whether the folder already existed or was just created, and ""
        /// if combining or creating threw. When folderName is rooted, Path.Combine returns
        /// folderName alone, so dir is ignored.
        /// </summary>
        public static string CreateFolder(string dir, string folderName)
        {
            try
            {
                string folderPath = Path.Combine(dir, folderName);
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                return folderPath;
            }
            catch (Exception exception)
            {
                LogMessager.WriteInfo(string.Format("dir [{0}] : [{1}] failed.", dir, folderName));
                LogMessager.WriteInfo("Message:" + exception.Message);
            }
            return "";
        }

        #endregion

        #region ComputeSHA1

        /// <summary>
        /// Returns the SHA-1 of the file's bytes as 40 lowercase hex characters. A missing file or
        /// a read failure gives "".
        /// </summary>
        public static string ComputeSHA1(string filePath)
        {
            string result = string.Empty;

            if (!File.Exists(filePath))
            {
                return result;
            }

            try
            {
                using (FileStream myFileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    SHA1 Sha1 = SHA1.Create();
                    byte[] fileHash = Sha1.ComputeHash(myFileStream);
                    Sha1.Clear();
                    StringBuilder fileMD5 = new StringBuilder();
                    for (int i = 0; i < fileHash.Length; i++)
                    {
                        // "x2" writes each byte as two lowercase hex digits, so 10 becomes "0a".
                        fileMD5.Append(fileHash[i].ToString("x2"));
                    }
                    result = fileMD5.ToString();

                    fileHash = null;
                }
            }
            catch (Exception e)
            {
                LogMessager.WriteInfo("Compute file hash exception:" + e.Message);
            }

            return result;
        }


        #endregion

        #region GetUniqueFilePath

        /// <summary>
        /// Tries dir/fileName+suffix, then fileName(1), fileName(2) and so on until no file exists
        /// at that path. The suffix is appended directly, so it must include its dot. For example,
        /// with report.pdf and report(1).pdf present, "report" and ".pdf" give report(2).pdf. It
        /// returns "" if a path call throws.
        /// </summary>
        public static string GetUniqueFilePath(string dir, string fileName, string suffix)
        {
            string lastfilePath = "";
            try
            {
                int count = 1;
                string tempFileName = fileName;
                lastfilePath = Path.Combine(dir, fileName + suffix);
                while (File.Exists(lastfilePath))
                {
                    // The number is always added to the original name kept in tempFileName, so it
                    // never stacks up as "(1)(2)".
                    fileName = tempFileName + "(" + count + ")";
                    lastfilePath = Path.Combine(dir, fileName + suffix);
                    count++;
                }
            }
            catch (Exception e)
            {
                lastfilePath = "";
                LogMessager.WriteInfo("GetAvailableFilePath: " + e.Message);
            }
            return lastfilePath;
        }

        #endregion


        #endregion


        #region other

        /// <summary>
        /// Opens Explorer on the parent of folder with that item selected. Double quotes are
        /// removed so the path stays one quoted argument, and a null folder is passed as empty. A
        /// failure to start Explorer is logged as a warning.
        /// </summary>
        public static void ViewFolder(string folder)
        {
            try
            {
                System.Diagnostics.Process.Start("Explorer", string.Format("/select,\"{0}\"", (folder ?? "").Replace("\"", "")));
            }
            catch (Exception exception)
            {
                LogMessager.WriteWarn("OnOpenConvertedDirectoryCommand Exception:" + exception.Message);
            }
        }



        #endregion
    }
}
