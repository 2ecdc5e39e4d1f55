/*
 * Downloads a file over HTTP in byte-range chunks into a temporary file named by the MD5 hash of
 * the final name, so a later call with the same name finds the partial file and resumes from its
 * length. DownloadFile drives the work: it gets the size from the entity or from a GET in
 * RequestRealSize, splits the remaining bytes into chunks, requests each range through
 * HttpReqNetClient, and on success renames the temporary file to a free name built by
 * GetBracketCreateNewName. A one-second timer started per call reads the shared fields currentSize
 * and downloadCount to report progress and speed through the process callback. Failures reach the
 * response callback with a downloadProceed whose Proceed flag also decides the return value.
 * Because this state lives in instance fields, one DownloadUtil instance serves one download at a
 * time.
 */
using FileLib;
using LogLib;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Web;
using System.Security.Cryptography;

namespace HttpLib
{
    /// <summary>
    /// Plain property bag for one export request: URLs, local path, address, size, name and photo
    /// creation time.
    /// </summary>
    public class ExportRequestEntity
    {
        public string requestUrl { get; set; }
        public string exportUrl { get; set; }
        public string exportLocal { get; set; }
        public string ip { get; set; }
        public long fileSize { get; set; }
        public string fileName { get; set; }
        public long PhotoCreateTime { get; set; }
    }
    /// <summary>
    /// Per-task control state whose skip and suspend flags are plain fields with no locking, so
    /// readers on other threads see whatever was last written.
    /// </summary>
    public class TaskModel
    {
        private bool _isSkip = false;
        private bool _isSuspend = false;
        /// <summary>
        /// 任务ID
        /// </summary>
        public string id { get; set; }
        /// <summary>
        /// CancellationTokenSource
        /// </summary>
        public CancellationTokenSource cts { get; set; }
        /// <summary>
        /// 数据分类，1朝看文档-网络文档，2朝看文档-本机文档,3上传文件
        /// </summary>
        public int TransferDataType { get; set; }
        /// <summary>
        /// 是否跳过当前任务
        /// </summary>
        public bool IsSkip
        {
            get { return _isSkip; }
            set { _isSkip = value; }
        }
        /// <summary>
        /// 是否暂停任务
        /// </summary>
        public bool IsSuspend { get { return _isSuspend; } set { _isSuspend = value; } }
        /// <summary>
        /// 多线程锁
        /// </summary>
        public AutoResetEvent AutoReset { get; set; }
    }
    /// <summary>
    /// 多线程文件下载
    /// </summary>
    public class DownloadUtil
    {
        /// <summary>
        /// 当前已下载文件大小
        /// </summary>
        private long currentSize;
        /// <summary>
        /// 文件总大小
        /// </summary>
        private long fileSize;
        /// <summary>
        /// 过滤文件名称
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        private string FilterFileName(string target)
        {
            string resVal = "";
            string sourPath = "";
            string _fileName = "";
            try
            {
                // Only the last path segment goes through FileUtil.CorrectFileName and the
                // directory is kept as is; a target ending in a separator has an empty name and
                // comes back unchanged, as does any input whose parsing throws.
                sourPath = Path.GetDirectoryName(target);
                _fileName = Path.GetFileName(target);
                if (!string.IsNullOrEmpty(_fileName))
                {
                    _fileName = FileLib.FileUtil.CorrectFileName(_fileName);
                    resVal = Path.Combine(sourPath, _fileName);
                }
                else
                {
                    resVal = target;
                }
            }
            catch (Exception ex)
            {
                resVal = target;
            }
            return resVal;
        }
        /// <summary>
        /// 使用断点续传方式下载文件
        /// </summary>
        /// <param name="loadEntity"></param>
        /// <returns></returns>
        public bool DownloadFile(LoadEntity loadEntity, string target, string filename, IDictionary<string, string> fixedHeader, Action<double, long, double, string> process, Action<HttpResponse, downloadProceed> response = null)
        {
            // Stored in a field because MoveCounts reads it on the timer thread.
            this.processEvent = process;
            long startPosition = 0;
            long contentLength = 0;
            // Zero or less means unknown and triggers a size request; a size still not positive
            // makes the method return false before any file is opened.
            fileSize = loadEntity.FileSize;

            string requestUrl = loadEntity.Url;
            taskId = loadEntity.TaskId;
            long bufferSize = loadEntity.ChunkSize;
            ///临时文件名为文件名的md5 hash值
            string shortfilename = GetMd5Hash(filename);
            // The same filename always hashes to the same temp name, which is what lets a repeated
            // call resume; this path uses target as passed, while the final rename uses the
            // filtered directory.
            string fileSavePath = Path.Combine(target, shortfilename);

            if (fileSize <= 0)
            {
                fileSize = RequestRealSize(requestUrl);
                if (fileSize <= 0)
                    return false;
            }
            //需下载的长度
            contentLength = fileSize;

            target = FilterFileName(target);
            //文件片数
            int chunkCount;
            //最后一片大小
            int remainder;

            //检查文件是否已经存在
            if (File.Exists(fileSavePath))
            {
                // The bytes already on disk count as done, so the first range starts at their
                // count and only the rest is fetched; a temp file already holding the whole size
                // leaves zero to fetch.
                FileInfo fileInfo = new FileInfo(fileSavePath);
                //获取已存在文件的大小
                startPosition = fileInfo.Length;
                //计算剩余需下载的长度
                contentLength = fileSize - fileInfo.Length;
            }

            //计算文件片数
            chunkCount = (int)(contentLength / bufferSize + 1);
            //计算最后一片大小
            remainder = (int)(contentLength % bufferSize);

            // With ChunkSize 1 MiB, 2.5 MiB left gives 3 chunks and a last one of 0.5 MiB; exactly
            // 2 MiB left first gives 3 chunks and remainder 0, which this branch turns into 2 full
            // chunks. Nothing left yields 0 chunks, the loop is skipped and the temp file goes
            // straight to the rename. A ChunkSize of zero throws on the division above.
            if (remainder == 0)
            {
                remainder = loadEntity.ChunkSize;
                chunkCount--;
            }

            // currentSize includes the resumed part, so reported progress restarts from the saved
            // percentage rather than zero.
            currentSize = startPosition;


            downloadProceed download = new downloadProceed();

            // The timer starts before the stream opens and stops itself once downloading is false,
            // which every exit below sets.
            StartComputeSpeed();

            // OpenOrCreate keeps existing bytes, and the position is set to their end so new
            // chunks are appended after them.
            using (FileStream file = new FileStream(fileSavePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                downloading = true;
                file.Position = startPosition;
                // Each pass requests the inclusive byte range [startPosition, startPosition +
                // bufferSize - 1], so with a 1 MiB chunk size the first two requests cover
                // 0-1048575 and 1048576-2097151. The last pass shrinks bufferSize to remainder
                // before the range is built.
                for (int i = 0; i < chunkCount; startPosition += bufferSize, i++)
                {
                    // Cancellation or a cleared Proceed flag is checked before each range request
                    // and again between reads below.
                    if (loadEntity.CancelToken.IsCancellationRequested || !download.Proceed)
                    {
                        downloading = false;
                        break;
                    }

                    //最后一片
                    if (i == chunkCount - 1)
                    {
                        bufferSize = remainder;
                    }

                    // A new client and request are built for every chunk, and the fixed headers
                    // are copied onto each one.
                    HttpReqNetClient http = new HttpReqNetClient(requestUrl, "GET");
                    //startPosition:开始位置
                    //startPosition + bufferSize - 1:结束位置
                    http.RangeSet(startPosition, startPosition + bufferSize - 1);
                    if (fixedHeader != null)
                    {
                        foreach (var key in fixedHeader.Keys)
                        {
                            http.AddHead(key, fixedHeader[key]);
                        }
                    }
                    //计数器，用于控制更新进度频率
                    long count = bufferSize / (1024 * 1024);
                    count = count < 1 ? 1 : count;
                    // A null response takes the last branch, which still calls the response
                    // callback, passing null.
                    HttpResponse resp = http.GetDownloadResponse("");
                    if (resp != null)
                    {
                        //处理返回码为206和200
                        //206:请求一部分文件,返回的是请求资源的Range,Content-Range,Content-Length
                        //200:请求文件成功
                        //a resumed download usually gets a response status code of 206, not 200. A status code of 200 means that the entire file entity is being sent, 
                        //and a status code of 206 means that only a part of the file (the requested range) is being sent in this response.
                        if (resp.ResponseCode == "PartialContent" || resp.ResponseCode == "OK")
                        {
                            // Reads use a 1 MiB buffer whatever the chunk size, so one chunk may
                            // take several reads.
                            byte[] readbyte = new byte[1024 * 1024];
                            int iByteSize = 0;
                            // 200 sends the whole file whatever range was asked: it is written from
                            // the start and ends the download.
                            bool wholeFile = resp.ResponseCode == "OK";
                            if (wholeFile)
                            {
                                // Any resumed bytes are dropped from the count and overwritten,
                                // because the body starts at offset zero of the file.
                                file.Position = 0;
                                currentSize = 0;
                            }

                            while ((iByteSize = resp.ResponseStream.Read(readbyte, 0, readbyte.Length)) > 0) //每次写入指定大小到buffer中
                            {
                                if (loadEntity.CancelToken.IsCancellationRequested || !download.Proceed)
                                {
                                    downloading = false;
                                    download.Proceed = false;
                                    break;
                                }
                                //向文件中写入
                                file.Write(readbyte, 0, iByteSize);
                                // The timer thread swaps downloadCount to zero, hence the
                                // interlocked add; currentSize is a plain field that the timer
                                // only reads.
                                Interlocked.Add(ref downloadCount, iByteSize);
                                currentSize += iByteSize;
                            }
                            // A chunk short of its range, or a whole file short of its size, fails
                            // the download and leaves the temp file for a later call to resume.
                            if (download.Proceed && currentSize != (wholeFile ? fileSize : startPosition + bufferSize))
                            {
                                // With startPosition 1048576 and bufferSize 1048576, currentSize
                                // must be exactly 2097152 here; a cancelled read skips this check
                                // because Proceed is already false.
                                downloading = false;
                                download.Proceed = false;
                                break;
                            }
                            if (wholeFile)
                                break;
                        }
                        //文件改变时
                        else if (resp.ResponseCode == "NotModified")
                        {
                            // A 304 ends the download as failed, and the temp file keeps whatever
                            // was written before.
                            downloading = false;
                            download.Proceed = false;
                            if (response != null)
                                response(resp, download);
                            break;
                        }
                        //请求被拒绝或失败
                        else
                        {
                            // Any other status also fails the download; the callback gets the
                            // response so it can inspect the code.
                            downloading = false;
                            download.Proceed = false;
                            if (response != null)
                                response(resp, download);
                            break;
                        }
                    }
                    //链接无响应
                    else
                    {
                        downloading = false;
                        download.Proceed = false;
                        if (response != null)
                            response(resp, download);
                        break;
                    }
                }
            }
            // Cleared again so the timer also stops after a loop that finished normally.
            downloading = false;

            if (download.Proceed)
            {
                // The rename needs both a set Proceed flag and no cancellation; otherwise the temp
                // file stays under its hash name for a later resume.
                if (loadEntity.CancelToken.IsCancellationRequested == false)
                {
                    //确保没有重名文件
                    filename = FileLib.FileUtil.CorrectFileName(filename);
                    string newFileNameWithPath = Path.Combine(target, filename);
                    // While the name is taken, the next bracketed variant is tried.
                    while (File.Exists(newFileNameWithPath))
                    {
                        filename = GetBracketCreateNewName(filename);
                        newFileNameWithPath = Path.Combine(target, filename);
                    }

                    if (File.Exists(newFileNameWithPath) == false)
                    {
                        // MoveTo renames the temp file into the filtered target directory, and any
                        // exception it throws propagates to the caller.
                        FileInfo fileInfo = new FileInfo(fileSavePath);
                        fileInfo.MoveTo(newFileNameWithPath);
                    }
                }
            }

            // True when every chunk arrived in full, or nothing was left to fetch, and no stop
            // cleared the flag.
            return download.Proceed;
        }
        /// <summary>
        /// Set at the start of each DownloadFile call and invoked from the timer thread.
        /// </summary>
        private Action<double, long, double, string> processEvent;
        /// <summary>
        /// Each call creates its own timer firing every 1000 ms on a thread-pool thread; the only
        /// reference to it afterwards is the sender passed to MoveCounts.
        /// </summary>
        private void StartComputeSpeed()
        {
            System.Timers.Timer timer = new System.Timers.Timer(1000);
            timer.Elapsed += MoveCounts;
            timer.Start();
        }
        /// <summary>
        /// Bytes written since the last timer tick, added by the download loop and taken by
        /// MoveCounts.
        /// </summary>
        private long downloadCount;
        public event Action<string> CurrentFileSavePathEvent;
        private long cacheCount;
        /// <summary>
        /// Passed back unchanged to the progress callback so callers can tell tasks apart.
        /// </summary>
        private string taskId = "";
        private void MoveCounts(object sender, EventArgs e)
        {
            // The tick that finds downloading false disposes the timer but still reports once, so
            // the final progress reaches the callback.
            if (downloading == false)
            {
                System.Timers.Timer timer = sender as System.Timers.Timer;
                if (timer != null)
                {
                    timer.Stop();
                    timer.Dispose();
                    timer = null;
                }
            }
            // Exchange takes and zeroes the last second's byte count in one atomic step, so no
            // bytes are counted twice or lost between ticks.
            cacheCount = Interlocked.Exchange(ref downloadCount, 0) / 64;
            // 524288 of 1048576 bytes gives 50; fileSize is positive here because DownloadFile
            // returns before starting the timer otherwise.
            double process = ((double)currentSize / fileSize) * 100;
            ///回调方式
            if (processEvent != null)
            {
                processEvent(process, fileSize, cacheCount / 1024.0, taskId);
            }
        }


        /// <summary>
        /// Read by the timer thread to decide when to stop, and set by DownloadFile on every exit
        /// path.
        /// </summary>
        private bool downloading = false;

        /// <summary>
        /// 获取真实文件大小
        /// </summary>
        /// <param name="requestURL"></param>
        /// <returns></returns>
        private long RequestRealSize(string requestURL)
        {
            // Gives Content-Length only for status 200; an exception is logged and yields 0, and a
            // missing length yields -1, both of which DownloadFile treats as failure.
            long size = 0;
            System.Net.HttpWebRequest request = null;
            System.Net.HttpWebResponse response = null;
            try
            {
                request = WebRequest.Create(requestURL) as HttpWebRequest;
                // Bounds the wait for the response to 5000 ms.
                request.Timeout = 5000;
                response = request.GetResponse() as HttpWebResponse;

                if (response != null && response.StatusCode == HttpStatusCode.OK)
                {
                    size = response.ContentLength;
                }
            }
            catch (WebException wex)
            {
                size = 0;
                LogMessager.WriteInfo("Request file size exception:" + wex.Message);
            }
            catch (Exception ex)
            {
                size = 0;
                LogMessager.WriteInfo("Request file size exception:" + ex.Message);
            }
            finally
            {
                // Response and request are released in finally whether or not the size was read.
                if (response != null)
                {
                    response.Close();
                    response.Dispose();
                    response = null;
                }
                if (request != null)
                {
                    request.Abort();
                    request = null;
                }
            }
            return size;
        }
        /// <summary>
        /// 获取带括号的新名称
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private string GetBracketCreateNewName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                // Null or empty names become a timestamp down to the ten-thousandth of a second.
                return DateTime.Now.ToString("yyyyMMddHHmmssffff");
            }
            string repalceStr = "";
            string existString = "";
            // Matches each parenthesised group; after the loop existString and repalceStr hold the
            // last one, for example "(2)" and "2" for "a(1)b(2).txt".
            Regex regexName = new Regex(@"\(([^)]*)\)", RegexOptions.None);
            //存在()括号的文件名返回MatchCollection
            MatchCollection matchCollection = regexName.Matches(fileName);
            if (matchCollection != null && matchCollection.Count > 0)
            {
                foreach (Match result in matchCollection)
                {
                    existString = result.Groups[0].Value;
                    repalceStr = result.Result("$1");
                }
            }
            string newFile = "";
            if (string.IsNullOrEmpty(existString))
            {
                // Without parentheses, "(1)" goes before the last dot, so "report.pdf" becomes
                // "report(1).pdf"; a name with no dot, or only a leading one like ".env", gets it
                // at the end.
                int indexLastPoint = fileName.LastIndexOf(".");
                if (indexLastPoint > 0)
                {
                    newFile = fileName.Insert(indexLastPoint, "(1)");
                }
                else
                {
                    newFile = fileName + "(1)";
                }
            }
            else
            {
                string resultVal = "";
                try
                {
                    // A number is incremented, so "a(1).txt" becomes "a(2).txt"; empty parentheses
                    // give an empty result, so "a().txt" becomes "a.txt"; text such as "draft"
                    // makes the conversion throw and a timestamp is used instead.
                    resultVal = (!string.IsNullOrEmpty(repalceStr)) ? "(" + (Convert.ToInt32(repalceStr) + 1).ToString() + ")" : "";
                }
                catch
                {
                    resultVal = "(" + DateTime.Now.ToString("yyyyMMddHHmmssffff") + ")";
                }
                // Replace changes every occurrence of the last group's text, so "x(1)(1).txt"
                // becomes "x(2)(2).txt".
                newFile = fileName.Replace(existString, resultVal);
            }

            return newFile;
        }
        /// <summary>
        /// Returns the 32-character lowercase hex MD5 of the UTF-8 bytes of input, a name that is
        /// stable for the same input and holds no path characters.
        /// </summary>
        public static string GetMd5Hash(string input)
        {
            //为null时不处理
            if (input == null)
                return null;

            // Create a new instance of the MD5 object.
            MD5 md5Hasher = MD5.Create();

            // Convert the input string to a byte array and compute the hash.
            byte[] data = md5Hasher.ComputeHash(Encoding.UTF8.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }
        /// <summary>
        /// 获取文件大小
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public long Size(string url)
        {
            // Unlike RequestRealSize, no timeout is set and exceptions reach the caller;
            // ContentLength is -1 when the server sends none.
            HttpWebRequest request = (System.Net.HttpWebRequest)HttpWebRequest.Create(url);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                response.GetResponseStream();

                return response.ContentLength;
            }
        }
        /// <summary>
        /// 创建一个新的文件名
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private string CreateNewFilesName(string filePath)
        {
            // Only an existing file gets a new name; a null, empty or free path is returned as
            // given.
            string standard = filePath;
            try
            {
                int fileNo = 1;
                if (!string.IsNullOrEmpty(standard) && File.Exists(standard))
                {
                    // The separator is a backslash if the path contains one, else '/'; the name
                    // runs from after the last separator to the last dot, so "C:\d\a.txt" gives
                    // "a" and suffix ".txt".
                    char c = (standard.Contains(@"\")) ? '\\' : '/';
                    int start = standard.LastIndexOf(c) + 1;
                    int end = standard.Length - start - (standard.Length - standard.LastIndexOf('.'));
                    if (standard.LastIndexOf(c) == standard.Length)
                    {
                        start = start - 1;
                    }
                    string filename = standard.Substring(start, end);

                    start = standard.LastIndexOf('.');
                    end = standard.Length - start;
                    if (start == standard.Length)
                    {
                        start = start - 1;
                    }
                    string suffix = standard.Substring(start, end);
                    // Numbers are tried from 1 upward until a free path is found: a(1).txt,
                    // a(2).txt and so on.
                    do
                    {
                        end = standard.LastIndexOf(c) + 1;
                        string path = standard.Substring(0, end);
                        string name = filename + "(" + fileNo.ToString() + ")" + suffix;
                        fileNo++;
                        standard = Path.Combine(path, name);
                    }
                    while (File.Exists(standard) == true);
                }
            }
            catch (Exception ex)
            {
                // A path with no dot makes the computed length negative, Substring throws, and the
                // input comes back unchanged.
                standard = filePath;
            }
            return standard;
        }
    }
    /// <summary>
    /// 下载控制entity
    /// </summary>
    public class downloadProceed
    {
        /// <summary>
        /// 其它的异常情况，都将终止下载状态
        /// </summary>
        public bool Proceed { get { return _proceed; } set { _proceed = value; } }

        /// <summary>
        /// Starts true, so a download with nothing left to fetch counts as a success; DownloadFile
        /// clears it on any stop and hands the same instance to the response callback.
        /// </summary>
        public bool _proceed = true;
    }
}
