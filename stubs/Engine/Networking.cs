// Stand-in for UnityEngine.Networking: UnityWebRequest does a real HTTP GET through HttpClient on a worker thread;
// the operation SendWebRequest returns is done (and a coroutine yielding it resumes) once the reply is in.
// DownloadHandlerFile writes the reply's body to its file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public abstract partial class DownloadHandler : IDisposable
    {
        internal abstract void Receive(byte[] body);
        public virtual void Dispose() { }
    }

    public sealed partial class DownloadHandlerFile : DownloadHandler
    {
        readonly string m_Path;

        public DownloadHandlerFile(string path) { m_Path = path; }

        /// <summary>Kept as set; a request here is never aborted.</summary>
        public bool removeFileOnAbort { get; set; }

        /// <summary>
        /// This stub writes the body in one piece once the whole reply has been read into memory,
        /// whereas Unity writes the file as data arrives.
        /// </summary>
        internal override void Receive(byte[] body) { File.WriteAllBytes(m_Path, body); }
    }

    public partial class UnityWebRequestAsyncOperation : AsyncOperation { }

    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        public const string kHttpVerbGET = "GET";

        static readonly Dictionary<int, HttpClient> s_Clients = new Dictionary<int, HttpClient>();

        readonly string url, method;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public DownloadHandler downloadHandler { get; set; }
        public int redirectLimit { get; set; } = 32;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Unity throws InvalidOperationException when a request that was already sent is sent
            // again, but this stub has no such check and starts another request each call.
            UnityWebRequestAsyncOperation op = new UnityWebRequestAsyncOperation();
            HttpClient client = Client(redirectLimit);
            HttpMethod verb = new HttpMethod(method);
            Task.Run(async () =>
            {
                try
                {
                    using (HttpResponseMessage reply = await client.SendAsync(new HttpRequestMessage(verb, url)))
                    {
                        responseCode = (long)reply.StatusCode;
                        byte[] body = await reply.Content.ReadAsByteArrayAsync();
                        if (responseCode >= 300 && responseCode < 400 && redirectLimit == 0)
                        {
                            result = Result.ConnectionError;
                            error = "Redirect limit exceeded";
                        }
                        else
                        {
                            if (downloadHandler != null) downloadHandler.Receive(body);
                            result = responseCode >= 400 ? Result.ProtocolError : Result.Success;
                            if (responseCode >= 400) error = "HTTP/1.1 " + responseCode + " " + reply.ReasonPhrase;
                        }
                    }
                }
                catch (Exception e)
                {
                    result = Result.ConnectionError;
                    error = (e is HttpRequestException || e is TaskCanceledException) ? "Cannot connect to destination host" : e.Message;
                }
                op.progress = 1f;
                Thread.MemoryBarrier();
                op.isDone = true;
            });
            return op;
        }

        // One client per redirect limit; a limit of 0 turns redirects off.
        static HttpClient Client(int limit)
        {
            lock (s_Clients)
            {
                HttpClient c;
                if (!s_Clients.TryGetValue(limit, out c))
                {
                    HttpClientHandler h = new HttpClientHandler { AllowAutoRedirect = limit > 0 };
                    if (limit > 0) h.MaxAutomaticRedirections = limit;
                    c = new HttpClient(h) { Timeout = Timeout.InfiniteTimeSpan };
                    s_Clients[limit] = c;
                }
                return c;
            }
        }

        public void Dispose()
        {
            if (downloadHandler != null) downloadHandler.Dispose();
        }
    }
}
