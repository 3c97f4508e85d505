/*
 * Checks the pairing rules of a server that seats two devices. The first two pair at once, and a
 * third waits until a seated device approves or rejects it. Refusals, repeat attempts, temporary
 * bans and the lasting block list each answer with their own status and error. Every test starts
 * its own Host, so seats and bans never carry over, except where a block file is reused to start a
 * second Host.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Lightrans.Tests
{
    public class PairingTests
    {
        [Fact]
        public void Pair_ApprovedThirdDeviceTakesTheSeatOfTheOtherDevice()
        {
            using (Host h = new Host())
            {
                Reply a = h.Pair("a1");
                Assert.Equal(200, a.Code);
                // The first device to pair is the one flagged as host.
                Assert.Equal(true, a.Json["host"]);
                Assert.Equal(200, h.Pair("b1").Code);
                using (Events ea = h.Listen("a1"))
                {
                    // Both seats are taken, so c1 gets 202 with a token for polling
                    // /api/pair-status and a reqId for the response.
                    Reply c = h.Pair("c1");
                    Assert.Equal(202, c.Code);
                    Assert.NotNull(c.Json["token"]);
                    Dictionary<string, object> request = ea.Next("pair-request");
                    Assert.Equal(c.Json["reqId"], request["reqId"]);
                    Assert.Equal("c1", request["id"]);
                    // The approval comes from b1, though the request event was read on a1's
                    // stream.
                    Assert.Equal(200, h.Respond("b1", c, true, false).Code);
                    Assert.Equal("approved", h.Post("/api/pair-status", new { id = "c1", token = c.Json["token"] }).Json["state"]);
                    // Pairing again after approval seats c1 and answers 200.
                    Reply again = h.Pair("c1");
                    Assert.Equal(200, again.Code);
                    Assert.Equal("c1", again.Json["id"]);
                    // a1 lost its seat: its stream ends.
                    Assert.Null(ea.Next("none"));
                }
                // Sorted, the names show that c1 took a1's seat and b1 kept its own; each carries
                // the prefix Host.Pair adds.
                Assert.Equal(new[] { "名b1", "名c1" }, ((IList)h.Call("GET", "/api/info", null).Json["names"]).Cast<string>().OrderBy(n => n));
            }
        }

        [Fact]
        public void Pair_RefusesWhatTheRulesForbid()
        {
            using (Host h = new Host())
            {
                h.Pair("a1");
                h.Pair("b1");
                // With nothing pending yet, a response to a made-up reqId gives 409.
                Assert.Equal(409, h.Post("/api/respond", new { id = "a1", reqId = "r0", approve = true }).Code);
                Reply c = h.Pair("c1");
                // While c1's request waits, a fourth device is refused with queue-busy; only the
                // error field is checked.
                Dictionary<string, object> busy = h.Pair("d1").Json;
                Assert.Equal("queue-busy", busy["error"]);
                // x9 has no seat, so it may not answer the request.
                Assert.Equal(403, h.Respond("x9", c, true, false).Code);
                Assert.Equal("waiting", h.Post("/api/pair-status", new { id = "c1", token = c.Json["token"] }).Json["state"]);
                // A wrong token reads as none rather than revealing c1's state.
                Assert.Equal("none", h.Post("/api/pair-status", new { id = "c1", token = "bad" }).Json["state"]);
                Assert.Equal(200, h.Respond("a1", c, false, false).Code);
                Assert.Equal("rejected", h.Post("/api/pair-status", new { id = "c1", token = c.Json["token"] }).Json["state"]);
                // The first pairing after a rejection answers 409 rejected, and an immediate
                // second try answers 429 too-fast.
                Reply rejected = h.Pair("c1");
                Assert.Equal(409, rejected.Code);
                Assert.Equal("rejected", rejected.Json["error"]);
                Reply tooFast = h.Pair("c1");
                Assert.Equal(429, tooFast.Code);
                Assert.Equal("too-fast", tooFast.Json["error"]);
            }
        }

        [Fact]
        public void Pair_ThreeRejectionsBanForAWhile()
        {
            using (Host h = new Host())
            {
                h.Pair("a1");
                h.Pair("b1");
                // In rounds 2 and 3 the loop below first waits 4 × 1.6 s = 6.4 s; in round 1 it
                // does not run, because i > 0 is false.
                for (int i = 0; i < 3; i++)
                {
                    // Past the 6 s cooldown, keeping the seated devices alive meanwhile.
                    for (int t = 0; i > 0 && t < 4; t++) { Thread.Sleep(1600); h.Post("/api/ping", new { id = "a1" }); h.Post("/api/ping", new { id = "b1" }); }
                    Reply c = h.Pair("c1");
                    Assert.Equal(202, c.Code);
                    h.Respond("a1", c, false, false);
                    // In rounds 1 and 2 an immediate retry gets 409; after round 3 the retry is
                    // the ban check below.
                    if (i < 2) Assert.Equal(409, h.Pair("c1").Code);
                }
                Reply banned = h.Pair("c1");
                Assert.Equal(403, banned.Code);
                Assert.Equal("banned", banned.Json["error"]);
                // The ban is temporary: it is not on the block list.
                Assert.Empty((IList)h.Call("GET", "/api/blocks", null).Json["blocks"]);
            }
        }

        [Fact]
        public void BlockList_IsKeptAcrossStartsAndCanBeLifted()
        {
            string file;
            using (Host h = new Host())
            {
                file = h.BlockFile;
                h.Pair("a1");
                h.Pair("b1");
                Reply c = h.Pair("c1");
                // With ban set, the rejection also puts c1 on the block list, and the reply says
                // banned.
                Assert.Equal(true, h.Respond("a1", c, false, true).Json["banned"]);
                Reply banned = h.Pair("c1");
                Assert.Equal(403, banned.Code);
                Assert.Equal("banned", banned.Json["error"]);
                // The ban is written to the file while the first server is still running.
                Assert.Contains("c1", File.ReadAllText(file));
            }
            // A new Host on the same file reads the list back when it starts.
            using (Host h = new Host(file))
            {
                Assert.Equal(new object[] { "c1" }, h.Call("GET", "/api/blocks", null).Json["blocks"]);
                // Only the host machine lifts a ban, not a device on the LAN.
                Assert.Equal(403, h.PostFromLan("/api/blocks/remove", new { id = "c1" }).Code);
                Assert.Equal(true, h.Post("/api/blocks/remove", new { id = "c1" }).Json["removed"]);
                // Removing an id that is not listed reports false rather than failing.
                Assert.Equal(false, h.Post("/api/blocks/remove", new { id = "zz" }).Json["removed"]);
                Assert.Equal(200, h.Pair("c1").Code);
                // Lifting the ban also rewrites the file.
                Assert.DoesNotContain("c1", File.ReadAllText(file));
            }
        }
    }
}
