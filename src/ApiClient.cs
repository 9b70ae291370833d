/*
 * Talks to one gateway origin over a single HttpClient and turns its replies into dictionaries
 * read through Json. JSON calls go through SendAsync, which resolves the URL, sends the body, lets
 * Check raise an ApiException for any non-success status, and parses the reply. Uploads first POST
 * the file's details to get an id and a starting offset, then PUT chunks from the offset the
 * gateway last returned until a reply carries the stored file. Downloads and previews go through
 * Resolve, which also accepts a bare library id. DescribeError turns any caught exception into the
 * message the window shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ObmeTia
{
    /// <summary>
    /// The gateway client behind every job of the window. Every URL passes UriSafety.SameOrigin
    /// before a request is made, and the session is the cookie that the login sets. No
    /// ConfigureAwait(false): the window calls it from its UI thread and touches controls in the
    /// continuations.
    /// </summary>
    sealed class ApiClient : IDisposable
    {
        /// <summary>
        /// The largest body of one PUT; the last chunk is shorter, cut to the bytes left in the
        /// file.
        /// </summary>
        const int ChunkSize = 256 * 1024;
        readonly HttpClient http;

        public ApiClient(Uri origin)
        {
            Origin = origin;
            // The container keeps the cookie the login response sets and sends it on every later
            // request of this client, so a new ApiClient starts without a session.
            http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
        }

        public Uri Origin { get; }

        public Task<Dictionary<string, object>> GetAsync(string url) => SendAsync(HttpMethod.Get, url, null, CancellationToken.None);

        public Task<Dictionary<string, object>> PostAsync(string url, object body) => SendAsync(HttpMethod.Post, url, body, CancellationToken.None);

        public Task<Dictionary<string, object>> PatchAsync(string url, object body) => SendAsync(new HttpMethod("PATCH"), url, body, CancellationToken.None);

        /// <summary>
        /// Asks the gateway where this file stands (name, size, relative path), so that an upload
        /// broken off earlier continues at its offset, then sends the rest in chunks.
        /// </summary>
        public async Task<Dictionary<string, object>> UploadFileAsync(string path, IProgress<int> percent, CancellationToken token, bool library = false, string relativePath = null)
        {
            var info = new FileInfo(path);
            // The reply decides where sending begins: "offset" is how many bytes the gateway
            // already holds for this file, and a missing field reads as 0.
            var upload = await SendAsync(HttpMethod.Post, "/api/uploads", new Dictionary<string, object> { { "name", info.Name }, { "size", info.Length }, { "relativePath", relativePath ?? info.Name }, { "library", library } }, token);
            string id = Json.S(upload, "id", "");
            long offset = Json.L(upload, "offset");
            var buffer = new byte[ChunkSize];
            using (var stream = File.OpenRead(path))
            {
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    // Seeking to the gateway's reported offset on each pass, rather than reading
                    // on, makes the loop follow the server's count: if the gateway reports fewer
                    // bytes than were sent, the next pass resends them.
                    stream.Position = offset;
                    // The count is clamped to the bytes left, e.g. a 600 KiB file at offset 512
                    // KiB reads 88 KiB. When the offset already equals the length, as for an empty
                    // file, the count is 0 and an empty PUT is sent.
                    int read = await stream.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, info.Length - offset), token);
                    // Only the first read bytes of the reused buffer go out; the offset query
                    // tells the gateway where the chunk belongs.
                    var chunk = await SendAsync(HttpMethod.Put, "/api/uploads/" + Uri.EscapeDataString(id) + "?offset=" + offset, new ByteArrayContent(buffer, 0, read), token);
                    offset = Json.L(chunk, "offset");
                    // Reports the gateway's offset against the size, e.g. 768 KiB of 1 MiB gives
                    // 75; a zero-length file reports 100 rather than dividing by zero.
                    if (percent != null) percent.Report(info.Length == 0 ? 100 : (int)(offset * 100 / info.Length));
                    // Returns once a chunk reply carries "file", the stored file's object; until
                    // then the loop keeps sending from the returned offset.
                    if (chunk.TryGetValue("file", out var file)) return Json.D(file);
                }
            }
        }

        /// <summary>Downloads to a temporary file and gives its path.</summary>
        public async Task<string> DownloadAsync(string url)
        {
            // GetTempFileName creates an empty file; the overload writes path + ".part" and then
            // deletes and replaces this file with it.
            string path = Path.GetTempFileName();
            await DownloadAsync(url, path, null, CancellationToken.None, null);
            return path;
        }

        /// <summary>
        /// Writes a temporary file beside the target and moves it into place only when it is complete
        /// and, where a sha256 is given, matches it; otherwise the target stays as it was.
        /// </summary>
        public async Task DownloadAsync(string url, string targetPath, IProgress<int> percent, CancellationToken token, string sha256)
        {
            // The finally block removes the ".part" file on every exit; after success it has
            // already been moved, so the delete only meets a leftover from a failure or
            // cancellation.
            string temp = targetPath + ".part";
            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                // into the file instead of being buffered in memory first.
                using (var response = await http.GetAsync(Resolve(url, "download"), HttpCompletionOption.ResponseHeadersRead, token))
                {
                    await Check(response);
                    // total is -1 when the response has no Content-Length, and then no progress is
                    // reported.
                    long total = response.Content.Headers.ContentLength ?? -1, done = 0;
                    using (var source = await response.Content.ReadAsStreamAsync())
                    using (var target = File.Create(temp))
                    using (var hash = SHA256.Create())
                    {
                        var buffer = new byte[81920];
                        int read;
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                        {
                            token.ThrowIfCancellationRequested();
                            await target.WriteAsync(buffer, 0, read, token);
                            // Hashing each block as it is written means the file is never read
                            // again for the check; the zero-length TransformFinalBlock below
                            // closes the hash.
                            hash.TransformBlock(buffer, 0, read, null, 0);
                            done += read;
                            if (percent != null && total > 0) percent.Report((int)(done * 100 / total));
                        }
                        hash.TransformFinalBlock(buffer, 0, 0);
                        // BitConverter gives uppercase hex with dashes; removing them and
                        // comparing case-insensitively lets a lowercase sha256 match.
                        string actual = BitConverter.ToString(hash.Hash).Replace("-", "");
                        if (!string.IsNullOrEmpty(sha256) && !string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("文件校验失败，原文件未改动。");
                    }
                }
                // File.Move does not overwrite, so an existing target is deleted first.
                if (File.Exists(targetPath)) File.Delete(targetPath);
                File.Move(temp, targetPath);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>
        /// The id goes through Resolve, so a bare id becomes /api/files/{id}/download.
        /// </summary>
        public Task DownloadFileAsync(string id, string targetPath) => DownloadAsync(id, targetPath, null, CancellationToken.None, null);

        public async Task<byte[]> ReadPreviewAsync(string url, CancellationToken token)
        {
            // Without ResponseHeadersRead the whole body is read before the call returns, which
            // suits previews returned as one byte array.
            using (var response = await http.GetAsync(Resolve(url, "preview"), token))
            {
                await Check(response);
                return await response.Content.ReadAsByteArrayAsync();
            }
        }

        /// <summary>Calls onTask for each task object the stream sends, one a line, until it ends.</summary>
        public async Task StreamTaskAsync(string taskId, Func<Dictionary<string, object>, Task> onTask, CancellationToken token)
        {
            using (var response = await http.GetAsync(UriSafety.SameOrigin(Origin, "/api/tasks/" + Uri.EscapeDataString(taskId) + "/stream"), HttpCompletionOption.ResponseHeadersRead, token))
            {
                await Check(response);
                using (var reader = new StreamReader(await response.Content.ReadAsStreamAsync(), Encoding.UTF8))
                using (token.Register(reader.Dispose))
                {
                    string line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        token.ThrowIfCancellationRequested();
                        // Blank lines are skipped; a line that is not a JSON object reaches onTask
                        // as null. Each onTask is awaited before the next line is read, so updates
                        // are handled in order.
                        if (line.Trim().Length > 0) await onTask(Json.D(Json.Parse(line)));
                    }
                }
            }
        }

        public static string DescribeError(Exception error)
        {
            if (error is ApiException) return error.Message;
            // HttpClient also reports its own timeout as TaskCanceledException, so every
            // cancellation reaching here is described as a timeout.
            if (error is TaskCanceledException) return "连接服务器超时，请稍后重试。";
            if (error is HttpRequestException) return "无法连接服务器，请检查网络和服务器地址。";
            return error.Message;
        }

        public void Dispose() => http.Dispose();

        /// <summary>A value without "/" is a library file's bare id.</summary>
        Uri Resolve(string url, string kind)
        {
            // E.g. "abc" with kind "preview" becomes /api/files/abc/preview, while
            // "/api/artifacts/x/download" is used as given.
            return UriSafety.SameOrigin(Origin, url.Contains("/") ? url : "/api/files/" + Uri.EscapeDataString(url) + "/" + kind);
        }

        async Task<Dictionary<string, object>> SendAsync(HttpMethod method, string url, object body, CancellationToken token)
        {
            var request = new HttpRequestMessage(method, UriSafety.SameOrigin(Origin, url));
            // An HttpContent body, such as an upload chunk, is sent as it is; any other non-null
            // body is sent as JSON.
            if (body is HttpContent content) request.Content = content;
            else if (body != null) request.Content = new StringContent(new JavaScriptSerializer().Serialize(body), Encoding.UTF8, "application/json");
            using (request)
            using (var response = await http.SendAsync(request, token))
            {
                await Check(response);
                string text = await response.Content.ReadAsStringAsync();
                // An empty body, or JSON that is not an object, gives an empty dictionary, so
                // callers can always read fields from the result.
                return Json.D(text.Trim().Length == 0 ? null : Json.Parse(text)) ?? new Dictionary<string, object>();
            }
        }

        static async Task Check(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode) return;
            string text = await response.Content.ReadAsStringAsync(), error = null;
            // JavaScriptSerializer throws ArgumentException for text that is not JSON; the reason
            // phrase is then used. E.g. a 404 with {"error":"文件不存在。"} gives "文件不存在。（HTTP 404）".
            try { error = Json.S(Json.Parse(text), "error", null); } catch (ArgumentException) { }
            throw new ApiException((error ?? response.ReasonPhrase) + "（HTTP " + (int)response.StatusCode + "）");
        }

        /// <summary>
        /// Private and nested, so only this class raises it and DescribeError passes its message
        /// through unchanged.
        /// </summary>
        sealed class ApiException : Exception
        {
            public ApiException(string message) : base(message) { }
        }
    }
}
