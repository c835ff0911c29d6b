using System.IO;
using System.Linq;
using Xunit;

namespace UCH.Tests
{
    /// <summary>
    /// The program with the hub stand-in attached; each test unplugs its hub at the end.
    /// </summary>
    public class HubTests : NamesFileSetAside
    {
        /// <summary>
        /// The lines seen once the program has found serial 0001 and opened it; the tests wait for
        /// them before clicking anything.
        /// </summary>
        static readonly string[] Connected = { "labelinfo: Discovered Device:0001 (blue)", "labelstatus: Connected" };

        /// <summary>
        /// The six port check boxes as shown when all are enabled and in the given state.
        /// </summary>
        static string[] AllPorts(string state)
        {
            // For "off" this gives "USB1: USB 1 [off]" through "USB6: USB 6 [off]". Show matches
            // whole lines, so these match only when no " (disabled)" follows them.
            return Enumerable.Range(1, 6).Select(port => "USB" + port + ": USB " + port + " [" + state + "]").ToArray();
        }

        /// <summary>
        /// Waits for the hub to switch all six ports to the value, in port order.
        /// </summary>
        static int SwitchedAll(Running hub, char value, int from)
        {
            // Each WaitFor returns the end of its match, and the next one searches from there, so
            // port 2's reply must come after port 1's. The same holds for each later port.
            for (var port = 1; port <= 6; port++)
            {
                from = hub.WaitFor("U" + port + ":" + value + " -> UCH_OK", from);
            }
            return from;
        }

        [Fact]
        public void DiscoversAndConnects()
        {
            using (var hub = Running.Hub("0001 5.02 101100"))
            using (var program = Running.Program())
            {
                program.Show("labelinfo: Discovered Device:0001 (blue)", "seriallabel: Serial ID:0001", "labelstatus: Connected", "statusimage: NSStatusAvailable",
                    "USB1: USB 1 [on]", "USB2: USB 2 [off]", "USB3: USB 3 [on]", "USB4: USB 4 [on]", "USB5: USB 5 [off]", "USB6: USB 6 [off]", "firmwarelabel: Firmware:1.0");
            }
            // A lost firmware reply leaves the firmware unshown, and the hub is still polled.
            using (var hub = Running.Hub("0001"))
            {
                // The drop is typed before the program starts, so the hub loses its reply to the
                // first PV it gets.
                hub.Type("drop PV");
                using (var program = Running.Program())
                {
                    program.Show("labelstatus: Connected", "firmwarelabel: ", "labelreceived: Received: 1");
                }
            }
            // A hub's link left behind with nothing at its end cannot be opened; the program stays up.
            File.CreateSymbolicLink("/dev/ttyUSB.UCH-0002", "/dev/ttyUSB.UCH-gone");
            // The finally removes the hand-made link even when an assertion fails, so it is not
            // left in /dev for later tests.
            try
            {
                using (var program = Running.Program())
                {
                    program.Show("labelinfo: Discovered Device:0002 (blue)", "labelstatus: Disconnected");
                    // Ending the program's input lets it shut down, and exit code 0 shows the
                    // failed open did not end it early.
                    Assert.Equal(0, program.Close());
                }
            }
            finally
            {
                File.Delete("/dev/ttyUSB.UCH-0002");
            }
        }

        [Fact]
        public void MonitorsVoltageAndCounts()
        {
            // With no PORTS argument the hub starts with all six ports on. Show types show again
            // and again, so the counts only need to read 3 together in one of those shows.
            using (var hub = Running.Hub("0001 5.02"))
            using (var program = Running.Program())
            {
                program.Show("labelvoltage: USB Vbus [Normal] 5.02V", "labeltransmit: Sent: 3", "labelreceived: Received: 3");
                // A lost status reply counts as one failure, and polling goes on.
                hub.Type("drop PA");
                program.Show("labelfail: Failed: 1");
            }
            // Vbus 4.2 gives the warning label, which is spelt "VBus" where the normal one has
            // "Vbus". Show compares the text exactly.
            using (var hub = Running.Hub("0001 4.2"))
            using (var program = Running.Program())
            {
                program.Show("labelvoltage: USB VBus [Warning] 4.2V");
            }
        }

        [Fact]
        public void ShowsUnplugging()
        {
            using (var hub = Running.Hub("0001"))
            using (var program = Running.Program())
            {
                program.Show(Connected);
                // Unplugging the hub ends its input, so it deletes its link and exits with 0. The
                // ports then keep their last state but are shown disabled.
                Assert.Equal(0, hub.Close());
                program.Show("labelfail: Failed: 6", "labelstatus: Disconnected", "statusimage: NSStatusUnavailable", "labelvoltage: -",
                    "USB1: USB 1 [on] (disabled)", "USB6: USB 6 [on] (disabled)");
            }
        }

        [Fact]
        public void SwitchesOnePort()
        {
            using (var hub = Running.Hub("0001 5.02 101100"))
            using (var program = Running.Program())
            {
                program.Show(Connected);
                program.Type("click USB2");
                program.Type("click USB1");
                // With ports at "101100", clicking USB2 turns port 2 on (U2:1) and clicking USB1
                // turns port 1 off (U1:0). The next status reply must then read 011100, and
                // chaining the positions makes the three appear in that order.
                var at = hub.WaitFor("U2:1 -> UCH_OK");
                at = hub.WaitFor("U1:0 -> UCH_OK", at);
                hub.WaitFor("PA -> UCH:5.02:011100", at);
            }
        }

        [Fact]
        public void SwitchesAllPorts()
        {
            using (var hub = Running.Hub("0001 5.02 101100"))
            using (var program = Running.Program())
            {
                program.Show(Connected);
                program.Type("click usboff");
                program.WaitFor("alert: USB Ports shutdown: This action shuts down all USB ports");
                var at = SwitchedAll(hub, '0', 0);
                program.Show(AllPorts("off"));
                program.Type("click usbon");
                at = SwitchedAll(hub, '1', at);
                program.Show(AllPorts("on"));
                // The shutdown alert was already printed by the usboff click, so searching from
                // here counts only the alerts of the recycle click.
                var mark = program.Output.Length;
                program.Type("click usbrecycle");
                var alert = program.WaitFor("alert: USB Ports Recycle: This action will recycle all USB ports", mark);
                // Recycling shows its own alert, then the shutdown alert, then the enable alert,
                // and each wait starts where the one before ended.
                alert = program.WaitFor("alert: USB Ports shutdown: ", alert);
                program.WaitFor("alert: USB Ports enable: ", alert);
                // The inner call waits for six U?:0 replies after the usbon switching ends, and
                // the outer call waits for six U?:1 replies after those.
                SwitchedAll(hub, '1', SwitchedAll(hub, '0', at));
            }
        }

        [Fact]
        public void SwitchesTheLed()
        {
            using (var hub = Running.Hub("0001"))
            using (var program = Running.Program())
            {
                program.Show(Connected);
                program.Type("click ledcheck");
                program.Type("click ledcheck");
                // The inner WaitFor runs first and returns the end of PL:1, so PL:0 must follow
                // it. The first click turns the LED on and the second turns it off.
                hub.WaitFor("PL:0 -> UCH_OK", hub.WaitFor("PL:1 -> UCH_OK"));
            }
        }

        [Fact]
        public void StoresTheStartupConfig()
        {
            using (var hub = Running.Hub("0001"))
            using (var program = Running.Program())
            {
                program.Show(Connected);
                // Both startup check boxes start off, so these clicks mark ports 1 and 3, and
                // saving sends PE:101000.
                program.Type("click sel_p1");
                program.Type("click sel_p3");
                program.Type("click sel_save");
                hub.WaitFor("PE:101000 -> UCH_OK");
                program.WaitFor("alert: Power startup config stored in memory: USB Control Hub");
            }
        }
    }
}
