// Stand-in for Unity's UnityEngine.Networking (UnityWebRequest): real HTTP through .NET's HttpClient, the body
// streamed into the download handler; a non-2xx answer is a protocol error with its status code.
using System;
using System.Net.Http;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        private readonly MemoryStream body = new MemoryStream();
        internal readonly byte[] buffer;
        internal DownloadHandler(byte[] buffer) { this.buffer = buffer; }
        public string text { get { return Encoding.UTF8.GetString(body.ToArray()); } }
        protected virtual bool ReceiveData(byte[] data, int dataLength)
        {
            body.Write(data, 0, dataLength);
            return true;
        }
        internal bool Receive(int length) { return ReceiveData(buffer, length); }
        public void Dispose() { body.Dispose(); }
    }

    public class DownloadHandlerScript : DownloadHandler
    {
        public DownloadHandlerScript(byte[] preallocatedBuffer) : base(preallocatedBuffer) { }
    }

    public abstract class UploadHandler { }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task transfer;
        public override bool isDone { get { return transfer.IsCompleted; } }
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public const string kHttpVerbGET = "GET";
        private static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly CancellationTokenSource abort = new CancellationTokenSource();
        private readonly string url, method;
        private long received, expected;

        public Result result { get; private set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; }
        public float downloadProgress { get { return expected > 0 ? Interlocked.Read(ref received) / (float)expected : 0f; } }

        /// <summary>
        /// The uploadHandler argument is dropped here, whereas Unity stores it as the request's
        /// uploadHandler.
        /// </summary>
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandler(new byte[64 * 1024]), null);
        }

        /// <summary>
        /// A second call starts a second transfer in this stub, whereas Unity throws
        /// InvalidOperationException for a request already sent.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            return new UnityWebRequestAsyncOperation { transfer = Task.Run(Transfer) };
        }

        private async Task Transfer()
        {
            try
            {
                using (var response = await client.SendAsync(new HttpRequestMessage(new HttpMethod(method), url),
                    HttpCompletionOption.ResponseHeadersRead, abort.Token))
                {
                    responseCode = (long)response.StatusCode;
                    if (!response.IsSuccessStatusCode)
                    {
                        Finish(Result.ProtocolError, "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase);
                        return;
                    }
                    expected = response.Content.Headers.ContentLength ?? 0;
                    using (var body = await response.Content.ReadAsStreamAsync(abort.Token))
                    {
                        int length;
                        while ((length = await body.ReadAsync(downloadHandler.buffer, abort.Token)) > 0)
                        {
                            if (!downloadHandler.Receive(length))
                            {
                                Finish(Result.DataProcessingError, "Failed to receive data");
                                return;
                            }
                            Interlocked.Add(ref received, length);
                        }
                    }
                    Finish(Result.Success, null);
                }
            }
            catch (OperationCanceledException) { Finish(Result.ConnectionError, "Request aborted"); }
            catch (Exception caught) when (caught is HttpRequestException || caught is IOException)
            { Finish(Result.ConnectionError, caught.Message); }
        }

        private void Finish(Result result, string error)
        {
            this.error = error;
            this.result = result;
        }

        public void Abort() { abort.Cancel(); }

        /// <summary>
        /// Only cancels the transfer. Unity's Dispose also disposes the download handler by default
        /// (disposeDownloadHandlerOnDispose is true), which this stub never does.
        /// </summary>
        public void Dispose() { abort.Cancel(); }
    }
}
