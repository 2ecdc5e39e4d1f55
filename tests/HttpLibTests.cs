/*
 * Exercises DownloadUtil.DownloadFile against an in-process HttpListener that serves one 2500-byte
 * file at /file.bin in ranges and can be told to misbehave once. Each test sets at most one flag,
 * calls the Download helper one or more times, then checks three things: the finished file, the
 * Range headers the server saw in order, and what else sits in the per-test folder. The
 * constructor starts the listener and its serving thread before any test runs. Dispose closes the
 * listener, which ends that thread, and removes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using HttpLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// DownloadUtil against an HttpListener on 127.0.0.1 that serves one file and honours Range.
    /// </summary>
    public class DownloadUtilTests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Byte values follow i*7 modulo 256, so the data is not uniform and a chunk placed wrongly
        /// shows up: position 1000 holds 88 while position 1200 holds 208.
        /// </summary>
        private readonly byte[] _content = Enumerable.Range(0, 2500).Select(i => (byte)(i * 7)).ToArray();
        /// <summary>
        /// Every Range header received, in arrival order; the serving thread adds under the lock,
        /// and the tests compare the list after their calls return.
        /// </summary>
        private readonly List<string> _ranges = new List<string>();
        /// <summary>
        /// The cut and short flags act only on the request that starts at byte 1000 and clear
        /// themselves after it, so the following call gets normal answers; the ignore flag stays on
        /// for the whole test.
        /// </summary>
        private bool _cutSecondChunkOnce;
        private bool _shortSecondChunkOnce;
        private bool _ignoreRange;
        private readonly string _url;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "download-" + Guid.NewGuid().ToString("N"));

        public DownloadUtilTests()
        {
            // Binding to port 0 makes the system pick a free port, which is released right away so
            // HttpListener can take the same number on the loopback prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(_url);
            _listener.Start();
            // A background thread, so a blocked GetContext does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
            Directory.CreateDirectory(_folder);
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener in Dispose makes GetContext throw, which is how this loop
                // exits.
                try { context = _listener.GetContext(); } catch (Exception) { return; }
                HttpListenerResponse response = context.Response;
                if (context.Request.Url.AbsolutePath != "/file.bin")
                {
                    response.StatusCode = 404;
                    response.Close();
                    continue;
                }
                long from = 0, to = _content.Length - 1;
                string range = context.Request.Headers["Range"];
                if (range != null)
                {
                    lock (_ranges) _ranges.Add(range);
                    // A header of bytes=1000-1999 gives from 1000 and to 1999; an end past the
                    // file, such as 2999, is clamped to 2499, and the answer is 206.
                    string[] bounds = range.Substring("bytes=".Length).Split('-');
                    from = long.Parse(bounds[0]);
                    to = Math.Min(long.Parse(bounds[1]), to);
                    response.StatusCode = 206;
                }
                // The Range is still recorded, but the whole file is sent with status 200, as from
                // a server that ignores ranges.
                if (_ignoreRange)
                {
                    from = 0;
                    to = _content.Length - 1;
                    response.StatusCode = 200;
                }
                // Ends the body 500 bytes early but closes normally: for bytes=1000-1999 the
                // client gets bytes 1000 to 1499 with a matching length of 500.
                if (_shortSecondChunkOnce && from == 1000)
                {
                    _shortSecondChunkOnce = false;
                    to = from + 499;
                }
                response.ContentLength64 = to - from + 1;
                // Declares the full length, sends only 500 bytes and aborts the connection, so the
                // client sees a broken transfer rather than a short one.
                if (_cutSecondChunkOnce && from == 1000)
                {
                    _cutSecondChunkOnce = false;
                    response.OutputStream.Write(_content, (int)from, 500);
                    response.Abort();
                    continue;
                }
                response.OutputStream.Write(_content, (int)from, (int)(to - from + 1));
                response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// ChunkSize 1000 sets the 1000-byte ranges seen in the asserts; size stays 0 unless a test
        /// passes the file length, and the last two arguments are null.
        /// </summary>
        private bool Download(string name, string path = "file.bin", long size = 0)
        {
            var entity = new LoadEntity { Url = _url + path, TaskId = "t", FileSize = size, ChunkSize = 1000, CancelToken = CancellationToken.None };
            return new DownloadUtil().DownloadFile(entity, _folder, name, null, null);
        }

        [Fact]
        public void FileLargerThanAChunkArrivesWholeUnderItsCorrectedName()
        {
            // The colon is expected to be removed from the name, and only the finished file is
            // left, not the MD5-named part file.
            Assert.True(Download("pho:to.bin"));

            Assert.Equal(_content, File.ReadAllBytes(Path.Combine(_folder, "photo.bin")));
            Assert.Equal(new[] { "bytes=0-999", "bytes=1000-1999", "bytes=2000-2499" }, _ranges);
            Assert.Single(Directory.GetFiles(_folder));
        }

        [Fact]
        public void PartialTempFileIsResumed()
        {
            // A part file named by GetMd5Hash of the target name and holding the first 1200 bytes
            // is expected to make the download start at byte 1200, so the ranges run 1200-2199 and
            // then 2200-2499.
            File.WriteAllBytes(Path.Combine(_folder, DownloadUtil.GetMd5Hash("photo.bin")), _content.Take(1200).ToArray());

            Assert.True(Download("photo.bin", size: _content.Length));

            Assert.Equal(_content, File.ReadAllBytes(Path.Combine(_folder, "photo.bin")));
            Assert.Equal(new[] { "bytes=1200-2199", "bytes=2200-2499" }, _ranges);
        }

        [Fact]
        public void ConnectionCutInAChunkAnswersFalseAndTheNextCallResumes()
        {
            _cutSecondChunkOnce = true;

            // The aborted chunk makes the first call return false and leaves no final file. The
            // retry asks for 1000-1999 again, so the first 1000 bytes were kept but the 500 bytes
            // of the broken chunk were not.
            Assert.False(Download("photo.bin", size: _content.Length));
            Assert.False(File.Exists(Path.Combine(_folder, "photo.bin")));
            Assert.True(Download("photo.bin", size: _content.Length));

            Assert.Equal(_content, File.ReadAllBytes(Path.Combine(_folder, "photo.bin")));
            Assert.Equal(new[] { "bytes=0-999", "bytes=1000-1999", "bytes=1000-1999", "bytes=2000-2499" }, _ranges);
        }

        [Fact]
        public void ChunkShortOfItsRangeAnswersFalseAndTheNextCallResumes()
        {
            _shortSecondChunkOnce = true;

            // After the short chunk, bytes 1000 to 1499 are kept: the retry starts at 1500, and
            // its end is capped at the file's last byte, 2499.
            Assert.False(Download("photo.bin", size: _content.Length));
            Assert.True(Download("photo.bin", size: _content.Length));

            Assert.Equal(_content, File.ReadAllBytes(Path.Combine(_folder, "photo.bin")));
            Assert.Equal(new[] { "bytes=0-999", "bytes=1000-1999", "bytes=1500-2499" }, _ranges);
        }

        [Fact]
        public void ServerIgnoringTheRangeGivesTheWholeFileOnce()
        {
            _ignoreRange = true;
            // The server answers the resume request with the whole file, and one request is
            // expected to give the correct content, so the full body must replace the 1200-byte
            // part rather than be appended to it.
            File.WriteAllBytes(Path.Combine(_folder, DownloadUtil.GetMd5Hash("photo.bin")), _content.Take(1200).ToArray());

            Assert.True(Download("photo.bin", size: _content.Length));

            Assert.Equal(_content, File.ReadAllBytes(Path.Combine(_folder, "photo.bin")));
            Assert.Equal(new[] { "bytes=1200-2199" }, _ranges);
        }

        [Fact]
        public void TakenNameGetsTheBracketedName()
        {
            // The existing file is left alone, and each further download of the same name takes
            // the next bracketed number.
            File.WriteAllText(Path.Combine(_folder, "photo.bin"), "older");

            Assert.True(Download("photo.bin"));

            Assert.Equal("older", File.ReadAllText(Path.Combine(_folder, "photo.bin")));
            Assert.Equal(_content, File.ReadAllBytes(Path.Combine(_folder, "photo(1).bin")));
            Assert.True(Download("photo.bin"));
            Assert.Equal(_content, File.ReadAllBytes(Path.Combine(_folder, "photo(2).bin")));
        }

        [Fact]
        public void NotFoundAnswersFalse()
        {
            // A 404 gives false both with an unknown size and with a given one, and leaves no
            // file.
            Assert.False(Download("photo.bin", "missing.bin"));
            Assert.False(Download("photo.bin", "missing.bin", _content.Length));
            Assert.False(File.Exists(Path.Combine(_folder, "photo.bin")));
        }
    }
}
