/*
 * Integration tests that drive ApiClient over real HTTP against a running gateway. Each test logs
 * in through the LogIn helper and reuses that client for every later call, so the session opened
 * by /api/login carries over. The tests check server state through further GET calls, and check
 * failures through exception types and the text ApiClient.DescribeError builds from them.
 * Conversations, usernames and search words get GUID-derived names, so tests sharing one gateway
 * do not see each other's data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ObmeTia.Tests
{
    /// <summary>
    /// ApiClient against the stand-in gateway that tests/run starts (GATEWAY_URL, GATEWAY_USER,
    /// GATEWAY_PASSWORD).
    /// </summary>
    public class ApiClientTests
    {
        static readonly string Url = Environment.GetEnvironmentVariable("GATEWAY_URL");
        static readonly string User = Environment.GetEnvironmentVariable("GATEWAY_USER");
        static readonly string Password = Environment.GetEnvironmentVariable("GATEWAY_PASSWORD");

        /// <summary>
        /// Calls its callback inline on the reporting thread, unlike Progress&lt;T&gt;, which posts
        /// to a captured context or the thread pool. So Seen is complete once the awaited upload
        /// returns, and OnReport can cancel the upload in the middle of it.
        /// </summary>
        sealed class SyncProgress : IProgress<int>
        {
            public readonly List<int> Seen = new List<int>();
            public Action OnReport = () => { };
            public void Report(int value) { Seen.Add(value); OnReport(); }
        }

        /// <summary>
        /// The returned client holds the logged-in session. Null arguments fall back to the
        /// environment credentials, so callers can override only the user or only the password.
        /// </summary>
        static async Task<ApiClient> LogIn(string user = null, string password = null)
        {
            var api = new ApiClient(UriSafety.ParseOrigin(Url));
            await api.PostAsync("/api/login", new Dictionary<string, object> { { "username", user ?? User }, { "password", password ?? Password } });
            return api;
        }

        static async Task<string> NewConversation(ApiClient api, string title)
        {
            var created = await api.PostAsync("/api/conversations", new Dictionary<string, object> { { "title", title }, { "executionLocation", "japan-local" } });
            // Reads the new id from the nested "conversation" object, giving "" if it is absent.
            return Json.S(created["conversation"], "id", "");
        }

        static async Task<string> SendMessage(ApiClient api, string conversationId, string content)
        {
            // A fresh requestId per message keeps repeated sends distinct, and an empty
            // attachments array is sent rather than omitted.
            var sent = await api.PostAsync("/api/conversations/" + conversationId + "/messages", new Dictionary<string, object> { { "content", content }, { "attachments", new object[0] }, { "requestId", "desktop_" + Guid.NewGuid().ToString("N") } });
            // The task's request_id is what the other tests pass as the task id to stream, stop or
            // fetch.
            return Json.S(sent["task"], "request_id", "");
        }

        static async Task<Dictionary<string, object>> Upload(ApiClient api, byte[] content, string extension)
        {
            // The file gets the caller's extension under a random name, and the finally block
            // deletes it whether or not the upload throws.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
            File.WriteAllBytes(path, content);
            try { return await api.UploadFileAsync(path, null, CancellationToken.None); }
            finally { File.Delete(path); }
        }

        [Fact]
        public async Task LoginOpensTheSessionAndDescribeErrorExplainsFailures()
        {
            // Appending "x" makes the password wrong. The described error must carry both the
            // Chinese credentials message and the 401 status.
            var wrong = await Assert.ThrowsAnyAsync<Exception>(() => LogIn(User, Password + "x"));
            Assert.Contains("账号或密码错误", ApiClient.DescribeError(wrong));
            Assert.Contains("401", ApiClient.DescribeError(wrong));
            using (var api = await LogIn())
                Assert.Equal(User, Json.S(await api.GetAsync("/api/me"), "username", ""));
            // Port 1 on localhost is expected to refuse the connection, so this covers the
            // cannot-connect branch of DescribeError rather than an HTTP error status.
            using (var closed = new ApiClient(UriSafety.ParseOrigin("https://localhost:1")))
                Assert.StartsWith("无法连接服务器", ApiClient.DescribeError(await Assert.ThrowsAnyAsync<Exception>(() => closed.GetAsync("/api/me"))));
        }

        [Fact]
        public async Task CrossOriginUrlIsRefusedBeforeAnyRequest()
        {
            using (var api = await LogIn())
            {
                // An absolute URL on another origin must fail with InvalidOperationException and
                // its own fixed message, not with a network error.
                var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => api.GetAsync("https://localhost:1/api/me"));
                Assert.Equal("已阻止非本站下载地址。", ApiClient.DescribeError(refused));
                // GetTempFileName creates the file, so DownloadAsync has a real target path; it is
                // deleted after the refusals.
                string target = Path.GetTempFileName();
                await Assert.ThrowsAsync<InvalidOperationException>(() => api.ReadPreviewAsync("https://evil.invalid/x", CancellationToken.None));
                // Plain http on localhost counts as cross-origin here as well, so an origin must
                // match in full, not only by host.
                await Assert.ThrowsAsync<InvalidOperationException>(() => api.DownloadAsync("http://localhost/x", target, null, CancellationToken.None, null));
                File.Delete(target);
            }
        }

        [Fact]
        public async Task ConversationIsCreatedAndFoundBySearch()
        {
            using (var api = await LogIn())
            {
                // Eight hex characters from a GUID make the search word unique, so exactly one
                // conversation should match it.
                string word = "检索" + Guid.NewGuid().ToString("N").Substring(0, 8);
                string id = await NewConversation(api, "季度报告 " + word);
                var found = Json.A(await api.GetAsync("/api/conversations?archived=0&search=" + Uri.EscapeDataString(word)), "conversations");
                Assert.Equal(new[] { id }, found.Select(c => Json.S(c, "id", "")).ToArray());
                // A newly created conversation is not archived, so the archived=1 search for the
                // same word must be empty.
                Assert.Empty(Json.A(await api.GetAsync("/api/conversations?archived=1&search=" + Uri.EscapeDataString(word)), "conversations"));
            }
        }

        [Fact]
        public async Task MessageStartsATaskThatIsStreamedToDoneWithItsReply()
        {
            using (var api = await LogIn())
            {
                string id = await NewConversation(api, "流式任务");
                string taskId = await SendMessage(api, id, "总结这份资料");
                var seen = new List<Dictionary<string, object>>();
                // The callback returns a completed Task so that StreamTaskAsync can await each
                // update. More than one update means at least one snapshot arrived before the
                // final done one.
                await api.StreamTaskAsync(taskId, t => { seen.Add(t); return Task.FromResult(0); }, CancellationToken.None);
                Assert.True(seen.Count > 1);
                Assert.True(Json.B(seen.Last(), "done"));
                Assert.Equal("completed", Json.S(seen.Last(), "status", ""));
                var messages = Json.A(await api.GetAsync("/api/conversations/" + id + "/messages"), "messages");
                // Exactly one user message and one assistant reply, in that order; the reply must
                // quote the prompt and carry a single artifact.
                Assert.Equal(new[] { "user", "assistant" }, messages.Select(m => Json.S(m, "role", "")).ToArray());
                Assert.Contains("总结这份资料", Json.S(messages[1], "content", ""));
                Assert.Single(Json.A(messages[1], "artifacts"));
            }
        }

        [Fact]
        public async Task StoppedTaskEndsCancelled()
        {
            using (var api = await LogIn())
            {
                string id = await NewConversation(api, "停止任务");
                string taskId = await SendMessage(api, id, "长任务");
                // The task is stopped right after it is sent, and the test expects the stop to
                // take effect before the task can complete.
                await api.PostAsync("/api/tasks/" + taskId + "/stop", new Dictionary<string, object>());
                var task = Json.D((await api.GetAsync("/api/tasks/" + taskId))["task"]);
                Assert.True(Json.B(task, "done"));
                Assert.Equal("cancelled", Json.S(task, "status", ""));
            }
        }

        [Fact]
        public async Task UploadReportsProgressAndContinuesAfterACancel()
        {
            using (var api = await LogIn())
            {
                // 600 KiB of bytes (614400), with seed 7 so every run uploads the same content.
                var content = new byte[600 * 1024];
                new Random(7).NextBytes(content);
                string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bin");
                File.WriteAllBytes(path, content);
                try
                {
                    var cancel = new CancellationTokenSource();
                    // Cancelling on the first report stops the upload after one step, so Seen must
                    // hold exactly that single value.
                    var first = new SyncProgress { OnReport = cancel.Cancel };
                    await Assert.ThrowsAnyAsync<OperationCanceledException>(() => api.UploadFileAsync(path, first, cancel.Token));
                    Assert.Equal(new[] { 42 }, first.Seen);
                    var second = new SyncProgress();
                    // The same client uploads again after the cancelled attempt, showing that a
                    // cancel leaves it usable. The second run must report its full progress
                    // sequence and end at 100.
                    var file = await api.UploadFileAsync(path, second, CancellationToken.None);
                    Assert.Equal(new[] { 85, 100 }, second.Seen);
                    string copy = Path.GetTempFileName();
                    // Downloading by id and comparing byte for byte checks that the completed
                    // upload stored the whole file.
                    await api.DownloadFileAsync(Json.S(file, "id", ""), copy);
                    Assert.Equal(content, File.ReadAllBytes(copy));
                    File.Delete(copy);
                }
                finally { File.Delete(path); }
            }
        }

        [Fact]
        public async Task DownloadWhoseSha256DoesNotMatchLeavesTheTargetUntouched()
        {
            using (var api = await LogIn())
            {
                var file = await Upload(api, Encoding.UTF8.GetBytes("新内容"), ".txt");
                string target = Path.GetTempFileName();
                File.WriteAllText(target, "原内容");
                // A 64-character digest that cannot match the content must make DownloadAsync
                // throw InvalidDataException.
                await Assert.ThrowsAsync<InvalidDataException>(() => api.DownloadAsync(Json.S(file, "downloadUrl", ""), target, null, CancellationToken.None, new string('0', 64)));
                Assert.Equal("原内容", File.ReadAllText(target));
                // The previous content must survive and no ".part" file may be left behind, so a
                // failed check writes nothing to the target.
                Assert.False(File.Exists(target + ".part"));
                string sha;
                // BitConverter gives uppercase hex pairs joined by dashes. Removing the dashes
                // leaves the 64-character digest passed as the expected hash.
                using (var hash = SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes("新内容"))).Replace("-", "");
                await api.DownloadAsync(Json.S(file, "downloadUrl", ""), target, null, CancellationToken.None, sha);
                Assert.Equal("新内容", File.ReadAllText(target));
                File.Delete(target);
            }
        }

        [Fact]
        public async Task PreviewReadsALibraryFileByBareId()
        {
            using (var api = await LogIn())
            {
                var file = await Upload(api, Encoding.UTF8.GetBytes("预览文本"), ".md");
                // A bare file id is passed instead of a download URL, and ReadPreviewAsync must
                // resolve it to the file's bytes.
                var bytes = await api.ReadPreviewAsync(Json.S(file, "id", ""), CancellationToken.None);
                Assert.Equal("预览文本", Encoding.UTF8.GetString(bytes));
            }
        }

        [Fact]
        public async Task AccountIsCreatedThenDisabled()
        {
            using (var admin = await LogIn())
            {
                string name = "user" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // PostAsync also accepts an anonymous object as the request body, not only a
                // dictionary.
                await admin.PostAsync("/api/admin/users", new { username = name, password = "pw-1", disabled = false, isAdmin = false });
                // Creating the same username again must be rejected with status 400.
                var duplicate = await Assert.ThrowsAnyAsync<Exception>(() => admin.PostAsync("/api/admin/users", new { username = name, password = "pw-2", disabled = false, isAdmin = false }));
                Assert.Contains("400", ApiClient.DescribeError(duplicate));
                using (var user = await LogIn(name, "pw-1"))
                    Assert.False(Json.B(await user.GetAsync("/api/me"), "isAdmin"));
                // The new account's numeric id comes from the admin list, read as a long with
                // Json.L.
                var listed = Json.A(await admin.GetAsync("/api/admin/users"), "users").First(u => Json.S(u, "username", "") == name);
                await admin.PostAsync("/api/admin/users/" + Json.L(listed, "id", 0) + "/disabled", new { disabled = true });
                // After the account is disabled, logging in with the correct password must fail
                // with the disabled-account message.
                Assert.Contains("已停用", ApiClient.DescribeError(await Assert.ThrowsAnyAsync<Exception>(() => LogIn(name, "pw-1"))));
            }
        }
    }
}
