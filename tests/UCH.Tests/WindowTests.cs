/*
 * Runs the program with no hub attached and checks the window it starts with, how a disabled port
 * answers a click, and how port names typed in are written to the names file and read back by the
 * next run. The base class moves the user's names file away before each test and restores it
 * afterwards, and HubTests uses it too. The assembly attribute keeps tests from running at once,
 * so they never share the names file or the hub links.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UCH.Tests
{
    /// <summary>
    /// Sets the user's names file aside for each test and puts it back after it.
    /// </summary>
    public abstract class NamesFileSetAside : IDisposable
    {
        protected static readonly string NamesFile = "/Users/" + Environment.UserName + "/.uch";
        static readonly string SavedNamesFile = NamesFile + ".saved-by-tests";

        protected NamesFileSetAside()
        {
            // Creates the names file's folder if it is missing, so the program can write the file
            // there.
            Directory.CreateDirectory(Path.GetDirectoryName(NamesFile));
            if (File.Exists(NamesFile))
            {
                // The overwrite flag replaces a saved copy that is already there.
                File.Move(NamesFile, SavedNamesFile, true);
            }
        }

        public void Dispose()
        {
            // File.Delete does nothing when the file is missing, so a test that never wrote names
            // passes this step.
            File.Delete(NamesFile);
            if (File.Exists(SavedNamesFile))
            {
                // No overwrite is needed here, because the names file was deleted just above.
                File.Move(SavedNamesFile, NamesFile);
            }
        }
    }

    /// <summary>
    /// The window with no hub attached.
    /// </summary>
    public class WindowTests : NamesFileSetAside
    {
        [Fact]
        public void StartsWithoutHub()
        {
            using (var program = Running.Program())
            {
                var shown = program.Show("labelinfo: USB Control Hub not found (red)", "labelstatus: Disconnected", "statusimage: NSStatusNone",
                    "USB1: USB 1 [off] (disabled)", "USB6: USB 6 [off] (disabled)", "name_p1: USB 1", "sel_p1:  [off]", "usbon: All On", "ledcheck: LED [off]", "labelfail: Failed: 0");
                // Counts every line of one show, so any control added to or lost from the window
                // fails this.
                Assert.Equal(32, shown.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Length);
                program.Type("click USB3");
                program.WaitFor("USB3 is disabled");
                Assert.Equal(0, program.Close());
            }
        }

        [Fact]
        public void NamesPortsAndReadsTheNamesBack()
        {
            using (var program = Running.Program())
            {
                program.Type("type name_p2 Printer");
                program.Show("USB2: Printer [off] (disabled)");
                // The six names are stored joined by ':', and only port 2's name has changed.
                Assert.Equal("USB 1:Printer:USB 3:USB 4:USB 5:USB 6", File.ReadAllText(NamesFile));
                // A type command with no text sets an empty name. The file then stores an empty
                // field, while the port's label falls back to "USB 3".
                program.Type("type name_p3");
                program.Show("USB3: USB 3 [off] (disabled)", "name_p3: ");
                Assert.Equal("USB 1:Printer::USB 4:USB 5:USB 6", File.ReadAllText(NamesFile));
            }
            // The second run reads the names file the first run wrote, since the base class
            // restores the user's file only after the test.
            using (var program = Running.Program())
            {
                program.Show("USB2: Printer [off] (disabled)", "name_p2: Printer", "name_p3: USB 3");
            }
        }
    }
}
