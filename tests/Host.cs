/*
 * Starts a NativeServer on a port of its own for each test and talks to it over raw TCP. Each HTTP
 * reply becomes a Reply holding the status, the header block, the body and, for JSON replies, the
 * parsed object. Ports come from a counter shared by every Host, so hosts built at the same moment
 * by parallel tests never collide, and Dispose stops the server. The helper calls build bodies in
 * the shape the pairing endpoints read, and Respond takes the reqId from an earlier pairing reply.
 * Events holds a GET /api/events connection open and reads server-sent events line by line until
 * the named one arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace Lightrans.Tests
{
    /// <summary>A NativeServer wired as MainForm wires it, on a test port, with a fresh blocklist.json.</summary>
    internal sealed class Host : IDisposable
    {
        /// <summary>
        /// Incremented before each use, so the first Host listens on 18701; every Host in the
        /// process shares this counter.
        /// </summary>
        static int nextPort = 18700;
        static readonly object prepareGate = new object();
        public readonly int Port;
        public readonly string BlockFile;
        readonly NativeServer server;

        /// <summary>
        /// Each Host gets a new directory under the temp path, so no test sees another's block
        /// list; this constructor only names the path.
        /// </summary>
        public Host() : this(Path.Combine(Path.GetTempPath(), "lightrans-" + Guid.NewGuid().ToString("N"), "blocklist.json")) { }

        public Host(string blockFile)
        {
            // Prepare runs first, so if it fails the test ends before a port is taken or a server
            // started.
            Prepare();
            // Interlocked makes the increment atomic, so two hosts built at once on different
            // threads get different ports.
            Port = Interlocked.Increment(ref nextPort);
            BlockFile = blockFile;
            // The version passed here is what the tests later expect back from /api/info and from
            // discovery.
            server = new NativeServer(Port, "2.6.3", blockFile, WebAssets.Get);
            server.Start();
        }

        public void Dispose() { server.Stop(); }

        /// <summary>Runtime.Prepare, which the program calls once from Main: tests on several threads take turns.</summary>
        public static void Prepare()
        {
            // The lock makes concurrent callers wait their turn, and any non-null result from
            // Prepare fails the test.
            lock (prepareGate) Assert.Null(Runtime.Prepare());
        }

        public static Dictionary<string, object> Parse(string json)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
        }

        /// <summary>One raw HTTP request on 127.0.0.1, so that any method and path can be sent as is.</summary>
        public static Reply Call(int port, string method, string path, object body)
        {
            return Call("127.0.0.1", port, method, path, body);
        }

        /// <summary>The same request to an address of this machine's LAN, where the server sees a caller that is not local.</summary>
        public Reply PostFromLan(string path, object body)
        {
            // Uses the first address in the list the server reports and throws if the machine has
            // none.
            return Call(NativeServer.LanIPs()[0], Port, "POST", path, body);
        }

        static Reply Call(string address, int port, string method, string path, object body)
        {
            // A null body goes out as an empty body with Content-Length 0, which is how the GET
            // and HEAD calls are sent.
            byte[] data = Encoding.UTF8.GetBytes(body == null ? "" : new JavaScriptSerializer().Serialize(body));
            using (TcpClient c = new TcpClient(address, port))
            {
                NetworkStream ns = c.GetStream();
                // Connection: close makes the server end the stream after one reply, and ReadToEnd
                // below waits for that end.
                byte[] head = Encoding.ASCII.GetBytes(method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: " + data.Length + "\r\nConnection: close\r\n\r\n");
                ns.Write(head, 0, head.Length);
                ns.Write(data, 0, data.Length);
                string text = new StreamReader(ns, Encoding.UTF8).ReadToEnd();
                int split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                Reply r = new Reply();
                // The status is the second space-separated word of the status line: "HTTP/1.1 403
                // Forbidden" gives 403.
                r.Code = int.Parse(text.Split(' ')[1]);
                r.Head = text.Substring(0, split);
                // A HEAD reply has nothing after the blank line, so Text is "".
                r.Text = text.Substring(split + 4);
                // Only replies whose headers name application/json are parsed; for any other reply
                // Json stays null, and indexing it throws.
                r.Json = r.Head.Contains("application/json") ? Parse(r.Text) : null;
                return r;
            }
        }

        public Reply Call(string method, string path, object body) { return Call(Port, method, path, body); }

        public Reply Post(string path, object body) { return Call("POST", path, body); }

        public Reply Pair(string id) { return Post("/api/pair", new { id = id, name = "名" + id }); }

        public Reply Respond(string id, Reply request, bool approve, bool ban)
        {
            // The request must be a pairing reply that carried a reqId (the 202 case); a reply
            // without JSON throws here.
            return Post("/api/respond", new { id = id, reqId = request.Json["reqId"], approve = approve, ban = ban });
        }

        public Events Listen(string id) { return new Events(Port, id); }
    }

    internal sealed class Reply
    {
        public int Code;
        public string Head;
        public string Text;
        public Dictionary<string, object> Json;
    }

    /// <summary>An open GET /api/events stream, read one event at a time.</summary>
    internal sealed class Events : IDisposable
    {
        readonly TcpClient client;
        readonly StreamReader reader;
        public readonly int Code;

        public Events(int port, string id)
        {
            client = new TcpClient("127.0.0.1", port);
            NetworkStream ns = client.GetStream();
            // The 20 s timeout makes a read fail instead of hanging when an expected event never
            // comes.
            ns.ReadTimeout = 20000;
            byte[] head = Encoding.ASCII.GetBytes("GET /api/events?id=" + id + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
            ns.Write(head, 0, head.Length);
            reader = new StreamReader(ns, Encoding.UTF8);
            // The first line is the status line; a 404 still gives a Code here.
            Code = int.Parse(reader.ReadLine().Split(' ')[1]);
            // Skips the header lines up to the blank one, leaving the reader at the first event.
            while (reader.ReadLine().Length > 0) { }
        }

        /// <summary>The data of the next event of that name; null once the server has closed the stream.</summary>
        public Dictionary<string, object> Next(string name)
        {
            string evt = null;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Keeps the name of the latest event line, so a data line belongs to the event
                // before it and data of other events is skipped.
                if (line.StartsWith("event: ", StringComparison.Ordinal)) evt = line.Substring(7);
                else if (line.StartsWith("data: ", StringComparison.Ordinal) && evt == name) return Host.Parse(line.Substring(6));
            }
            // Reached only when the server has closed the stream.
            return null;
        }

        public void Dispose() { client.Close(); }
    }
}
