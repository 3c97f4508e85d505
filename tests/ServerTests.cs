/*
 * Covers the server's faces other than pairing: the /api/info summary, the embedded pages with
 * their method and path rules, the hotspot endpoint when it cannot open a hotspot itself, and UDP
 * discovery in both directions. The discovery tests use the Host's port number for UDP as well.
 * The second one sends the broadcast to loopback through an environment variable, so a fake second
 * host can answer from 127.0.0.2.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Lightrans.Tests
{
    public class ServerTests
    {
        [Fact]
        public void Info_DescribesTheHostAndItsSeats()
        {
            using (Host h = new Host())
            {
                h.Pair("a1");
                Dictionary<string, object> info = h.Call("GET", "/api/info", null).Json;
                Assert.Equal("lightrans", info["app"]);
                Assert.Equal("2.6.3", info["version"]);
                Assert.Equal(Environment.MachineName, info["name"]);
                // JavaScriptSerializer gives whole numbers as int, so they compare with h.Port
                // directly.
                Assert.Equal(h.Port, info["port"]);
                Assert.IsAssignableFrom<IList>(info["ips"]);
                Assert.Equal(1, info["devices"]);
                // A maximum of 2 matches the two seats the pairing tests fill.
                Assert.Equal(2, info["max"]);
                Assert.Equal(0, info["pending"]);
                // Mode stays null until a device posts one to /api/mode.
                Assert.Null(info["mode"]);
                // A device on this machine is seated but is no peer.
                Assert.Empty((IList)info["peers"]);
                Assert.Equal(new object[] { "名a1" }, info["names"]);
                // Here blocks is a count; /api/blocks returns the list itself.
                Assert.Equal(0, info["blocks"]);
            }
        }

        [Fact]
        public void Pages_AreServedFromTheEmbeddedAssets()
        {
            using (Host h = new Host())
            {
                Reply root = h.Call("GET", "/", null);
                Assert.Equal(200, root.Code);
                Assert.Contains("text/html", root.Head);
                Assert.Contains("/api/pair", root.Text);
                // The root path serves the same page as /home.html.
                Assert.Equal(root.Text, h.Call("GET", "/home.html", null).Text);
                Reply head = h.Call("HEAD", "/home.html", null);
                Assert.Equal(200, head.Code);
                // HEAD returns the headers of the page without its body.
                Assert.Equal("", head.Text);
                Assert.Equal(404, h.Call("GET", "/missing.html", null).Code);
                // A path climbing out with .. is refused with 403 rather than reported missing.
                Assert.Equal(403, h.Call("GET", "/../home.html", null).Code);
                // A method the page handler does not take gives 405.
                Assert.Equal(405, h.Call("PUT", "/home.html", null).Code);
            }
        }

        [Fact]
        public void Hotspot_OffWindows_GivesTheHostItsHintAndTheAddresses()
        {
            using (Host h = new Host())
            {
                // A caller from the LAN is refused before any hotspot work.
                Assert.Equal(403, h.PostFromLan("/api/hotspot/open", null).Code);
                Dictionary<string, object> r = h.Post("/api/hotspot/open", null).Json;
                // The host gets ok false with a hint, plus the addresses and port to share by
                // hand.
                Assert.Equal(false, r["ok"]);
                Assert.Equal("请在系统设置中手动开启热点", r["hint"]);
                Assert.IsAssignableFrom<IList>(r["ips"]);
                Assert.Equal(h.Port, r["port"]);
            }
        }

        [Fact]
        public void Discovery_AnswersLtwhoAndNothingElse()
        {
            using (Host h = new Host())
            using (UdpClient u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // 3 s is the longest wait for the answer to LTWHO.
                u.Client.ReceiveTimeout = 3000;
                // Discovery listens for UDP on the same number as the HTTP port.
                IPEndPoint to = new IPEndPoint(IPAddress.Loopback, h.Port), from = null;
                u.Send(Encoding.UTF8.GetBytes("hello"), 5, to);
                u.Send(Encoding.UTF8.GetBytes("LTWHO"), 5, to);
                Dictionary<string, object> a = Host.Parse(Encoding.UTF8.GetString(u.Receive(ref from)));
                Assert.Equal("lightrans", a["app"]);
                Assert.Equal(Environment.MachineName, a["name"]);
                Assert.Equal("2.6.3", a["version"]);
                Assert.Equal(h.Port, a["port"]);
                Assert.IsAssignableFrom<IList>(a["ips"]);
                // "hello" went first, so one answer alone means it was not answered.
                u.Client.ReceiveTimeout = 500;
                // The receive timeout surfaces as a SocketException.
                Assert.Throws<SocketException>(() => u.Receive(ref from));
            }
        }

        [Fact]
        public void Discover_ListsOtherHostsButNotItself()
        {
            // Sends the discovery broadcast to loopback, where the listener below can hear it.
            Environment.SetEnvironmentVariable("LIGHTRANS_BROADCAST", "127.255.255.255");
            using (Host h = new Host())
            using (UdpClient listen = new UdpClient())
            using (UdpClient other = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
            {
                // Another host on the same port, answering from another loopback address.
                listen.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // ReuseAddress lets this socket bind the port the Host already uses for UDP, so
                // both receive the broadcast.
                listen.Client.Bind(new IPEndPoint(IPAddress.Any, h.Port));
                listen.BeginReceive(delegate(IAsyncResult ar)
                {
                    IPEndPoint from = null;
                    listen.EndReceive(ar, ref from);
                    // The ips field is made up; the test expects the address taken from the
                    // packet's sender, 127.0.0.2.
                    byte[] answer = Encoding.UTF8.GetBytes("{\"app\":\"lightrans\",\"name\":\"别的主机\",\"version\":\"2.6.3\",\"port\":" + h.Port + ",\"ips\":[\"198.51.100.7\"]}");
                    other.Send(answer, answer.Length, from);
                }, null);
                // The Host also hears its own broadcast, yet only the other host is listed.
                IList hosts = (IList)h.Post("/api/discover", null).Json["hosts"];
                Dictionary<string, object> only = (Dictionary<string, object>)Assert.Single(hosts);
                Assert.Equal("127.0.0.2", only["address"]);
                Assert.Equal("别的主机", only["name"]);
                Assert.Equal(h.Port, only["port"]);
            }
        }
    }
}
