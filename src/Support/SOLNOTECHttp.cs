using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// An HTTP client linked to one base address: plain requests that return the reply body, and
    /// one server-sent-event stream read in the background.
    /// </summary>
    public class SOLNOTECHttp : IDisposable
    {
        #region Constants

        public const string cEventStream = "text/event-stream";

        #endregion

        #region Events

        /// <summary>
        /// Trace output.
        /// </summary>
        public Action<string> onConsole;

        /// <summary>
        /// Exceptions, with the place they were caught.
        /// </summary>
        public Action<string, Exception> onException;

        #endregion

        #region Members

        private readonly bool useProxy; // false: requests go straight to the device, whatever proxy the system names.
        private readonly bool keepAlive; // false: each request closes its connection.
        private readonly object sync = new object();
        private HttpClient client;
        private string contentType = string.Empty;
        private CancellationTokenSource stream;

        #endregion

        #region Constructors

        /// <param name="useProxy">whether requests go through the system's proxy</param>
        /// <param name="keepAlive">whether connections are kept open between requests</param>
        public SOLNOTECHttp(bool useProxy, bool keepAlive)
        {
            this.useProxy = useProxy;
            this.keepAlive = keepAlive;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The last reply; null when the last request got none.
        /// </summary>
        public HttpResponseMessage Response { get; private set; }

        /// <summary>
        /// Whether an event stream is open.
        /// </summary>
        public bool isStreaming
        {
            get { lock (sync) { return stream != null; } }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Links the client to a base address that request paths resolve against.
        /// </summary>
        public void Link(string baseUrl, int timeoutSeconds, string contentType)
        {
            onConsole?.Invoke("SOLNOTECHttp Link " + baseUrl);
            client?.Dispose();
            client = new HttpClient(new HttpClientHandler() { UseProxy = useProxy })
            {
                BaseAddress = new Uri(baseUrl),
                Timeout = TimeSpan.FromSeconds(timeoutSeconds),
            };
            client.DefaultRequestHeaders.ConnectionClose = !keepAlive;
            client.DefaultRequestHeaders.Accept.ParseAdd(contentType);
            this.contentType = contentType;
        }

        /// <summary>
        /// GETs path, sending it again up to retries more times while no reply comes.
        /// </summary>
        public string getString(string path, int retries)
        {
            return send(HttpMethod.Get, path, null, null, null, retries);
        }

        public string postString(string path, string body, IDictionary<string, string> headers, string contentType)
        {
            return send(HttpMethod.Post, path, body, headers, contentType, 0);
        }

        public string putString(string path, string body, IDictionary<string, string> headers, string contentType)
        {
            return send(HttpMethod.Put, path, body, headers, contentType, 0);
        }

        /// <summary>
        /// Opens a server-sent-event stream on path and reads it in the background: onChunk gets
        /// each event's id, data and event type, and onClose the reason when the stream ends.
        /// </summary>
        /// <returns>true when a 2xx event stream is open; false, with Response set, otherwise</returns>
        public bool openStream(string path, Action<string, string, string> onChunk, Action<string> onClose, int retries)
        {
            onConsole?.Invoke("SOLNOTECHttp openStream " + path);
            closeStream();
            var cancel = new CancellationTokenSource();
            HttpResponseMessage response = request(HttpMethod.Get, path, null, null, null, retries, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
            if (response == null || !response.IsSuccessStatusCode || response.Content.Headers.ContentType?.MediaType != cEventStream)
            {
                response?.Dispose();
                return false;
            }
            lock (sync)
            {
                stream = cancel;
            }
            // a thread of its own: the reader blocks for as long as the stream is open
            new Thread(() => read(response, onChunk, onClose, cancel)) { IsBackground = true }.Start();
            return true;
        }

        /// <summary>
        /// Closes the event stream.
        /// </summary>
        public void closeStream()
        {
            lock (sync)
            {
                stream?.Cancel();
                stream = null;
            }
        }

        public void Dispose()
        {
            closeStream();
            client?.Dispose();
        }

        private string send(HttpMethod method, string path, string body, IDictionary<string, string> headers, string type, int retries)
        {
            try
            {
                using (HttpResponseMessage response = request(method, path, body, headers, type, retries, HttpCompletionOption.ResponseContentRead, CancellationToken.None))
                {
                    return response?.Content.ReadAsStringAsync().GetAwaiter().GetResult() ?? string.Empty;
                }
            }
            catch (Exception e)
            {
                Response = null;
                onException?.Invoke($"SOLNOTECHttp {method} {path}", e);
            }
            return string.Empty;
        }

        private HttpResponseMessage request(HttpMethod method, string path, string body, IDictionary<string, string> headers, string type, int retries, HttpCompletionOption completion, CancellationToken cancel)
        {
            Response = null;
            for (int attempt = 0; ; attempt++)
            {
                using (HttpRequestMessage message = new HttpRequestMessage(method, new Uri(client.BaseAddress, path)))
                {
                    if (body != null)
                    {
                        message.Content = new StringContent(body, Encoding.UTF8);
                        message.Content.Headers.ContentType = new MediaTypeHeaderValue(type ?? contentType);
                    }
                    if (completion == HttpCompletionOption.ResponseHeadersRead)
                    {
                        message.Headers.Accept.ParseAdd(cEventStream);
                    }
                    foreach (var header in headers ?? new Dictionary<string, string>())
                    {
                        message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    try
                    {
                        Response = client.SendAsync(message, completion, cancel).GetAwaiter().GetResult();
                        onConsole?.Invoke($"SOLNOTECHttp {method} {path}: {(int)Response.StatusCode}");
                        return Response;
                    }
                    catch (Exception e)
                    {
                        if (attempt >= retries)
                        {
                            onException?.Invoke($"SOLNOTECHttp {method} {path}", e);
                            return null;
                        }
                    }
                }
            }
        }

        private void read(HttpResponseMessage response, Action<string, string, string> onChunk, Action<string> onClose, CancellationTokenSource cancel)
        {
            string reason = "ended", id = string.Empty, eventType = string.Empty, line;
            var data = new List<string>();
            try
            {
                using (response)
                using (var reader = new StreamReader(response.Content.ReadAsStream()))
                {
                    while ((line = reader.ReadLineAsync(cancel.Token).AsTask().GetAwaiter().GetResult()) != null)
                    {
                        if (line == string.Empty)
                        {
                            // a blank line ends an event
                            if (data.Count > 0)
                            {
                                onChunk?.Invoke(id, string.Join("\n", data), eventType);
                            }
                            data.Clear();
                            eventType = string.Empty;
                            continue;
                        }
                        int colon = line.IndexOf(':');
                        string field = colon < 0 ? line : line.Substring(0, colon);
                        string value = colon < 0 ? string.Empty : line.Substring(colon + 1);
                        value = value.StartsWith(" ") ? value.Substring(1) : value;
                        switch (field)
                        {
                            case "id": id = value; break;
                            case "event": eventType = value; break;
                            case "data": data.Add(value); break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                reason = e.Message;
            }
            lock (sync)
            {
                if (stream == cancel)
                {
                    stream = null;
                }
            }
            onClose?.Invoke(reason);
        }

        #endregion
    }
}
