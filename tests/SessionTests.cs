/*
 * Exercises what seated devices do after pairing: event streams, signals relayed between peers,
 * the shared mode, and presence through pings and leaving. A device receives events through its
 * /api/events stream. The stream opens with a devices list and then delivers anything queued for
 * that device, including signals sent before it connected.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace Lightrans.Tests
{
    public class SessionTests
    {
        [Fact]
        public void Events_NeedASeatAndDeliverWhatWasQueued()
        {
            using (Host h = new Host())
            {
                // A device without a seat gets 404 and no stream.
                using (Events none = h.Listen("x1")) Assert.Equal(404, none.Code);
                h.Pair("a1");
                h.Pair("b1");
                // b1 is not listening yet, so the signal is held for it.
                Assert.Equal(200, h.Post("/api/signal", new { from = "a1", to = "b1", data = new { text = "早" } }).Code);
                using (Events eb = h.Listen("b1"))
                {
                    // The stream opens with the current devices list, here both seated devices.
                    Assert.Equal(2, ((IList)eb.Next("devices")["devices"]).Count);
                    Dictionary<string, object> signal = eb.Next("signal");
                    Assert.Equal("a1", signal["from"]);
                    Assert.Equal("早", ((Dictionary<string, object>)signal["data"])["text"]);
                }
            }
        }

        [Fact]
        public void Signal_ReachesThePeerWithinItsLimits()
        {
            using (Host h = new Host())
            {
                h.Pair("a1");
                h.Pair("b1");
                using (Events eb = h.Listen("b1"))
                {
                    // A sender without a seat is refused, so the first signal to arrive is a1's.
                    Assert.Equal(403, h.Post("/api/signal", new { from = "zz", to = "b1", data = 0 }).Code);
                    Assert.Equal(200, h.Post("/api/signal", new { from = "a1", to = "b1", data = new { text = "你好" } }).Code);
                    Dictionary<string, object> signal = eb.Next("signal");
                    Assert.Equal("a1", signal["from"]);
                    Assert.Equal("你好", ((Dictionary<string, object>)signal["data"])["text"]);
                    // A signal to an id without a seat gives 404.
                    Assert.Equal(404, h.Post("/api/signal", new { from = "a1", to = "zz", data = 1 }).Code);
                    // Two sent so far; the 201st within 10 s is refused.
                    for (int i = 3; i <= 200; i++)
                        Assert.Equal(200, h.Post("/api/signal", new { from = "a1", to = "b1", data = i }).Code);
                    // The limit counts every accepted signal from a1: 2 earlier plus 198 from the
                    // loop makes 200, so this one is the 201st.
                    Assert.Equal(429, h.Post("/api/signal", new { from = "a1", to = "b1", data = 201 }).Code);
                }
            }
        }

        [Fact]
        public void Mode_IsBroadcastToTheSeatedDevices()
        {
            using (Host h = new Host())
            {
                h.Pair("a1");
                h.Pair("b1");
                using (Events eb = h.Listen("b1"))
                {
                    // Consumes the opening devices event, so the next one is the one the mode
                    // change causes.
                    eb.Next("devices");
                    Assert.Equal(200, h.Post("/api/mode", new { id = "a1", mode = "media" }).Code);
                    Assert.Equal("media", eb.Next("devices")["mode"]);
                }
                // An unknown mode gives 400, and a known one from a device without a seat gives
                // 403.
                Assert.Equal(400, h.Post("/api/mode", new { id = "a1", mode = "huge" }).Code);
                Assert.Equal(403, h.Post("/api/mode", new { id = "x9", mode = "big" }).Code);
            }
        }

        [Fact]
        public void Presence_SilentDevicesAreDroppedAndLeavingClearsTheSession()
        {
            using (Host h = new Host())
            {
                h.Pair("a1");
                h.Pair("b1");
                h.Post("/api/mode", new { id = "a1", mode = "big" });
                // While the timer below pings for a1 every 2 s, b1 stays silent and is dropped.
                using (Events ea = h.Listen("a1"))
                using (new Timer(delegate { h.Post("/api/ping", new { id = "a1" }); }, null, 0, 2000))
                {
                    Dictionary<string, object> devices;
                    // Reads devices events until only one device is left; the 20 s read timeout
                    // bounds the wait.
                    do devices = ea.Next("devices"); while (((IList)devices["devices"]).Count != 1);
                    Assert.Equal("a1", ((Dictionary<string, object>)((IList)devices["devices"])[0])["id"]);
                    // The mode set earlier outlives the dropped device.
                    Assert.Equal("big", devices["mode"]);
                }
                // Once a1 leaves nobody is seated, and the mode is cleared along with the session.
                Assert.Equal(200, h.Post("/api/leave", new { id = "a1" }).Code);
                Dictionary<string, object> info = h.Call("GET", "/api/info", null).Json;
                Assert.Equal(0, info["devices"]);
                Assert.Null(info["mode"]);
            }
        }
    }
}
