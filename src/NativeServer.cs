/*
 * Runs a LAN pairing server on one port. A hand-parsed HTTP listener serves the API and static
 * assets, and a UDP socket bound to the same port answers discovery probes. Each HTTP connection
 * gets its own thread: ReadRequest parses it, then Handle routes it by path. The exception is
 * /api/events, which HandleEvents keeps open as a server-sent event stream for a seated device.
 * All pairing state (seated devices, the single pending request, bans, rate-limit tables and the
 * session mode) is shared by connection, timer and heartbeat threads, and is read or changed under
 * the sync lock. Start must run before any traffic, and Stop closes the sockets and every event
 * stream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Lightrans
{
    /// <summary>
    /// 嵌入式 C# 服务端。
    /// 单端口同时跑 HTTP 与 UDP 广播发现。
    /// 线程/锁模型：整套状态机由 sync 串行化；HTTP 每连接一线程；
    ///   UDP 发现与 SSE 心跳各一线程，定时器负责清理。
    /// </summary>
    public sealed class NativeServer
    {
        // ====== 常量 ======
        public const int DefaultPort = 8688;
        /// <summary>
        /// At most two devices are seated at once. A further device must go through the pending
        /// request and, once approved, takes the seat of one seated device.
        /// </summary>
        public const int MaxDevices = 2;
        private const long HeartbeatEvictMs = 12000;   // 12 秒无心跳判离线
        private const long ReqTtlMs = 60000;           // 配对请求悬挂 60s
        /// <summary>
        /// Measured from the last request that created a pending entry, per device id.
        /// </summary>
        private const long ReqCooldownMs = 6000;       // too-fast 冷却
        /// <summary>
        /// Three rejections or blocks inside ReqWindowMs put the id on a temporary ban of
        /// TempBanMs.
        /// </summary>
        private const int ReqStrikes = 3;
        private const long ReqWindowMs = 300000;       // 毁约计数窗口 300s
        private const long TempBanMs = 600000;         // 临时拉黑 10 分钟
        /// <summary>
        /// Sliding window per sender: within any 10 s, the 201st signal gets 429.
        /// </summary>
        private const long SignalWindowMs = 10000;     // /api/signal 限流窗口
        private const int SignalMax = 200;             // 窗口内最大条数
        /// <summary>
        /// A Content-Length above this sets Req.TooLarge, and the body is never read from the
        /// socket.
        /// </summary>
        private const int BodyMax = 1048576;           // 1 MB

        private readonly int port;
        private readonly string version;
        private readonly string blockFile;
        /// <summary>
        /// Receives the request path, for example "/index.html", and returns its bytes, or null to
        /// produce a 404.
        /// </summary>
        private readonly Func<string, byte[]> assets;  // 静态资源提供者

        /// <summary>
        /// Seated devices keyed by the client-chosen id. Enumeration order decides the peer in
        /// Admit and the victim in HandleRespond.
        /// </summary>
        private readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();
        /// <summary>
        /// Permanent bans, loaded from blockFile at construction and rewritten by PersistBans after
        /// each change.
        /// </summary>
        private readonly HashSet<string> banned = new HashSet<string>();
        /// <summary>
        /// Time of the last request that created a pending entry, per id, used for the too-fast
        /// cooldown.
        /// </summary>
        private readonly Dictionary<string, long> lastReq = new Dictionary<string, long>();
        /// <summary>
        /// Rejection timestamps per requesting id, pruned to the last ReqWindowMs each time a new
        /// rejection is added.
        /// </summary>
        private readonly Dictionary<string, List<long>> strikes = new Dictionary<string, List<long>>();
        /// <summary>
        /// Id to ban expiry in milliseconds. Housekeep removes entries whose expiry has passed.
        /// </summary>
        private readonly Dictionary<string, long> tempBan = new Dictionary<string, long>();
        /// <summary>
        /// Timestamps of recent /api/signal calls per sender id, used for the flood limit.
        /// </summary>
        private readonly Dictionary<string, List<long>> signalHits = new Dictionary<string, List<long>>();
        /// <summary>
        /// The single outstanding pair request for the whole server. While it is waiting, every
        /// other id gets queue-busy.
        /// </summary>
        private PendingReq pending;
        /// <summary>
        /// One of "big", "media" or "text", set through /api/mode. It is reset to null when the
        /// last seated device leaves or is evicted.
        /// </summary>
        private string sessionMode;
        private TcpListener http;
        private UdpClient discovery;
        /// <summary>
        /// Volatile so the accept, discovery and heartbeat threads see Stop without taking a lock.
        /// </summary>
        private volatile bool running;
        private Timer housekeeping;
        private readonly object sync = new object();

        /// <summary>
        /// A seated device. It is created by Admit and removed by eviction, leave, or replacement
        /// after an approval.
        /// </summary>
        private sealed class Device
        {
            /// <summary>
            /// Same string as the dictionary key.
            /// </summary>
            public string Id;
            public string Name;
            public long LastSeen;
            /// <summary>
            /// True once the device has paired over loopback. /api/info leaves local devices out of
            /// its peers list.
            /// </summary>
            public bool Local;
            /// <summary>
            /// The current event stream. It is replaced when the device reconnects, and set to null
            /// when a signal cannot be delivered.
            /// </summary>
            public SseClient Sse;
            /// <summary>
            /// Signal frames that could not be delivered, at most 20. HandleEvents flushes them
            /// when the device next opens a stream.
            /// </summary>
            public List<string> Pending = new List<string>();
        }

        /// <summary>
        /// The one pair request in flight. State moves from waiting to approved, rejected or
        /// blocked through HandleRespond, and the requester's next /api/pair consumes it.
        /// </summary>
        private sealed class PendingReq
        {
            public string ReqId;
            public string Id;
            public string Name;
            /// <summary>
            /// 16 random hex characters. ReqId is "r" plus the same token, and /api/pair-status
            /// needs both id and token to match.
            /// </summary>
            public string Token;
            public string State;   // waiting / approved / rejected / blocked
            /// <summary>
            /// Creation time in milliseconds, compared against ReqTtlMs.
            /// </summary>
            public long Ts;
            /// <summary>
            /// Id of the seated device to remove when the approved requester comes back.
            /// </summary>
            public string Victim;
        }

        /// <summary>SSE 流：独立持有 TcpClient+NetworkStream，发送侧串行化，断开即摘除。</summary>
        private sealed class SseClient
        {
            private readonly NetworkStream stream;
            private readonly TcpClient client;
            public volatile bool Closed;
            private readonly object gate = new object();
            public SseClient(TcpClient c, NetworkStream s) { client = c; stream = s; }
            /// <summary>
            /// Returns false once the stream is closed. A failed write marks it closed and closes
            /// the client, so callers learn of a dead peer from the return value or from Closed.
            /// </summary>
            public bool Send(string text)
            {
                // The gate keeps frames from broadcasts, signals and the heartbeat from
                // interleaving on the socket.
                lock (gate)
                {
                    if (Closed) return false;
                    try
                    {
                        byte[] b = Encoding.UTF8.GetBytes(text);
                        stream.Write(b, 0, b.Length);
                        stream.Flush();
                        return true;
                    }
                    catch { Closed = true; try { client.Close(); } catch { } return false; }
                }
            }
            public void Close() { lock (gate) { Closed = true; try { client.Close(); } catch { } } }
        }

        /// <summary>
        /// One parsed HTTP request. Query and header keys compare case-insensitively.
        /// </summary>
        private sealed class Req
        {
            public string Method;
            public string Path;
            public byte[] Body;
            public bool TooLarge;
            /// <summary>
            /// True when the remote end is a loopback address. Several routes require it.
            /// </summary>
            public bool Local;
            public Dictionary<string, string> Query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Bans are loaded here so they are in force before Start opens any socket.
        /// </summary>
        public NativeServer(int port, string version, string blockFile, Func<string, byte[]> assets)
        {
            this.port = port;
            this.version = version;
            this.blockFile = blockFile;
            this.assets = assets;
            LoadBans();
        }

        /// <summary>
        /// running is set first so the new threads do not exit at once. The listener binds every
        /// interface, and a port already in use makes http.Start throw to the caller.
        /// </summary>
        public void Start()
        {
            running = true;
            http = new TcpListener(IPAddress.Any, port);
            http.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            // A discovery failure is swallowed inside StartDiscovery, so HTTP keeps serving
            // without UDP discovery.
            StartDiscovery();
            // Housekeeping first runs after 2 s and then every 2 s.
            housekeeping = new Timer(Housekeep, null, 2000, 2000);
        }

        public void Stop()
        {
            // Cleared first so that the exceptions caused by closing the sockets make the accept
            // and discovery loops exit instead of retrying.
            running = false;
            try { if (http != null) http.Stop(); } catch { }
            try { if (discovery != null) discovery.Close(); } catch { }
            try { if (housekeeping != null) housekeeping.Dispose(); } catch { }
            // Closing every stream under sync also makes each heartbeat thread stop at its next
            // check, because its device is gone.
            lock (sync)
            {
                foreach (Device d in devices.Values)
                    if (d.Sse != null) d.Sse.Close();
                devices.Clear();
            }
        }

        // ---- JSON 工具 ----
        private static JavaScriptSerializer Json()
        {
            // A new serializer for each call, so no serializer instance is shared between threads.
            return new JavaScriptSerializer();
        }

        private static Dictionary<string, object> ParseJson(string text)
        {
            // Null or blank text, JSON null and any parse exception all give an empty dictionary,
            // so handlers read missing fields as "".
            if (text == null || text.Trim().Length == 0) return new Dictionary<string, object>();
            try
            {
                Dictionary<string, object> d = Json().Deserialize<Dictionary<string, object>>(text);
                return d != null ? d : new Dictionary<string, object>();
            }
            catch { return new Dictionary<string, object>(); }
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            // A missing key or a null value gives "" rather than null. Numbers are formatted
            // invariantly, so 8688 becomes "8688".
            if (d != null && d.TryGetValue(key, out v) && v != null)
                return Convert.ToString(v, CultureInfo.InvariantCulture);
            return "";
        }

        // 安全的 long 取值（文本常按 number 解析，亦可能是 double/long）
        private static long Num(Dictionary<string, object> d, string key)
        {
            // Converts through invariant text: an integer 8688 parses, but 8688.5 or "abc" fails
            // TryParse and gives 0.
            object v;
            if (d != null && d.TryGetValue(key, out v) && v != null)
            {
                long lv;
                if (long.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture),
                    out lv)) return lv;
            }
            return 0;
        }

        // 布尔意图字段；无法转换时视为 false
        private static bool Flag(Dictionary<string, object> d, string key)
        {
            object v;
            // Convert.ToBoolean accepts bools, numbers (nonzero is true) and the strings
            // "true"/"false". Anything else, such as "yes", throws and is read as false, so
            // approve and ban default to off.
            if (d != null && d.TryGetValue(key, out v) && v != null)
            {
                try { return Convert.ToBoolean(v, CultureInfo.InvariantCulture); }
                catch { }
            }
            return false;
        }

        private static string RandHex(int bytes)
        {
            // Bytes come from the cryptographic generator and each becomes two lowercase hex
            // characters, so RandHex(8) gives 16 characters.
            byte[] b = new byte[bytes];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            StringBuilder sb = new StringBuilder(bytes * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        private static string HostName()
        {
            try { return System.Environment.MachineName; } catch { return "Lightrans"; }
        }

        // ---- LAN IP 收集 ----
        public static List<string> LanIPs()
        {
            // Collects IPv4 addresses of interfaces that are up, skipping 127.x and duplicates.
            // Any enumeration error returns whatever was gathered so far, which may be an empty
            // list.
            List<string> ips = new List<string>();
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        string s = ua.Address.ToString();
                        // 排除回环 127.0.0.0/8
                        if (!s.StartsWith("127.") && !ips.Contains(s)) ips.Add(s);
                    }
                }
            }
            catch { }
            return ips;
        }

        // 本机判定：地址为空或回环
        private static bool IsLocalAddress(IPAddress a)
        {
            // A request from the machine's own LAN address is not loopback and so is not treated
            // as local. A null address counts as local.
            if (a == null) return true;
            if (IPAddress.IsLoopback(a)) return true;
            return false;
        }

        // ---- 持久化黑名单（纯 device id 文本：JSON 数组）----
        private void LoadBans()
        {
            // The file must hold a JSON array of ids. A missing file, non-array content or a read
            // error leaves the ban set as it is.
            try
            {
                if (blockFile != null && File.Exists(blockFile))
                {
                    object root = Json().DeserializeObject(File.ReadAllText(blockFile, Encoding.UTF8));
                    object[] arr = root as object[];
                    if (arr != null)
                        foreach (object o in arr) if (o != null) banned.Add(Convert.ToString(o));
                }
            }
            catch { }
        }

        private void PersistBans()
        {
            try
            {
                // Rewrites the whole file from the in-memory set. Write failures are ignored, so
                // the set stays authoritative for this run.
                if (blockFile == null) return;
                string dir = Path.GetDirectoryName(blockFile);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(blockFile, Json().Serialize(new List<string>(banned)), Encoding.UTF8);
            }
            catch { }
        }

        // ---- 事件输出 ----
        // 仅下发 id + name
        private List<Dictionary<string, object>> DeviceList()
        {
            // Callers hold sync. Each entry exposes only id and name, in dictionary enumeration
            // order.
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            foreach (Device d in devices.Values)
                list.Add(new Dictionary<string, object>
                {
                    { "id", d.Id }, { "name", d.Name }
                });
            return list;
        }

        private Dictionary<string, object> DevicesEvent()
        {
            // The mode is serialized as null when no mode is set.
            return new Dictionary<string, object> { { "devices", DeviceList() }, { "mode", sessionMode } };
        }

        private void Sse(SseClient c, string evt, object data)
        {
            if (c == null) return;
            // SSE frame: an event line and one data line of JSON, ended by a blank line.
            c.Send("event: " + evt + "\ndata: " + Json().Serialize(data) + "\n\n");
        }

        private void Broadcast(string evt, object data, string exceptId)
        {
            // The frame is built once for all receivers. A failed send marks that client closed,
            // but the device stays seated until it is evicted or leaves.
            string frame = "event: " + evt + "\ndata: " + Json().Serialize(data) + "\n\n";
            foreach (Device d in devices.Values)
            {
                if (d.Id == exceptId) continue;
                if (d.Sse != null) d.Sse.Send(frame);
            }
        }

        private void Touch(string id)
        {
            Device d;
            // A null or unknown id is ignored. Ping, respond and signal keep devices alive through
            // this call.
            if (id != null && devices.TryGetValue(id, out d)) d.LastSeen = Now();
        }

        /// <summary>
        /// Milliseconds from DateTime.UtcNow ticks. Only differences between values are used.
        /// </summary>
        private static long Now() { return DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond; }

        // ============ 状态机方法（必须持 sync）============
        /// <summary>剔除心跳超时 12s 的设备，并推送 devices 事件。</summary>
        private void EvictDead()
        {
            // Ids are collected first and removed in a second pass, because removing while
            // enumerating the dictionary would throw. For example, a device last seen 13 s ago is
            // removed.
            long ts = Now();
            List<string> dead = null;
            foreach (Device d in devices.Values)
                if (ts - d.LastSeen > HeartbeatEvictMs)
                {
                    if (dead == null) dead = new List<string>();
                    dead.Add(d.Id);
                }
            if (dead != null)
            {
                foreach (string id in dead)
                {
                    Device gone;
                    if (devices.TryGetValue(id, out gone))
                    {
                        devices.Remove(id);
                        if (gone.Sse != null) gone.Sse.Close();
                    }
                }
                // 仅在席集合变空（无生存者）时清 mode
                if (devices.Count == 0) sessionMode = null;
                // The devices event goes out only when at least one device was removed.
                Broadcast("devices", DevicesEvent(), null);
            }
            // 悬挂请求 TTL 60s 到期自动作废
            if (pending != null && pending.State == "waiting" && ts - pending.Ts > ReqTtlMs) pending = null;
        }

        /// <summary>入席：创建或刷新设备，并向其余设备广播 devices 事件。</summary>
        private Dictionary<string, object> Admit(string id, string name, bool isLocal)
        {
            // Creates the device or refreshes its name and LastSeen, so a re-pair also counts as a
            // heartbeat.
            Device d;
            if (!devices.TryGetValue(id, out d)) { d = new Device { Id = id }; devices[id] = d; }
            d.Name = name;
            d.LastSeen = Now();
            d.Local = isLocal || d.Local;  // 只升不降：一旦为本机就不降回外机
            // The caller is excluded from the broadcast because it receives the list in this
            // response.
            Broadcast("devices", DevicesEvent(), id);
            // peer is the first seated device other than the caller, or null when the caller is
            // alone.
            Dictionary<string, object> peer = null;
            foreach (Dictionary<string, object> e in DeviceList())
                if (Convert.ToString(e["id"]) != id) { peer = e; break; }
            return new Dictionary<string, object>
            {
                { "ok", true }, { "id", id }, { "host", d.Local },
                { "mode", sessionMode }, { "devices", DeviceList() }, { "peer", peer }
            };
        }

        /// <summary>配对判定：黑名单 → 已在席重入 → 有空席直接入席 → queue-busy
        /// → 本方悬挂请求的结果 → too-fast → 新建悬挂 waiting 请求。
        /// 返回的字典内嵌 _code 指示 HTTP 状态码。</summary>
        private Dictionary<string, object> HandlePair(string id, string name, bool isLocal)
        {
            // Example flow: with A and B seated, C posts and gets 202 with a token. A approves, so
            // the state becomes approved with victim B. When C posts again, B is removed and its
            // stream closed, and C gets 200.
            long ts = Now();
            long tb;
            // Both ban checks run before EvictDead, so a banned id changes no state.
            if (tempBan.TryGetValue(id, out tb) && tb > ts)
                return Result(403, "banned", "你已被该主机临时拒绝，请稍后再试");
            if (banned.Contains(id)) return Result(403, "banned", "你已被该主机屏蔽");
            // Runs first so that seats freed by timed-out devices count as free below.
            EvictDead();

            // 已在席的 id 直接重入
            if (devices.ContainsKey(id)) return Ok(Admit(id, name, isLocal));

            // 有空席直接入席
            if (devices.Count < MaxDevices) return Ok(Admit(id, name, isLocal));

            // A pending entry older than 60 s is dropped in any state, so an unclaimed approval or
            // rejection does not block the queue.
            if (pending != null && ts - pending.Ts > ReqTtlMs) pending = null;
            if (pending != null && pending.State == "waiting" && pending.Id != id)
                return Result(429, "queue-busy", "正在处理其他设备的连接申请，请稍后再试");

            // --- 本方已有悬挂请求：按其状态应答 ---
            if (pending != null && pending.Id == id)
            {
                if (ts - pending.Ts > ReqTtlMs) { pending = null; }
                else if (pending.State == "waiting")
                    return Accepted(new Dictionary<string, object>
                    { { "ok", true }, { "pending", true }, { "reqId", pending.ReqId }, { "token", pending.Token } });
                else if (pending.State == "approved")
                {
                    // The replacement happens here, not at approval time: the victim keeps its
                    // seat until the requester returns.
                    string v = pending.Victim;
                    pending = null;
                    Device gone;
                    if (v != null && devices.TryGetValue(v, out gone))
                    {
                        devices.Remove(v);
                        // 被替换的旧端必须关闭 SSE，使其走断线路径
                        if (gone.Sse != null) gone.Sse.Close();
                    }
                    return Ok(Admit(id, name, isLocal));
                }
                else
                {
                    // A rejected or blocked decision is reported once and then cleared. For
                    // blocked, the id is already in banned, so later attempts stop at the ban
                    // check.
                    string s = pending.State;
                    pending = null;
                    if (s == "blocked") return Result(403, "banned", "你已被该主机屏蔽");
                    return Result(409, "rejected", "对方拒绝了本次连接申请");
                }
            }

            // too-fast 冷却（6s）
            long last;
            // Example: a pending entry is created at t=0 and its rejection is read at t=3 s. A new
            // request at t=4 s gets too-fast, and one at t=6 s creates a new pending entry.
            if (lastReq.TryGetValue(id, out last) && ts - last < ReqCooldownMs)
                return Result(429, "too-fast", "申请太频繁，请几秒后再试");
            // Updated only when a new pending entry is created below.
            lastReq[id] = ts;

            string token = RandHex(8);
            pending = new PendingReq { ReqId = "r" + token, Id = id, Name = name,
                Token = token, State = "waiting", Ts = ts };
            // Sent to every seated device, so any of them may answer through /api/respond.
            Broadcast("pair-request", new Dictionary<string, object>
            { { "reqId", pending.ReqId }, { "id", id }, { "name", name } }, null);
            return Accepted(new Dictionary<string, object>
            { { "ok", true }, { "pending", true }, { "reqId", pending.ReqId }, { "token", token } });
        }

        /// <summary>在席设备就悬挂请求作出裁决（接受 / 拒绝 / 屏蔽）。</summary>
        private Dictionary<string, object> HandleRespond(string responderId, string reqId, bool approve, bool ban)
        {
            // The responder must be seated. A reqId that is stale, wrong, or already decided gets
            // no-pending.
            if (!devices.ContainsKey(responderId))
                return Result(403, "not-seated", null);
            if (pending == null || pending.ReqId != reqId || pending.State != "waiting")
                return Result(409, "no-pending", null);
            string id = pending.Id;
            if (approve)
            {
                // 被替换者：devices 中第一台非响应方
                string victim = null;
                // With two seats, this picks the device that is not the responder, so the approver
                // keeps its seat. A lone responder gives a null victim, and nothing is removed.
                foreach (string k in devices.Keys) if (k != responderId) { victim = k; break; }
                // 申请方凭 token 再次配对时才真正入席并驱逐被替换者
                pending.State = "approved";
                pending.Victim = victim;
                return Ok(new Dictionary<string, object> { { "ok", true }, { "approved", true } });
            }
            // 拒绝/屏蔽：毁约记账 + 临时拉黑
            long ts = Now();
            // Both a rejection and a block count as a strike for the requesting id.
            List<long> times;
            if (!strikes.TryGetValue(id, out times)) times = new List<long>();
            times.RemoveAll(x => ts - x > ReqWindowMs);
            times.Add(ts);
            strikes[id] = times;
            if (ban) { banned.Add(id); PersistBans(); pending.State = "blocked"; }
            else
            {
                pending.State = "rejected";
                // 窗口内被拒达 3 次：临时拉黑 600s
                if (times.Count >= ReqStrikes) { tempBan[id] = ts + TempBanMs; strikes.Remove(id); }
            }
            return Ok(new Dictionary<string, object> { { "ok", true }, { "banned", ban } });
        }

        // ---- HTTP 工具 ----
        private static Dictionary<string, object> Ok(Dictionary<string, object> body)
        {
            // Mutates and returns the same dictionary. TakeCode strips _code before the body is
            // serialized.
            body["_code"] = 200;
            return body;
        }

        private static Dictionary<string, object> Accepted(Dictionary<string, object> body)
        {
            body["_code"] = 202;
            return body;
        }

        private static Dictionary<string, object> Result(int code, string error, string hint)
        {
            Dictionary<string, object> b = new Dictionary<string, object>();
            b["ok"] = false;
            b["error"] = error;
            if (hint != null) b["hint"] = hint;
            b["_code"] = code;
            return b;
        }

        /// <summary>
        /// Removes _code so the status never appears in the JSON body. It defaults to 200 when
        /// absent or not convertible.
        /// </summary>
        private static int TakeCode(Dictionary<string, object> body)
        {
            object c;
            int code = 200;
            if (body != null && body.TryGetValue("_code", out c))
            {
                try { code = Convert.ToInt32(c); } catch { }
                body.Remove("_code");
            }
            return code;
        }

        // ============ HTTP / SSE 层 ============
        private void AcceptLoop()
        {
            // Stop closes the listener, which makes AcceptTcpClient throw, and running then ends
            // the loop. Other errors pause 50 ms to avoid a busy spin.
            while (running)
            {
                TcpClient cl = null;
                try
                {
                    cl = http.AcceptTcpClient();
                    new Thread(ClientLoop) { IsBackground = true }.Start(cl);
                }
                catch
                {
                    if (!running) break;
                    try { if (cl != null) cl.Close(); } catch { }
                    Thread.Sleep(50);
                }
            }
        }

        private void ClientLoop(object state)
        {
            TcpClient client = (TcpClient)state;
            NetworkStream ns = null;
            // The event stream keeps the socket after this method returns, so the finally block
            // must not close it once it has been handed off.
            bool handedOff = false;
            try
            {
                client.NoDelay = true;
                ns = client.GetStream();
                Req r = ReadRequest(client, ns);
                if (r == null) return;
                if (r.Path == "/api/events") { handedOff = true; HandleEvents(r, client, ns); return; }
                // One request per connection: every response says Connection: close, and the
                // socket is closed afterwards.
                Handle(r, ns);
            }
            catch { }
            finally
            {
                if (!handedOff)
                {
                    try { if (ns != null) ns.Close(); } catch { }
                    try { client.Close(); } catch { }
                }
            }
        }

        // 读一行；严格限长防止头爆炸
        private static string ReadLine(NetworkStream ns)
        {
            // Reads byte by byte so no body bytes are pulled into a buffer; ReadExact then reads
            // the body from the same stream. A trailing CR is stripped.
            MemoryStream ms = new MemoryStream();
            while (true)
            {
                int b = ns.ReadByte();
                if (b < 0) { return ms.Length > 0 ? Encoding.UTF8.GetString(ms.ToArray()) : null; }
                if (b == 0x0A)
                {
                    byte[] raw = ms.ToArray();
                    int lim = raw.Length;
                    if (lim > 0 && raw[lim - 1] == 0x0D) lim--;
                    return Encoding.UTF8.GetString(raw, 0, lim);
                }
                ms.WriteByte((byte)b);
                // A line over 16384 bytes returns null. That ends the header loop in ReadRequest,
                // or drops the request when it is the first line.
                if (ms.Length > 16384) return null;
            }
        }

        private static byte[] ReadExact(NetworkStream ns, int count)
        {
            byte[] buf = new byte[count];
            int off = 0;
            // Read may return fewer bytes than asked, so it loops. If the peer closes early, the
            // array is shortened: Content-Length 100 with only 60 sent gives 60 bytes.
            while (off < count)
            {
                int n = ns.Read(buf, off, count - off);
                if (n <= 0) break;
                off += n;
            }
            if (off != count) Array.Resize(ref buf, off);
            return buf;
        }

        private Req ReadRequest(TcpClient client, NetworkStream ns)
        {
            // Reads stalled for 20 s throw, and ClientLoop catches the exception and closes the
            // connection.
            client.ReceiveTimeout = 20000;
            string first = ReadLine(ns);
            if (string.IsNullOrEmpty(first)) return null;
            // For "POST /api/pair?x=1 HTTP/1.1", Method is POST, the path is "/api/pair" and the
            // query is "x=1".
            string[] parts = first.Split(' ');
            if (parts.Length < 2) return null;
            Req r = new Req();
            r.Method = parts[0].ToUpperInvariant();
            string target = parts[1];
            int q = target.IndexOf('?');
            string rawPath = q >= 0 ? target.Substring(0, q) : target;
            string rawQuery = q >= 0 ? target.Substring(q + 1) : "";
            // Percent escapes in the path are decoded. A malformed escape keeps the raw path.
            try { r.Path = Uri.UnescapeDataString(rawPath); } catch { r.Path = rawPath; }
            ParseQuery(rawQuery, r.Query);

            string line;
            // Headers are read up to the blank line. A repeated header keeps its last value, and
            // lines without a name before the colon are skipped.
            while (!string.IsNullOrEmpty(line = ReadLine(ns)))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) r.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            int len = 0;
            string cl;
            // A missing or unparsable Content-Length leaves len at 0. A negative value also ends
            // up with an empty body.
            if (r.Headers.TryGetValue("Content-Length", out cl)) int.TryParse(cl, out len);
            if (len > BodyMax) { r.TooLarge = true; r.Body = new byte[0]; return r; }
            r.Body = len > 0 ? ReadExact(ns, len) : new byte[0];
            // The remote address is taken after the body is read. If it cannot be read, the
            // request is not local.
            try { r.Local = IsLocalAddress(((IPEndPoint)client.Client.RemoteEndPoint).Address); }
            catch { r.Local = false; }
            return r;
        }

        private static void ParseQuery(string q, Dictionary<string, string> into)
        {
            if (string.IsNullOrEmpty(q)) return;
            // Example: "id=ab%20c&flag" gives id="ab c" and flag="". Plus signs become spaces in
            // values only, and a repeated key keeps its last value.
            foreach (string kv in q.Split('&'))
            {
                if (kv.Length == 0) continue;
                int eq = kv.IndexOf('=');
                string k = eq >= 0 ? kv.Substring(0, eq) : kv;
                string v = eq >= 0 ? kv.Substring(eq + 1) : "";
                try { into[Uri.UnescapeDataString(k)] = Uri.UnescapeDataString(v.Replace("+", " ")); }
                catch { into[k] = v; }
            }
        }

        private static string BodyText(Req r)
        {
            if (r.Body == null || r.Body.Length == 0) return "";
            return Encoding.UTF8.GetString(r.Body);
        }

        private void Handle(Req r, NetworkStream ns)
        {
            string path = r.Path;
            // Checked before routing. The unread body is never consumed, because the connection is
            // closed after the reply.
            if (r.TooLarge) { SendJson(ns, 400, new Dictionary<string, object> { { "ok", false }, { "error", "body too large" } }); return; }

            // Routes match exact path and method. Unmatched GET and HEAD requests fall through to
            // static assets.
            if (path == "/api/info" && r.Method == "GET")
            {
                lock (sync)
                {
                    List<string> peers = new List<string>();
                    List<string> names = new List<string>();
                    // peers = 非本机设备的名字；names = 全部设备名字
                    foreach (Device d in devices.Values)
                    {
                        names.Add(d.Name);
                        // names lists every seated device, while peers leaves out those that
                        // paired over loopback.
                        if (!d.Local) peers.Add(d.Name);
                    }
                    SendJson(ns, 200, new Dictionary<string, object>
                    {
                        { "app", "lightrans" }, { "version", version }, { "name", HostName() },
                        { "port", port }, { "ips", LanIPs() }, { "devices", devices.Count },
                        { "max", MaxDevices }, { "pending", pending != null && pending.State == "waiting" ? 1 : 0 },
                        { "mode", sessionMode }, { "peers", peers }, { "names", names },
                        { "blocks", banned.Count }
                    });
                    return;
                }
            }
            // Only a seated id may set the mode. The change is broadcast to every device,
            // including the caller.
            if (path == "/api/mode" && r.Method == "POST")
            {
                Dictionary<string, object> o = ParseJson(BodyText(r));
                lock (sync)
                {
                    string id = Str(o, "id");
                    if (!devices.ContainsKey(id))
                    { SendJson(ns, 403, new Dictionary<string, object> { { "ok", false }, { "error", "not seated" } }); return; }
                    string m = Str(o, "mode");
                    if (m != "big" && m != "media" && m != "text")
                    { SendJson(ns, 400, new Dictionary<string, object> { { "ok", false }, { "error", "bad mode" } }); return; }
                    sessionMode = m;
                    Broadcast("devices", DevicesEvent(), null);
                    SendJson(ns, 200, new Dictionary<string, object> { { "ok", true }, { "mode", m } });
                }
                return;
            }
            if (path == "/api/blocks" && r.Method == "GET")
            {
                lock (sync) SendJson(ns, 200, new Dictionary<string, object>
                { { "ok", true }, { "blocks", new List<string>(banned) } });
                return;
            }
            if (path == "/api/blocks/remove" && r.Method == "POST")
            {
                // Requires a loopback caller. Lifting a ban also clears that id's pending entry
                // and cooldown so it can request at once. tempBan and strikes are left as they
                // are.
                if (!r.Local) { SendJson(ns, 403, new Dictionary<string, object> { { "ok", false }, { "error", "not local" } }); return; }
                Dictionary<string, object> o = ParseJson(BodyText(r));
                lock (sync)
                {
                    string id = Str(o, "id");
                    bool removed = banned.Remove(id);
                    if (removed) PersistBans();
                    if (removed && pending != null && pending.Id == id) pending = null;
                    if (removed) lastReq.Remove(id);
                    SendJson(ns, 200, new Dictionary<string, object> { { "ok", true }, { "removed", removed } });
                }
                return;
            }
            // Blocks this connection for about 2.5 s of listening, without holding sync.
            if (path == "/api/discover" && r.Method == "POST")
            {
                List<Dictionary<string, object>> hosts = DiscoverHosts();
                SendJson(ns, 200, new Dictionary<string, object> { { "ok", true }, { "hosts", hosts } });
                return;
            }
            if (path == "/api/pair" && r.Method == "POST")
            {
                Dictionary<string, object> o = ParseJson(BodyText(r));
                string id = Str(o, "id");
                // The id is sanitized before locking: it is cut to 40 characters, then replaced by
                // 20 random hex characters if it is empty or not ASCII alphanumeric.
                if (id.Length > 40) id = id.Substring(0, 40);
                if (!IsSafeId(id)) id = RandHex(10);
                string name = Str(o, "name");
                if (name.Length > 40) name = name.Substring(0, 40);
                // Names are cut to 40 characters, and an empty name gets a default.
                if (name.Length == 0) name = "设备";
                Dictionary<string, object> body;
                lock (sync) { body = HandlePair(id, name, r.Local); }
                SendJson(ns, TakeCode(body), body);
                return;
            }
            if (path == "/api/respond" && r.Method == "POST")
            {
                Dictionary<string, object> o = ParseJson(BodyText(r));
                Dictionary<string, object> body;
                lock (sync)
                {
                    // The responder is touched first, so answering also counts as a heartbeat.
                    Touch(Str(o, "id"));
                    body = HandleRespond(Str(o, "id"), Str(o, "reqId"),
                        Flag(o, "approve"), Flag(o, "ban"));
                }
                SendJson(ns, TakeCode(body), body);
                return;
            }
            if (path == "/api/pair-status" && r.Method == "POST")
            {
                Dictionary<string, object> o = ParseJson(BodyText(r));
                lock (sync)
                {
                    string state = "none";
                    // Id and token must both match, otherwise the state is "none". An entry past
                    // 60 s reports "expired" even before it is cleared.
                    if (pending != null && pending.Id == Str(o, "id") && pending.Token == Str(o, "token"))
                        state = Now() - pending.Ts > ReqTtlMs ? "expired" : pending.State;
                    SendJson(ns, 200, new Dictionary<string, object> { { "ok", true }, { "state", state } });
                }
                return;
            }
            if (path == "/api/ping" && r.Method == "POST")
            {
                Dictionary<string, object> o = ParseJson(BodyText(r));
                // Heartbeat: an unknown id still gets ok, but nothing changes.
                lock (sync) { Touch(Str(o, "id")); }
                SendJson(ns, 200, new Dictionary<string, object> { { "ok", true } });
                return;
            }
            if (path == "/api/leave" && r.Method == "POST")
            {
                Dictionary<string, object> o = ParseJson(BodyText(r));
                lock (sync)
                {
                    string callerId = Str(o, "id");
                    Device d;
                    if (devices.TryGetValue(callerId, out d))
                    {
                        devices.Remove(callerId);
                        if (d.Sse != null) d.Sse.Close();
                        // 仅当无任何生存者时清 mode；有生存者则保留。
                        if (devices.Count == 0) sessionMode = null;
                        Broadcast("devices", DevicesEvent(), null);
                    }
                    // An approved entry is kept, so the requester's next /api/pair can still
                    // complete the replacement.
                    if (pending != null && pending.Id == callerId && pending.State != "approved")
                        pending = null;
                }
                SendJson(ns, 200, new Dictionary<string, object> { { "ok", true } });
                return;
            }
            if (path == "/api/signal" && r.Method == "POST")
            {
                Dictionary<string, object> o = ParseJson(BodyText(r));
                string from = Str(o, "from");
                lock (sync)
                {
                    // Order matters: the sender must be seated, is touched, and has this attempt
                    // counted before the destination is checked. Calls to an offline peer
                    // therefore also use up the rate budget.
                    if (!devices.ContainsKey(from))
                    { SendJson(ns, 403, new Dictionary<string, object> { { "ok", false }, { "error", "not seated" } }); return; }
                    Touch(from);
                    long ts = Now();
                    List<long> hits;
                    if (!signalHits.TryGetValue(from, out hits)) hits = new List<long>();
                    hits.RemoveAll(x => ts - x > SignalWindowMs);
                    hits.Add(ts);
                    signalHits[from] = hits;
                    // Example: 200 calls within 10 s are accepted and the 201st gets 429.
                    // Timestamps older than 10 s are pruned first.
                    if (hits.Count > SignalMax)
                    { SendJson(ns, 429, new Dictionary<string, object> { { "ok", false }, { "error", "flood" } }); return; }
                    Device dest;
                    if (!devices.TryGetValue(Str(o, "to"), out dest))
                    { SendJson(ns, 404, new Dictionary<string, object> { { "ok", false }, { "error", "peer offline" } }); return; }
                    // data 缺失即发 null（from 必为在席 id）
                    string frame = "event: signal\ndata: " + Json().Serialize(new Dictionary<string, object>
                    { { "from", o.ContainsKey("from") ? o["from"] : null }, { "data", o.ContainsKey("data") ? o["data"] : null } }) + "\n\n";
                    bool delivered = false;
                    // If there is no live stream or the send fails, the stream reference is
                    // dropped and the frame is queued for the next connect. Beyond 20 queued
                    // frames new ones are discarded, and the sender still gets ok.
                    if (dest.Sse != null && !dest.Sse.Closed) delivered = dest.Sse.Send(frame);
                    if (!delivered)
                    {
                        dest.Sse = null;
                        if (dest.Pending.Count < 20) dest.Pending.Add(frame);
                    }
                    SendJson(ns, 200, new Dictionary<string, object> { { "ok", true } });
                }
                return;
            }
            if (path == "/api/hotspot/open" && r.Method == "POST")
            {
                // Requires a loopback caller. The reply adds this machine's LAN IPs and port to
                // the hotspot result.
                if (!r.Local) { SendJson(ns, 403, new Dictionary<string, object> { { "ok", false }, { "error", "not local" } }); return; }
                Dictionary<string, object> resp = OpenHotspot();
                resp["ips"] = LanIPs();
                resp["port"] = port;
                SendJson(ns, 200, resp);
                return;
            }
            if (r.Method != "GET" && r.Method != "HEAD") { SendText(ns, 405, "Method Not Allowed"); return; }
            ServeStatic(r, ns);
        }

        // id 仅允许 ASCII 字母与数字
        private static bool IsSafeId(string id)
        {
            // Accepts only non-empty ids made of ASCII letters and digits.
            if (string.IsNullOrEmpty(id)) return false;
            foreach (char c in id)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))) return false;
            return true;
        }

        // ============ SSE 长连接 ============
        private void HandleEvents(Req r, TcpClient client, NetworkStream ns)
        {
            string id;
            // The id comes from the query string, for example /api/events?id=abc, and must be
            // seated.
            r.Query.TryGetValue("id", out id);
            Device d = null;
            SseClient sse;
            lock (sync)
            {
                if (id != null) devices.TryGetValue(id, out d);
                if (d == null)
                {
                    SendJson(ns, 404, new Dictionary<string, object> { { "ok", false }, { "error", "not paired" } });
                    try { client.Close(); } catch { }
                    return;
                }
                // A new stream replaces the old one, and closing the old one makes its heartbeat
                // thread stop.
                sse = new SseClient(client, ns);
                // 替换并关闭旧引用
                if (d.Sse != null) d.Sse.Close();
                d.Sse = sse;
                d.LastSeen = Now();
                // No Content-Length is sent. The response is the open-ended event stream that
                // lasts until either side closes.
                string hdr = "HTTP/1.1 200 OK\r\n" +
                    "Content-Type: text/event-stream; charset=utf-8\r\n" +
                    "Cache-Control: no-cache\r\n" +
                    "Connection: keep-alive\r\n\r\n";
                try
                {
                    byte[] hb = Encoding.ASCII.GetBytes(hdr);
                    ns.Write(hb, 0, hb.Length);
                    ns.Flush();
                }
                catch { sse.Close(); return; }
                // The initial devices snapshot and the queued signal frames are sent while still
                // holding sync, so no broadcast can slip in ahead of them.
                Sse(sse, "devices", DevicesEvent());
                if (d.Pending.Count > 0)
                {
                    foreach (string f in d.Pending) sse.Send(f);
                    d.Pending.Clear();
                }
            }
            // 心跳 20s
            new Thread(delegate()
            {
                // Every 20 s a ": ping" comment line goes out. It stops when the device is gone,
                // the stream is replaced or closed, or a send fails. It does not update LastSeen,
                // so staying seated still depends on client pings.
                while (running)
                {
                    Thread.Sleep(20000);
                    lock (sync)
                    {
                        Device de;
                        if (!devices.TryGetValue(id, out de)) break;
                        if (de.Sse != sse || sse.Closed) break;
                        if (!de.Sse.Send(": ping\n\n")) break;
                    }
                }
            }) { IsBackground = true }.Start();
        }

        // ============ 静态资源 ============
        private void ServeStatic(Req r, NetworkStream ns)
        {
            string p = r.Path;
            // "/" maps to "/index.html". Any path containing ".." is refused before the assets
            // provider is called.
            if (p == "/" || p.Length == 0) p = "/index.html";
            if (p.IndexOf("..") >= 0) { SendText(ns, 403, "Forbidden"); return; }
            // 经提供者取字节
            byte[] data = assets != null ? assets(p) : null;
            if (data == null) { SendText(ns, 404, "Not Found"); return; }
            string mime = Mime(p);
            string head = "HTTP/1.1 200 OK\r\nContent-Type: " + mime + "\r\nContent-Length: " + data.Length +
                "\r\nCache-Control: no-cache\r\nConnection: close\r\n\r\n";
            try
            {
                byte[] hb = Encoding.ASCII.GetBytes(head);
                ns.Write(hb, 0, hb.Length);
                // HEAD gets the same headers, including the real Content-Length, but no body.
                if (r.Method != "HEAD") ns.Write(data, 0, data.Length);
                ns.Flush();
            }
            catch { }
        }

        private static string Mime(string p)
        {
            // Extensions are matched case-insensitively, and unknown ones are served as
            // octet-stream.
            string ext = Path.GetExtension(p).ToLowerInvariant();
            switch (ext)
            {
                case ".html": return "text/html; charset=utf-8";
                case ".js": return "text/javascript; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".json": return "application/json; charset=utf-8";
                case ".svg": return "image/svg+xml";
                case ".png": return "image/png";
                case ".ico": return "image/x-icon";
                default: return "application/octet-stream";
            }
        }

        // ---- 发送工具 ----
        private static void SendJson(NetworkStream ns, int code, object obj)
        {
            // Content-Length is the UTF-8 byte count, not the character count. Write errors are
            // ignored because the connection is closed afterwards anyway.
            byte[] body = Encoding.UTF8.GetBytes(Json().Serialize(obj));
            string statusText;
            switch (code)
            {
                case 200: statusText = "OK"; break;
                case 202: statusText = "Accepted"; break;
                case 400: statusText = "Bad Request"; break;
                case 403: statusText = "Forbidden"; break;
                case 404: statusText = "Not Found"; break;
                case 405: statusText = "Method Not Allowed"; break;
                case 409: statusText = "Conflict"; break;
                case 429: statusText = "Too Many Requests"; break;
                default: statusText = "Error"; break;
            }
            string head = "HTTP/1.1 " + code + " " + statusText + "\r\n" +
                "Content-Type: application/json; charset=utf-8\r\n" +
                "Content-Length: " + body.Length + "\r\nCache-Control: no-cache\r\nConnection: close\r\n\r\n";
            try
            {
                byte[] hb = Encoding.ASCII.GetBytes(head);
                ns.Write(hb, 0, hb.Length);
                ns.Write(body, 0, body.Length);
                ns.Flush();
            }
            catch { }
        }

        private static void SendText(NetworkStream ns, int code, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            // The reason phrase is "Error" for every status code sent this way.
            string head = "HTTP/1.1 " + code + " Error\r\n" +
                "Content-Type: text/plain; charset=utf-8\r\n" +
                "Content-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
            try
            {
                byte[] hb = Encoding.ASCII.GetBytes(head);
                ns.Write(hb, 0, hb.Length);
                ns.Write(body, 0, body.Length);
                ns.Flush();
            }
            catch { }
        }

        // ============ 保活 ============
        private void Housekeep(object state)
        {
            // Runs every 2 s on a timer thread, so it takes sync like the request handlers do.
            lock (sync)
            {
                EvictDead();
                long ts = Now();
                // 清理已过期的临时拉黑（10 分钟）
                List<string> expired = null;
                // Expired keys are collected first and removed afterwards, because the dictionary
                // cannot change while it is being enumerated.
                foreach (KeyValuePair<string, long> kv in tempBan)
                    if (kv.Value <= ts)
                    {
                        if (expired == null) expired = new List<string>();
                        expired.Add(kv.Key);
                    }
                if (expired != null)
                    foreach (string id in expired) tempBan.Remove(id);
            }
        }

        // ============ 同端口 UDP 广播发现 ============
        private void StartDiscovery()
        {
            try
            {
                // ReuseAddress 必须在 Bind 之前设置：UdpClient(port) 构造器会立刻 Bind，
                // 因此先用无参构造器 + 预设选项再 Bind。
                UdpClient udp = new UdpClient();
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
                udp.EnableBroadcast = true;
                discovery = udp;
                new Thread(delegate()
                {
                    // Only a probe that equals "LTWHO" after trimming gets an answer, sent back
                    // unicast to the sender's endpoint. Stop closes the socket, and the blocked
                    // Receive then throws and ends the loop.
                    IPEndPoint to = new IPEndPoint(IPAddress.Any, 0);
                    while (running)
                    {
                        try
                        {
                            byte[] data = udp.Receive(ref to);   // 同步阻塞接收
                            string msg = Encoding.UTF8.GetString(data).Trim();
                            if (msg != "LTWHO") continue;
                            Dictionary<string, object> ans = new Dictionary<string, object>();
                            ans["app"] = "lightrans";
                            ans["name"] = HostName();
                            ans["version"] = version;
                            ans["port"] = port;
                            ans["ips"] = LanIPs();
                            byte[] resp = Encoding.UTF8.GetBytes(Json().Serialize(ans));
                            udp.Send(resp, resp.Length, to);
                        }
                        catch { if (!running) break; }
                    }
                }) { IsBackground = true }.Start();
            }
            catch { }
        }

        // ---- 主机发现：广播后监听应答（排除本机自身）----
        private List<Dictionary<string, object>> DiscoverHosts()
        {
            // Uses a fresh socket on an ephemeral port. The 250 ms receive timeout lets the loop
            // re-check the 2.5 s deadline between replies.
            List<Dictionary<string, object>> hosts = new List<Dictionary<string, object>>();
            UdpClient u = null;
            try
            {
                u = new UdpClient();
                u.EnableBroadcast = true;
                u.Client.ReceiveTimeout = 250;
                byte[] qb = Encoding.UTF8.GetBytes("LTWHO");
                // LIGHTRANS_BROADCAST 可替换广播地址；未设置或不是地址时仍用 255.255.255.255
                IPAddress target;
                if (!IPAddress.TryParse(Environment.GetEnvironmentVariable("LIGHTRANS_BROADCAST"), out target)) target = IPAddress.Broadcast;
                u.Send(qb, qb.Length, new IPEndPoint(target, port));
                long end = Now() + 2500;   // 监听 2.5s，收集全部应答
                // This server's own discovery thread also answers the broadcast, so its reply is
                // filtered out by comparing against these addresses.
                List<string> mine = LanIPs();
                while (Now() < end)
                {
                    try
                    {
                        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] data = u.Receive(ref from);
                        Dictionary<string, object> o = ParseJson(Encoding.UTF8.GetString(data));
                        if (Str(o, "app") != "lightrans") continue;
                        // Replies with a missing, zero or non-integer port are skipped.
                        long cport = Num(o, "port");
                        if (cport <= 0) continue;
                        // 排除"本机自身"：同端口且应答中的 IP 落在自己接口里
                        bool self = false;
                        if (cport == port)
                        {
                            object ipo;
                            if (o.TryGetValue("ips", out ipo) && ipo is System.Collections.IList)
                                foreach (object x in (System.Collections.IList)ipo)
                                    if (mine.Contains(Convert.ToString(x))) { self = true; break; }
                        }
                        if (self) continue;
                        // Duplicate replies from the same source address and port are kept once.
                        string key = from.Address + ":" + cport;
                        bool dup = false;
                        foreach (Dictionary<string, object> h in hosts)
                            if (Convert.ToString(h["address"]) + ":" + Convert.ToString(h["port"]) == key)
                            { dup = true; break; }
                        if (dup) continue;
                        string hname = Str(o, "name");
                        Dictionary<string, object> host = new Dictionary<string, object>();
                        host["address"] = from.Address.ToString();
                        host["port"] = cport;
                        // The name falls back to the sender's address when the reply has none.
                        host["name"] = hname.Length > 0 ? hname : from.Address.ToString();
                        host["version"] = Str(o, "version");
                        hosts.Add(host);
                    }
                    catch (SocketException) { }   // 超时正常
                    catch { }
                }
            }
            catch { }
            finally { try { if (u != null) u.Close(); } catch { } }
            return hosts;
        }

        // ============ 热点（Windows 系统 API）============
        private Dictionary<string, object> OpenHotspot()
        {
            // Any non-Windows platform gets a hint to turn the hotspot on by hand.
            if (!Environment.OSVersion.Platform.Equals(PlatformID.Win32NT))
                return new Dictionary<string, object> { { "ok", false }, { "hint", "请在系统设置中手动开启热点" } };
            // The script prints 'already-on', 'ok' or 'fail', polling the asynchronous start every
            // 250 ms for up to 12 s.
            string script =
                "$ErrorActionPreference='Stop';" +
                "try {" +
                "[Windows.Networking.NetworkOperators.NetworkOperatorTetheringManager,Windows.Networking.NetworkOperators,ContentType=WindowsRuntime] | Out-Null;" +
                "$p=[Windows.Networking.Connectivity.NetworkInformation]::GetInternetConnectionProfile();" +
                "$m=[Windows.Networking.NetworkOperators.NetworkOperatorTetheringManager]::CreateFromConnectionProfile($p);" +
                "if($m.TetheringOperationalState -eq 1){ 'already-on' } else {" +
                "$op=$m.StartTetheringAsync();$deadline=(Get-Date).AddSeconds(12);" +
                "while($op.Status -eq 0 -and (Get-Date) -lt $deadline){ Start-Sleep -Milliseconds 250 };" +
                "if($op.Status -eq 1){'ok'}else{'fail'}}" +
                "} catch { 'fail' }";
            try
            {
                // Double quotes inside the script are backslash-escaped so the whole script stays
                // one -Command argument.
                System.Diagnostics.Process p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "powershell", "-NoProfile -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
                using (p)
                {
                    // ReadToEnd returns only when the process closes its output. The 15 s wait and
                    // kill then apply to a process that is still running.
                    string outp = p.StandardOutput.ReadToEnd();
                    if (!p.WaitForExit(15000)) { try { p.Kill(); } catch { } }
                    string trimmed = (outp ?? "").Trim();
                    if (trimmed == "ok" || trimmed == "already-on")
                        return new Dictionary<string, object> { { "ok", true }, { "hint", trimmed == "ok" ? "热点已开启" : "热点已在运行" } };
                }
            }
            catch { }
            // Reached when the script fails or prints anything other than ok or already-on. The
            // settings page is opened and ok is always false.
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:network-mobilehotspot")
                { UseShellExecute = true });
            }
            catch { }
            return new Dictionary<string, object> { { "ok", false }, { "hint", "正在打开系统热点设置页，请手动开启" } };
        }
    }
}
