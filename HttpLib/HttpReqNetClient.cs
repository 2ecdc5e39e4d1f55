using LogLib;
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace HttpLib
{
    /// <summary>
    /// What DownloadUtil.DownloadFile is to fetch: the URL, the size when known (0 or less asks
    /// the server), the chunk size of each range request, and the token that stops it.
    /// </summary>
    public class LoadEntity
    {
        public string Url { get; set; }
        public string TaskId { get; set; }
        public long FileSize { get; set; }
        public int ChunkSize { get; set; } = 1024 * 1024;
        public CancellationToken CancelToken { get; set; }
    }

    /// <summary>
    /// A server's answer: ResponseCode is the HttpStatusCode's name ("OK", "PartialContent",
    /// "NotFound", ...), ResponseStream the body.
    /// </summary>
    public class HttpResponse
    {
        public string ResponseCode { get; set; }
        public Stream ResponseStream { get; set; }
    }

    /// <summary>
    /// One HTTP request over HttpWebRequest, with an optional byte range and extra headers.
    /// </summary>
    public class HttpReqNetClient
    {
        private readonly HttpWebRequest _request;

        public HttpReqNetClient(string url, string method)
        {
            _request = (HttpWebRequest)WebRequest.Create(url);
            _request.Method = method;
        }

        /// <summary>
        /// Asks for the inclusive byte range [from, to].
        /// </summary>
        public void RangeSet(long from, long to)
        {
            _request.AddRange(from, to);
        }

        public void AddHead(string name, string value)
        {
            _request.Headers[name] = value;
        }

        /// <summary>
        /// Sends the request. A status that is not a success still gives a response with its code;
        /// no connection, or one that drops in the body, gives null.
        /// </summary>
        public HttpResponse GetDownloadResponse(string body)
        {
            try
            {
                return ToResponse((HttpWebResponse)_request.GetResponse());
            }
            catch (WebException ex)
            {
                LogMessager.WriteInfo("Download request exception:" + ex.Message);
                return ex.Response is HttpWebResponse response ? ToResponse(response) : null;
            }
            catch (IOException ex)
            {
                LogMessager.WriteInfo("Download response exception:" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The body is read whole (a chunk at most) and the response closed, so that its
        /// connection is free for the next request: DownloadFile never closes the stream. A body
        /// that ends short of its Content-Length (the connection dropped) is a failed request: null.
        /// </summary>
        private static HttpResponse ToResponse(HttpWebResponse response)
        {
            using (response)
            {
                var body = new MemoryStream();
                response.GetResponseStream().CopyTo(body);
                if (response.ContentLength >= 0 && body.Length < response.ContentLength)
                {
                    LogMessager.WriteInfo("Download response cut short");
                    return null;
                }
                body.Position = 0;
                return new HttpResponse { ResponseCode = response.StatusCode.ToString(), ResponseStream = body };
            }
        }
    }
}
