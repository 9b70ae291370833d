// Stand-in for the LLM gateway server, which can't be had here. An HTTPS-only ASP.NET Core minimal
// API that keeps its state in memory and answers the client's requests (listed in the project's
// gateway-routes.md) from what it was sent and what it holds. It calls no model: a task's reply is
// made from the question, the conversation's settings and the attachments.
// Start: dotnet run --project stubs/Gateway -- --urls https://localhost:5443 --user NAME --password PW
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
string adminName = app.Configuration["user"] ?? "", adminPassword = app.Configuration["password"] ?? "";
if (adminName.Length == 0 || adminPassword.Length == 0)
{
    Console.Error.WriteLine("The stand-in gateway needs --user NAME --password PW for its administrator.");
    return 1;
}
string desktopVersion = app.Configuration["desktop-version"] ?? "0.2.0";
const int StepMs = 500;

var gate = new object();
var users = new List<User> { new User { Id = 1, Name = adminName, Password = adminPassword, Admin = true } };
var sessions = new Dictionary<string, int>();
var audit = new List<string>();
var conversations = new Dictionary<string, Conv>();
var jobs = new Dictionary<string, Job>();
var uploads = new List<Upload>();
var files = new Dictionary<string, StoredFile>();
var artifacts = new Dictionary<string, Artifact>();
long messageIds = 0;
int completedTasks = 0;
var models = new[]
{
    new { id = "standin-large", displayName = "Stand-in Large", supportedReasoningEfforts = new[] { "low", "medium", "high", "xhigh" }, serviceTiers = new[] { new { id = "fast", name = "快速" } } },
    new { id = "standin-small", displayName = "Stand-in Small", supportedReasoningEfforts = new[] { "low", "medium", "high" }, serviceTiers = new[] { new { id = "flex", name = "节省" } } },
};

long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
IResult Err(int status, string message) => Results.Json(new { error = message }, statusCode: status);
string Str(JsonObject body, string key) => body[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
bool Bool(JsonObject body, string key) => body[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
long Num(JsonObject body, string key, long fallback) => body[key] is JsonValue v && v.TryGetValue<long>(out var n) ? n : fallback;
void EndSessions(int userId) { foreach (var token in sessions.Where(s => s.Value == userId).Select(s => s.Key).ToList()) sessions.Remove(token); }
string Route(HttpContext c, string key) => Convert.ToString(c.Request.RouteValues[key]) ?? "";
void Audit(User who, string action) => audit.Add(DateTimeOffset.UtcNow.ToString("u") + " " + who.Name + " " + action);
string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
string Mime(string name) => Path.GetExtension(name).ToLowerInvariant() switch
{
    ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif", ".txt" => "text/plain", ".md" => "text/markdown",
    ".csv" => "text/csv", ".json" => "application/json", ".html" => "text/html", ".xml" => "application/xml", _ => "application/octet-stream",
};

User? Me(HttpContext c)
{
    lock (gate)
        return c.Request.Cookies.TryGetValue("session", out var token) && sessions.TryGetValue(token, out var id) ? users.FirstOrDefault(u => u.Id == id && !u.Disabled) : null;
}

// Registers a route that needs a session; handlers run under the state's lock with the JSON body.
void Api(string method, string pattern, Func<HttpContext, User, JsonObject, IResult> handler)
{
    app.MapMethods(pattern, new[] { method }, async (HttpContext c) =>
    {
        var me = Me(c);
        if (me == null) return Err(401, "请先登录。");
        var body = new JsonObject();
        if (c.Request.ContentType?.Contains("json") == true)
        {
            try { body = JsonNode.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync()) as JsonObject ?? body; }
            catch (System.Text.Json.JsonException) { return Err(400, "请求不是有效的 JSON。"); }
        }
        lock (gate) return handler(c, me, body);
    });
}

// ---- session and account
app.Use((c, next) => c.Request.IsHttps ? next() : Results.Json(new { error = "仅支持 HTTPS。" }, statusCode: 400).ExecuteAsync(c));

app.MapPost("/api/login", async (HttpContext c) =>
{
    var body = JsonNode.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync()) as JsonObject ?? new JsonObject();
    string name = Str(body, "username").Trim(), password = Str(body, "password");
    if (name.Length == 0 || password.Length == 0) return Err(400, "请输入账号和密码。");
    lock (gate)
    {
        var user = users.FirstOrDefault(u => u.Name == name);
        if (user == null || user.Password != password) return Err(401, "账号或密码错误。");
        if (user.Disabled) return Err(401, "账号已停用。");
        var token = NewId();
        sessions[token] = user.Id;
        c.Response.Cookies.Append("session", token, new CookieOptions { HttpOnly = true, Secure = true, SameSite = SameSiteMode.Strict });
        Audit(user, "登录");
        return Results.Json(new { username = user.Name, isAdmin = user.Admin });
    }
});
Api("POST", "/api/logout", (c, me, body) =>
{
    sessions.Remove(c.Request.Cookies["session"] ?? "");
    Audit(me, "退出登录");
    return Results.Json(new { ok = true });
});
Api("GET", "/api/me", (c, me, body) => Results.Json(new { username = me.Name, isAdmin = me.Admin }));
Api("POST", "/api/me/password", (c, me, body) =>
{
    if (Str(body, "currentPassword") != me.Password) return Err(400, "当前密码错误。");
    if (Str(body, "newPassword").Length == 0) return Err(400, "新密码不能为空。");
    me.Password = Str(body, "newPassword");
    EndSessions(me.Id);
    Audit(me, "修改了自己的密码");
    return Results.Json(new { ok = true });
});
Api("GET", "/api/capabilities", (c, me, body) => Results.Json(new { models }));
Api("GET", "/api/provider-status", (c, me, body) => Results.Json(new
{
    planType = "stand-in",
    limits = new[] { new { windowDurationMins = 300, remainingPercent = Math.Max(0, 100 - 5 * completedTasks) }, new { windowDurationMins = 10080, remainingPercent = Math.Max(0, 100 - completedTasks) } },
}));
Api("POST", "/api/compatibility/check", (c, me, body) => !me.Admin ? Err(403, "仅管理员可用。") : Results.Json(new Dictionary<string, object>
{
    ["server"] = "stand-in gateway", ["users"] = users.Count, ["conversations"] = conversations.Count, ["tasks"] = jobs.Count, ["files"] = files.Count, ["checked_at"] = Now(),
}));
Api("POST", "/api/desktop/wake", (c, me, body) => Results.Json(new Dictionary<string, object>
{
    ["status"] = "awake", ["running_tasks"] = jobs.Values.Count(j => j.Owner == me.Id && !j.Done), ["checked_at"] = Now(),
}));
app.MapGet("/downloads/desktop.json", () => Results.Json(new { version = desktopVersion }));

// ---- administration
Api("GET", "/api/admin/users", (c, me, body) => !me.Admin ? Err(403, "仅管理员可用。") : Results.Json(new
{
    users = users.Select(u => new { id = u.Id, username = u.Name, is_admin = u.Admin, disabled = u.Disabled, is_current = u.Id == me.Id }),
}));
Api("POST", "/api/admin/users", (c, me, body) =>
{
    if (!me.Admin) return Err(403, "仅管理员可用。");
    string name = Str(body, "username").Trim(), password = Str(body, "password");
    if (name.Length == 0 || password.Length == 0) return Err(400, "账号和密码不能为空。");
    if (users.Any(u => u.Name == name)) return Err(400, "账号已存在。");
    var user = new User { Id = users.Max(u => u.Id) + 1, Name = name, Password = password, Admin = Bool(body, "isAdmin"), Disabled = Bool(body, "disabled") };
    users.Add(user);
    Audit(me, "创建账号 " + name);
    return Results.Json(new { user = new { id = user.Id, username = user.Name, is_admin = user.Admin, disabled = user.Disabled } });
});
Api("POST", "/api/admin/users/{id}/password", (c, me, body) =>
{
    var user = users.FirstOrDefault(u => u.Id.ToString() == Route(c, "id"));
    if (!me.Admin) return Err(403, "仅管理员可用。");
    if (user == null) return Err(404, "账号不存在。");
    if (Str(body, "password").Length == 0) return Err(400, "密码不能为空。");
    user.Password = Str(body, "password");
    Audit(me, "重置 " + user.Name + " 的密码");
    return Results.Json(new { ok = true });
});
Api("POST", "/api/admin/users/{id}/disabled", (c, me, body) =>
{
    var user = users.FirstOrDefault(u => u.Id.ToString() == Route(c, "id"));
    if (!me.Admin) return Err(403, "仅管理员可用。");
    if (user == null) return Err(404, "账号不存在。");
    if (user.Id == me.Id) return Err(400, "不能停用当前登录的账号。");
    user.Disabled = Bool(body, "disabled");
    if (user.Disabled) EndSessions(user.Id);
    Audit(me, (user.Disabled ? "停用 " : "启用 ") + user.Name);
    return Results.Json(new { ok = true });
});
Api("GET", "/api/admin/audit", (c, me, body) => !me.Admin ? Err(403, "仅管理员可用。") : Results.Json(audit.Select((line, i) => (line, i)).ToDictionary(x => (x.i + 1).ToString(), x => x.line)));

// ---- conversations and messages
Conv? Conversation(User me, string id) => conversations.TryGetValue(id, out var conv) && conv.Owner == me.Id ? conv : null;

Dictionary<string, object?> ArtifactJson(Artifact a)
{
    var url = "/api/artifacts/" + a.Id;
    var json = new Dictionary<string, object?>
    {
        ["id"] = a.Id, ["name"] = a.Names[^1], ["size"] = a.Bytes.Length, ["mime"] = a.Mime, ["sha256"] = Sha(a.Bytes),
        ["url"] = url + "/download", ["downloadUrl"] = url + "/download", ["previewUrl"] = url + "/preview",
    };
    if (a.Thumbnail != null) json["thumbnailUrl"] = url + "/thumbnail";
    return json;
}

object MessageJson(Msg m) => new { id = m.Id, role = m.Role, content = m.Content, artifacts = m.Artifacts.Where(artifacts.ContainsKey).Select(id => ArtifactJson(artifacts[id])) };

Dictionary<string, object?> JobJson(Job j) => new()
{
    ["id"] = j.Id, ["request_id"] = j.Id, ["conversation_id"] = j.Conv.Data["id"], ["label"] = j.Conv.Data["title"] + " · " + (j.Question.Length > 30 ? j.Question[..30] + "…" : j.Question),
    ["status"] = j.Status, ["done"] = j.Done, ["progress"] = j.Progress, ["activity"] = j.Activity.ToArray(), ["question"] = j.Question,
    ["answer"] = j.Status == "completed" ? j.Answer : null, ["updated_at"] = j.Updated, ["consensus_applied"] = false,
};

Dictionary<string, object?> FileJson(User me, StoredFile f) => new()
{
    ["id"] = f.Id, ["name"] = f.Name, ["relativePath"] = f.RelativePath, ["size"] = f.Bytes.Length, ["mime"] = f.Mime, ["sha256"] = Sha(f.Bytes),
    ["status"] = "completed", ["node"] = "guangzhou", ["lastModifiedBy"] = f.LastModifiedBy, ["downloadUrl"] = "/api/files/" + f.Id + "/download",
    ["previewable"] = f.Mime.StartsWith("text/") || f.Mime.StartsWith("image/") || f.Mime.EndsWith("/json"), ["revision"] = f.Revision,
    ["canPublish"] = f.Owner == me.Id || me.Admin, ["is_shared"] = f.Shared,
};

// A reply is made from the question, the conversation's settings and the attachments.
void Finish(Job j)
{
    var data = j.Conv.Data;
    var reply = new StringBuilder();
    string first = j.Question.Split('\n')[0].Trim();
    reply.Append("## 回复：").AppendLine(first.Length > 40 ? first[..40] + "…" : first).AppendLine();
    reply.AppendLine($"模型 {data["model"]} · 推理 {data["effort"]} · 速度 {data["speed"]} · 详细程度 {data["verbosity"]}").AppendLine();
    reply.AppendLine("> " + j.Question.Replace("\n", " ")).AppendLine();
    reply.AppendLine($"问题共 {j.Question.Length} 个字符，{j.Question.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length} 个词。");
    var made = new List<string>();
    if (j.Attachments.Count > 0) reply.AppendLine().AppendLine("| 附件 | 大小 |").AppendLine("| --- | --- |");
    foreach (var a in j.Attachments)
    {
        var id = Str(a, "id");
        if (id.StartsWith("task:") && jobs.TryGetValue(id[5..], out var earlier))
        {
            reply.AppendLine($"| 继续任务「{earlier.Question}」：{Str(a, "task_instruction")} | - |");
            continue;
        }
        if (!files.TryGetValue(id, out var f)) continue;
        reply.AppendLine($"| {f.Name} | {f.Bytes.Length} 字节 |");
        if (f.Mime.StartsWith("image/"))
        {
            var image = new Artifact { Id = NewId(), Owner = j.Owner, Mime = f.Mime, Bytes = f.Bytes, Thumbnail = f.Bytes };
            image.Names.Add(f.Name);
            artifacts[image.Id] = image;
            made.Add(image.Id);
        }
    }
    j.Answer = reply.ToString();
    var html = new Artifact { Id = NewId(), Owner = j.Owner, Mime = "text/html", Bytes = Encoding.UTF8.GetBytes("<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body><pre>" + WebUtility.HtmlEncode(j.Answer) + "</pre></body></html>") };
    html.Names.Add("reply-" + j.Id[..8] + ".html");
    artifacts[html.Id] = html;
    made.Insert(0, html.Id);
    j.Conv.Messages.Add(new Msg { Id = ++messageIds, Role = "assistant", Content = j.Answer, Artifacts = made });
    j.Conv.Data["updated_at"] = Now();
    j.Status = "completed";
    j.Done = true;
    j.Progress = 100;
    j.Activity.Add("回复已保存");
    completedTasks++;
}

// A task runs a few steps, then adds its reply; stop and cancel end it between steps.
Job StartTask(User me, Conv conv, string question, List<JsonObject> attachments)
{
    var job = new Job { Id = NewId(), Owner = me.Id, Conv = conv, Question = question, Attachments = attachments, Updated = Now() };
    jobs[job.Id] = job;
    string[] steps = { "已接收问题", $"读取 {attachments.Count} 个附件", $"按 {conv.Data["model"]} · {conv.Data["effort"]} 生成回复", "整理回复与文件" };
    _ = Task.Run(async () =>
    {
        for (int i = 0; i <= steps.Length; i++)
        {
            await Task.Delay(StepMs);
            lock (gate)
            {
                if (job.Done) return;
                if (i == steps.Length) Finish(job);
                else { job.Status = "running"; job.Progress = (i + 1) * 100 / (steps.Length + 1); job.Activity.Add(steps[i]); }
                job.Updated = Now();
                job.Version++;
            }
        }
    });
    return job;
}

IResult StopTask(User me, string id)
{
    if (!jobs.TryGetValue(id, out var job) || job.Owner != me.Id) return Err(404, "任务不存在。");
    if (!job.Done)
    {
        job.Status = "cancelled";
        job.Done = true;
        job.Activity.Add("已停止");
        job.Updated = Now();
        job.Version++;
    }
    return Results.Json(new { task = JobJson(job) });
}

Conv NewConversation(User me, string title, Dictionary<string, object?>? settings)
{
    var model = models[0];
    var conv = new Conv { Owner = me.Id };
    conv.Data = new Dictionary<string, object?>
    {
        ["id"] = NewId(), ["title"] = title, ["favorite"] = false, ["archived"] = false, ["tags"] = Array.Empty<string>(), ["updated_at"] = Now(),
        ["model"] = model.id, ["effort"] = model.supportedReasoningEfforts[(model.supportedReasoningEfforts.Length - 1) / 2], ["speed"] = "default",
        ["verbosity"] = "medium", ["reasoning_summary"] = "auto", ["network_enabled"] = false, ["regional_search_enabled"] = false, ["executionLocation"] = "",
    };
    if (settings != null) foreach (var key in new[] { "model", "effort", "speed", "verbosity", "reasoning_summary", "network_enabled", "regional_search_enabled", "executionLocation" }) conv.Data[key] = settings[key];
    conversations[(string)conv.Data["id"]!] = conv;
    return conv;
}

Api("GET", "/api/conversations", (c, me, body) =>
{
    bool archived = c.Request.Query["archived"] == "1";
    string search = (c.Request.Query["search"].ToString() ?? "").Trim();
    bool Has(string? text) => (text ?? "").Contains(search, StringComparison.OrdinalIgnoreCase);
    var list = conversations.Values.Where(v => v.Owner == me.Id && (bool)v.Data["archived"]! == archived)
        .Where(v => search.Length == 0 || Has(v.Data["title"] as string) || ((string[])v.Data["tags"]!).Any(Has) || v.Messages.Any(m => Has(m.Content)))
        .OrderByDescending(v => (long)v.Data["updated_at"]!).Select(v => v.Data);
    return Results.Json(new { conversations = list });
});
Api("POST", "/api/conversations", (c, me, body) =>
{
    var conv = NewConversation(me, Str(body, "title").Trim() is { Length: > 0 } t ? t : "新对话", null);
    conv.Data["executionLocation"] = Str(body, "executionLocation");
    return Results.Json(new { conversation = conv.Data });
});
Api("PATCH", "/conversations/{id}", (c, me, body) =>
{
    var conv = Conversation(me, Route(c, "id"));
    if (conv == null) return Err(404, "对话不存在。");
    foreach (var (key, node) in body)
    {
        if (!conv.Data.ContainsKey(key) || key is "id" or "updated_at") continue;
        if (node is JsonArray array) conv.Data[key] = array.Select(x => x?.ToString() ?? "").ToArray();
        else if (node is JsonValue v && v.TryGetValue<bool>(out var flag)) conv.Data[key] = flag;
        else if (node is JsonValue s && s.TryGetValue<string>(out var text)) conv.Data[key] = text;
        else return Err(400, "字段 " + key + " 的值无效。");
    }
    conv.Data["updated_at"] = Now();
    return Results.Json(conv.Data);
});
Api("GET", "/conversations/{id}/export", (c, me, body) =>
{
    var conv = Conversation(me, Route(c, "id"));
    if (conv == null) return Err(404, "对话不存在。");
    var markdown = new StringBuilder("# " + conv.Data["title"] + "\n\n");
    foreach (var m in conv.Messages) markdown.Append("**" + (m.Role == "user" ? "你" : m.Role == "assistant" ? "助手" : "系统") + "**\n\n" + m.Content + "\n\n");
    var name = string.Concat(((string)conv.Data["title"]!).Select(ch => Path.GetInvalidFileNameChars().Contains(ch) || ch == '\\' ? '_' : ch));
    return Results.Json(new { markdown = markdown.ToString(), filename = name + ".md" });
});
Api("GET", "/api/conversations/{id}/messages", (c, me, body) =>
{
    var conv = Conversation(me, Route(c, "id"));
    return conv == null ? Err(404, "对话不存在。") : Results.Json(new { messages = conv.Messages.Select(MessageJson) });
});
Api("POST", "/api/conversations/{id}/messages", (c, me, body) =>
{
    var conv = Conversation(me, Route(c, "id"));
    if (conv == null) return Err(404, "对话不存在。");
    var attachments = (body["attachments"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
    string content = Str(body, "content");
    if (content.Trim().Length == 0 && attachments.Count == 0) return Err(400, "消息不能为空。");
    if (jobs.Values.Any(j => j.Conv == conv && !j.Done)) return Err(409, "此对话已有运行中的任务。");
    conv.Messages.Add(new Msg { Id = ++messageIds, Role = "user", Content = content });
    conv.Data["updated_at"] = Now();
    return Results.Json(new { task = JobJson(StartTask(me, conv, content, attachments)) });
});
Api("POST", "/api/conversations/{id}/branch", (c, me, body) =>
{
    var source = Conversation(me, Route(c, "id"));
    if (source == null) return Err(404, "对话不存在。");
    long messageId = Num(body, "messageId", -1);
    int index = source.Messages.FindIndex(m => m.Id == messageId);
    string mode = Str(body, "mode");
    if (index < 0) return Err(404, "消息不存在。");
    if (mode is not ("edit" or "regenerate" or "branch")) return Err(400, "未知的分支方式。");
    var branch = NewConversation(me, source.Data["title"] + " · 分支", source.Data);
    // edit and regenerate replace the message; a plain branch keeps it.
    int keep = mode == "branch" || (mode == "regenerate" && source.Messages[index].Role == "user") ? index + 1 : index;
    branch.Messages.AddRange(source.Messages.Take(keep).Select(m => new Msg { Id = ++messageIds, Role = m.Role, Content = m.Content, Artifacts = m.Artifacts }));
    if (mode == "edit")
    {
        branch.Messages.Add(new Msg { Id = ++messageIds, Role = "user", Content = Str(body, "input") });
        StartTask(me, branch, Str(body, "input"), new List<JsonObject>());
    }
    else if (mode == "regenerate") StartTask(me, branch, branch.Messages.LastOrDefault(m => m.Role == "user")?.Content ?? "", new List<JsonObject>());
    return Results.Json(new { conversation = branch.Data });
});

// ---- tasks
Api("GET", "/api/tasks", (c, me, body) =>
{
    string conversation = c.Request.Query["conversation"].ToString() ?? "";
    return Results.Json(new { tasks = jobs.Values.Where(j => j.Owner == me.Id && (conversation.Length == 0 || (string)j.Conv.Data["id"]! == conversation)).OrderByDescending(j => j.Updated).Select(JobJson) });
});
Api("GET", "/api/tasks/{id}", (c, me, body) => jobs.TryGetValue(Route(c, "id"), out var j) && j.Owner == me.Id ? Results.Json(new { task = JobJson(j) }) : Err(404, "任务不存在。"));
Api("POST", "/api/tasks/{id}/stop", (c, me, body) => StopTask(me, Route(c, "id")));
Api("POST", "/tasks/{id}/cancel", (c, me, body) => StopTask(me, Route(c, "id")));
Api("GET", "/tasks", (c, me, body) =>
{
    string conversation = c.Request.Query["conversation_id"].ToString() ?? "";
    bool active = c.Request.Query["active"] == "true";
    int limit = int.TryParse(c.Request.Query["limit"], out var l) && l > 0 ? l : 30;
    return Results.Json(new
    {
        tasks = jobs.Values.Where(j => j.Owner == me.Id && (string)j.Conv.Data["id"]! == conversation && (!active || !j.Done))
            .OrderByDescending(j => j.Updated).Take(limit).Select(JobJson),
    });
});
// One task object per line, each time it changes, until it is done.
app.MapGet("/api/tasks/{id}/stream", async (HttpContext c, string id) =>
{
    var me = Me(c);
    if (me == null) return Err(401, "请先登录。");
    Job? job;
    lock (gate) job = jobs.TryGetValue(id, out var j) && j.Owner == me.Id ? j : null;
    if (job == null) return Err(404, "任务不存在。");
    c.Response.ContentType = "application/x-ndjson";
    int seen = -1;
    try
    {
        while (true)
        {
            string line;
            bool done;
            int version;
            lock (gate) { line = System.Text.Json.JsonSerializer.Serialize(JobJson(job)); done = job.Done; version = job.Version; }
            if (version != seen)
            {
                seen = version;
                await c.Response.WriteAsync(line + "\n", c.RequestAborted);
                await c.Response.Body.FlushAsync(c.RequestAborted);
            }
            if (done) break;
            await Task.Delay(100, c.RequestAborted);
        }
    }
    catch (OperationCanceledException) { }
    return Results.Empty;
});

// ---- uploads, transfers and the library
StoredFile? Readable(User me, string id) => files.TryGetValue(id, out var f) && (f.Owner == me.Id || f.Shared || me.Admin) ? f : null;

Api("POST", "/api/uploads", (c, me, body) =>
{
    string name = Str(body, "name").Trim(), relative = Str(body, "relativePath").Trim();
    long size = Num(body, "size", -1);
    bool library = Bool(body, "library");
    if (name.Length == 0 || size < 0) return Err(400, "上传信息无效。");
    // The same file again, while its upload is unfinished, continues at its offset.
    var upload = uploads.FirstOrDefault(u => u.Owner == me.Id && u.Name == name && u.Size == size && u.RelativePath == relative && u.Library == library);
    if (upload == null) uploads.Add(upload = new Upload { Id = NewId(), Owner = me.Id, Name = name, Size = size, RelativePath = relative.Length == 0 ? name : relative, Library = library });
    return Results.Json(new { id = upload.Id, offset = upload.Data.Length });
});
app.MapPut("/api/uploads/{id}", async (HttpContext c, string id, long offset) =>
{
    var me = Me(c);
    if (me == null) return Err(401, "请先登录。");
    var chunk = new MemoryStream();
    await c.Request.Body.CopyToAsync(chunk);
    lock (gate)
    {
        var upload = uploads.FirstOrDefault(u => u.Id == id && u.Owner == me.Id);
        if (upload == null) return Err(404, "上传不存在。");
        if (offset != upload.Data.Length) return Err(409, "上传位置不一致，应从 " + upload.Data.Length + " 继续。");
        if (offset + chunk.Length > upload.Size) return Err(400, "上传内容超过文件大小。");
        upload.Data.Write(chunk.ToArray());
        if (upload.Data.Length < upload.Size) return Results.Json(new { id, offset = upload.Data.Length });
        uploads.Remove(upload);
        var file = new StoredFile { Id = NewId(), Owner = me.Id, Name = upload.Name, RelativePath = upload.RelativePath, Mime = Mime(upload.Name), Bytes = upload.Data.ToArray(), Library = upload.Library, LastModifiedBy = me.Name };
        file.Revisions.Add((Now(), "upload"));
        files[file.Id] = file;
        return Results.Json(new { id, offset = upload.Data.Length, file = FileJson(me, file) });
    }
});
Api("GET", "/api/transfers", (c, me, body) => Results.Json(new { files = files.Values.Where(f => f.Owner == me.Id && !f.Deleted).Select(f => FileJson(me, f)) }));
Api("POST", "/api/transfers/{id}/attach", (c, me, body) =>
{
    string id = Route(c, "id");
    if (id.StartsWith("task:"))
        return jobs.TryGetValue(id[5..], out var j) && j.Owner == me.Id
            ? Results.Json(new { id, name = "继续任务：" + Str(body, "task_instruction"), task_instruction = Str(body, "task_instruction") })
            : Err(404, "任务不存在。");
    var file = Readable(me, id);
    return file == null || file.Deleted ? Err(404, "文件不存在。") : Results.Json(FileJson(me, file));
});
Api("POST", "/api/transfers/{id}/share", (c, me, body) =>
{
    if (!files.TryGetValue(Route(c, "id"), out var file) || file.Owner != me.Id) return Err(404, "文件不存在。");
    var json = FileJson(me, file);
    if (Bool(body, "revoked")) file.ShareToken = null;
    else
    {
        long days = Num(body, "days", 0);
        if (days <= 0) return Err(400, "有效天数无效。");
        file.ShareToken = NewId();
        file.ShareUntil = Now() + days * 86400;
        json["shareUrl"] = "/s/" + file.ShareToken;
    }
    return Results.Json(new { file = json });
});
app.MapGet("/s/{token}", (string token) =>
{
    lock (gate)
    {
        var file = files.Values.FirstOrDefault(f => f.ShareToken == token && f.ShareUntil > Now() && !f.Deleted);
        return file == null ? Err(404, "链接无效或已过期。") : Results.File(file.Bytes, file.Mime, file.Name);
    }
});
Api("GET", "/api/transfer-library", (c, me, body) =>
{
    string scope = c.Request.Query["scope"].ToString() ?? "";
    var list = scope switch
    {
        "private" => files.Values.Where(f => f.Owner == me.Id && f.Library && !f.Deleted),
        "shared" => files.Values.Where(f => f.Shared && !f.Deleted),
        "trash" => files.Values.Where(f => f.Owner == me.Id && f.Deleted),
        _ => null,
    };
    return list == null ? Err(400, "未知的范围。") : Results.Json(new { files = list.Select(f => FileJson(me, f)) });
});
Api("POST", "/api/transfer-library/{id}/manage", (c, me, body) =>
{
    if (!files.TryGetValue(Route(c, "id"), out var file) || (file.Owner != me.Id && !me.Admin)) return Err(404, "文件不存在。");
    long revision = Num(body, "revision", -1);
    if (revision != file.Revision) return Err(409, "文件已被他人修改，请刷新后重试。");
    string action = Str(body, "action");
    if (action == "rename")
    {
        // An empty name keeps the name and only records a new revision.
        string name = Str(body, "name").Trim();
        if (name.Length > 0)
        {
            int slash = file.RelativePath.LastIndexOf('/');
            file.RelativePath = (slash < 0 ? "" : file.RelativePath[..(slash + 1)]) + name;
            file.Name = name;
        }
    }
    else if (action == "delete" || action == "restore") file.Deleted = action == "delete";
    else return Err(400, "未知的操作。");
    file.Revision++;
    file.LastModifiedBy = me.Name;
    file.Revisions.Add((Now(), action));
    return Results.Json(new { file = FileJson(me, file) });
});
Api("GET", "/api/transfer-library/{id}", (c, me, body) =>
{
    var file = Readable(me, Route(c, "id"));
    if (file == null) return Err(404, "文件不存在。");
    var json = FileJson(me, file);
    json["revisions"] = file.Revisions.Select(r => new { createdAt = r.At, action = r.Action });
    return Results.Json(json);
});
foreach (var (path, shared) in new[] { ("/api/files/{id}/share", true), ("/api/files/{id}/unshare", false) })
    Api("POST", path, (c, me, body) =>
    {
        if (!files.TryGetValue(Route(c, "id"), out var file) || (file.Owner != me.Id && !me.Admin)) return Err(404, "文件不存在。");
        file.Shared = shared;
        return Results.Json(new { file = FileJson(me, file) });
    });
Api("GET", "/api/files/{id}/download", (c, me, body) => Readable(me, Route(c, "id")) is { } f ? Results.File(f.Bytes, f.Mime, f.Name) : Err(404, "文件不存在。"));
Api("GET", "/api/files/{id}/preview", (c, me, body) => Readable(me, Route(c, "id")) is { } f ? Results.Bytes(f.Bytes, f.Mime) : Err(404, "文件不存在。"));

// ---- artifacts: bytes, versions (one a name it has had) and rename
Artifact? OwnArtifact(User me, string id) => artifacts.TryGetValue(id, out var a) && (a.Owner == me.Id || me.Admin) ? a : null;
Api("GET", "/api/artifacts/{id}/download", (c, me, body) =>
{
    var a = OwnArtifact(me, Route(c, "id"));
    if (a == null) return Err(404, "文件不存在。");
    int version = int.TryParse(c.Request.Query["version"], out var v) ? v : a.Names.Count;
    return version < 1 || version > a.Names.Count ? Err(404, "版本不存在。") : Results.File(a.Bytes, a.Mime, a.Names[version - 1]);
});
Api("GET", "/api/artifacts/{id}/preview", (c, me, body) => OwnArtifact(me, Route(c, "id")) is { } a ? Results.Bytes(a.Bytes, a.Mime) : Err(404, "文件不存在。"));
Api("GET", "/api/artifacts/{id}/thumbnail", (c, me, body) => OwnArtifact(me, Route(c, "id")) is { Thumbnail: { } t } a ? Results.Bytes(t, a.Mime) : Err(404, "没有缩略图。"));
Api("GET", "/api/artifacts/{id}/preview/versions", (c, me, body) =>
{
    var a = OwnArtifact(me, Route(c, "id"));
    return a == null ? Err(404, "文件不存在。") : Results.Json(new { versions = a.Names.Select((name, i) => new { name, version = i + 1, url = "/api/artifacts/" + a.Id + "/download?version=" + (i + 1) }) });
});
Api("POST", "/api/artifacts/{id}/preview/rename", (c, me, body) =>
{
    var a = OwnArtifact(me, Route(c, "id"));
    if (a == null) return Err(404, "文件不存在。");
    if (Str(body, "name").Trim().Length == 0) return Err(400, "文件名不能为空。");
    a.Names.Add(Str(body, "name").Trim());
    return Results.Json(ArtifactJson(a));
});

app.Run();
return 0;

class User { public int Id; public string Name = "", Password = ""; public bool Admin, Disabled; }
class Msg { public long Id; public string Role = "", Content = ""; public List<string> Artifacts = new(); }
class Conv { public int Owner; public Dictionary<string, object?> Data = new(); public List<Msg> Messages = new(); }
class Job
{
    public string Id = "", Question = "", Status = "queued", Answer = "";
    public int Owner, Progress, Version;
    public Conv Conv = new();
    public List<string> Activity = new();
    public List<JsonObject> Attachments = new();
    public long Updated;
    public bool Done;
}
class Upload { public string Id = "", Name = "", RelativePath = ""; public int Owner; public long Size; public bool Library; public MemoryStream Data = new(); }
class StoredFile
{
    public string Id = "", Name = "", RelativePath = "", Mime = "", LastModifiedBy = "";
    public int Owner;
    public byte[] Bytes = Array.Empty<byte>();
    public bool Library, Deleted, Shared;
    public long Revision = 1, ShareUntil;
    public string? ShareToken;
    public List<(long At, string Action)> Revisions = new();
}
class Artifact { public string Id = "", Mime = ""; public int Owner; public byte[] Bytes = Array.Empty<byte>(); public byte[]? Thumbnail; public List<string> Names = new(); }
