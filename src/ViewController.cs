/*
 * Controls a serial-attached device that switches six USB ports. ViewDidLoad restores saved port
 * names from a .uch file under /Users/<user name>, picks the first serial port whose name contains
 * "UCH", and starts a background thread running CheckUpdate. That thread opens the port, sends
 * "P#" as a handshake, reads the initial port states with "PA", then polls "PA" every 500 ms for
 * the bus voltage until six failures are counted. Button actions send short text commands such as
 * "U3:1" through the static CommandString, which both threads share. A semaphore keeps one
 * command-and-reply exchange on the port at a time.
 */
using System;
using System.IO.Ports;
using System.Threading;
using AppKit;
using Foundation;

namespace UCH
{
    [Register("ViewController")]
    public class ViewController : NSViewController
    {
        /// <summary>
        /// Initial count 1 makes this a mutex for the port: CommandString holds it across write and
        /// read, so a button command and a poll never interleave their lines or read each other's
        /// reply.
        /// </summary>
        static SemaphoreSlim _sem = new SemaphoreSlim(initialCount: 1);

        /// <summary>
        /// Static so the static CommandString can use it; it is shared by the main thread and the
        /// poll thread, and it stays unopened until CheckUpdate opens it, so earlier commands
        /// return "0".
        /// </summary>
        static SerialPort _serialPort;
        /// <summary>
        /// Written by the poll thread from each 'PA' reply and read inside the main-thread
        /// delegate, which the poll thread waits for before reading again.
        /// </summary>
        double voltage;//vbus
        /// <summary>
        /// cmd_count counts successful polls and is shown as both Sent and Received; cmd_failcount
        /// counts failed polls and is never reset, so it totals failures since this controller was
        /// created.
        /// </summary>
        int cmd_count = 0,cmd_failcount=0;

        /// <summary>
        /// Power state of each port, taken once from the 'PA' reply at connection; button actions
        /// and later polls do not update them.
        /// </summary>
        public bool U1 = false, U2 = false, U3 = false, U4 = false, U5 = false, U6 = false;

        [Outlet]
        NSTextField firmwarelabel { get; set; }

        [Outlet]
        NSTextField labelfail { get; set; }

        [Outlet]
        NSTextField labelinfo { get; set; }

        [Outlet]
        NSTextField labelreceived { get; set; }

        [Outlet]
        NSTextField labelstatus { get; set; }

        [Outlet]
        NSTextField labeltransmit { get; set; }

        [Outlet]
        NSTextField labelvoltage { get; set; }

        [Outlet]
        NSButton ledcheck { get; set; }

        [Outlet]
        NSTextFieldCell name_p1 { get; set; }

        [Outlet]
        NSTextFieldCell name_p2 { get; set; }

        [Outlet]
        NSTextFieldCell name_p3 { get; set; }

        [Outlet]
        NSTextFieldCell name_p4 { get; set; }

        [Outlet]
        NSTextFieldCell name_p5 { get; set; }

        [Outlet]
        NSTextFieldCell name_p6 { get; set; }

        [Outlet]
        NSButton sel_p1 { get; set; }

        [Outlet]
        NSButton sel_p2 { get; set; }

        [Outlet]
        NSButton sel_p3 { get; set; }

        [Outlet]
        NSButton sel_p4 { get; set; }

        [Outlet]
        NSButton sel_p5 { get; set; }

        [Outlet]
        NSButton sel_p6 { get; set; }

        [Outlet]
        NSTextField seriallabel { get; set; }

        [Outlet]
        NSImageView statusimage { get; set; }

        [Outlet]
        NSButton USB1 { get; set; }

        [Outlet]
        NSButton USB2 { get; set; }

        [Outlet]
        NSButton USB3 { get; set; }

        [Outlet]
        NSButton USB4 { get; set; }

        [Outlet]
        NSButton USB5 { get; set; }

        [Outlet]
        NSButton USB6 { get; set; }

        [Action("ledchk:")]
        void ledchk(NSObject sender)
        {
            // The checkbox state is sent as 'PL:1' when checked and 'PL:0' otherwise; the reply is
            // not checked.
            if (ledcheck.State == NSCellStateValue.On)
            {
                CommandString("PL:1");
            }
            else
            {
                CommandString("PL:0");
            }
        }

        [Action("name_p1_click:")]
        void name_p1_click(NSObject sender)
        {
            // Each of the six name fields saves all six names at once, so editing any one rewrites
            // the whole file.
            save_to_file();
        }

        [Action("name_p2_click:")]
        void name_p2_click(NSObject sender)
        {
            save_to_file();
        }

        [Action("name_p3_click:")]
        void name_p3_click(NSObject sender)
        {
            save_to_file();
        }

        [Action("name_p4_click:")]
        void name_p4_click(NSObject sender)
        {
            save_to_file();
        }

        [Action("name_p5_click:")]
        void name_p5_click(NSObject sender)
        {
            save_to_file();
        }

        [Action("name_p6_click:")]
        void name_p6_click(NSObject sender)
        {
            save_to_file();
        }

        [Action("sel_save:")]
        void sel_save(NSObject sender)
        {
            // Builds 'PE:' plus one digit per port in port order, 1 for a checked box and 0
            // otherwise; with ports 1 and 3 checked this sends 'PE:101000'.
            CommandString("PE:" + Convert.ToInt16(sel_p1.State == NSCellStateValue.On) + Convert.ToInt16(sel_p2.State == NSCellStateValue.On) + Convert.ToInt16(sel_p3.State == NSCellStateValue.On) + Convert.ToInt16(sel_p4.State == NSCellStateValue.On) + Convert.ToInt16(sel_p5.State == NSCellStateValue.On) + Convert.ToInt16(sel_p6.State == NSCellStateValue.On));
            // The confirmation is shown whatever CommandString returned, including "0" when the
            // device did not answer.
            NSAlert alert = new NSAlert { AlertStyle = NSAlertStyle.Informational, InformativeText = "USB Control Hub", MessageText = "Power startup config stored in memory" };
            alert.RunModal();
        }

        [Action("USB_Port1:")]
        void USB_Port1(NSObject sender)
        {
            // Sends the button's new state, e.g. 'U1:1' after it is switched on; the reply is not
            // checked, and the button keeps its new state whether or not the device answered.
            CommandString("U1:" + Convert.ToInt16(USB1.State == NSCellStateValue.On));

        }

        [Action("USB_Port2:")]
        void USB_Port2(NSObject sender)
        {
            CommandString("U2:" + Convert.ToInt16(USB2.State == NSCellStateValue.On));

        }

        [Action("USB_Port3:")]
        void USB_Port3(NSObject sender)
        {
            CommandString("U3:" + Convert.ToInt16(USB3.State == NSCellStateValue.On));

        }

        [Action("USB_Port4:")]
        void USB_Port4(NSObject sender)
        {
            CommandString("U4:" + Convert.ToInt16(USB4.State == NSCellStateValue.On));

        }

        [Action("USB_Port5:")]
        void USB_Port5(NSObject sender)
        {
            CommandString("U5:" + Convert.ToInt16(USB5.State == NSCellStateValue.On));

        }

        [Action("USB_Port6:")]
        void USB_Port6(NSObject sender)
        {
            CommandString("U6:" + Convert.ToInt16(USB6.State == NSCellStateValue.On));

        }

        [Action("usboff:")]
        void usboff(NSObject sender)
        {
            // RunModal's result is not checked, so the ports are switched off however the alert is
            // closed; every CommandString call here runs on the main thread and waits for the
            // semaphore and the reply, so the window does not respond during the sequence.
            NSAlert alert = new NSAlert { AlertStyle = NSAlertStyle.Informational, InformativeText = "This action shuts down all USB ports", MessageText = "USB Ports shutdown" };
            alert.RunModal();
            // Each command is sent before its button is cleared, one port at a time from 1 to 6,
            // and each button is set Off even when its command fails.
            CommandString("U1:0");
            USB1.State = NSCellStateValue.Off;
            CommandString("U2:0");
            USB2.State = NSCellStateValue.Off;
            CommandString("U3:0");
            USB3.State = NSCellStateValue.Off;
            CommandString("U4:0");
            USB4.State = NSCellStateValue.Off;
            CommandString("U5:0");
            USB5.State = NSCellStateValue.Off;
            CommandString("U6:0");
            USB6.State = NSCellStateValue.Off;
        }

        [Action("usbon:")]
        void usbon(NSObject sender)
        {
            // Mirrors usboff with 'Ux:1' commands and On states; this alert cannot cancel the
            // action either.
            NSAlert alert = new NSAlert { AlertStyle = NSAlertStyle.Informational, InformativeText = "This action turns on all USB ports", MessageText = "USB Ports enable" };
            alert.RunModal();
            CommandString("U1:1");
            USB1.State = NSCellStateValue.On;
            CommandString("U2:1");
            USB2.State = NSCellStateValue.On;
            CommandString("U3:1");
            USB3.State = NSCellStateValue.On;
            CommandString("U4:1");
            USB4.State = NSCellStateValue.On;
            CommandString("U5:1");
            USB5.State = NSCellStateValue.On;
            CommandString("U6:1");
            USB6.State = NSCellStateValue.On;
        }

        [Action("usbrecycle:")]
        void usbrecycle(NSObject sender)
        {
            NSAlert alert = new NSAlert { AlertStyle = NSAlertStyle.Informational, InformativeText = "This action will recycle all USB ports", MessageText = "USB Ports Recycle" };
            alert.RunModal();
            // usboff and usbon each show their own alert, so a recycle shows three alerts in turn
            // before the ports come back on.
            usboff(sender);
            // Blocks the main thread for 500 ms; because usbon then waits on its alert, the ports
            // stay off at least this long.
            Thread.Sleep(500);
            usbon(sender);
        }

        public ViewController(IntPtr handle) : base(handle)
        {
        }

        public override void ViewDidDisappear()
        {

            base.ViewDidDisappear();
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
            try
            {
                // The file holds six names separated by ':' in port order, the format save_to_file
                // writes; a missing file or fewer than six fields throws, and the empty catch
                // skips everything after it, including the button titles.
                string[] arrLine = System.IO.File.ReadAllText("/Users/" + Environment.UserName + "/.uch").Split(':');
                // An empty field keeps the text field's existing value.
                if (arrLine[0] != "")
                {
                    name_p1.StringValue = arrLine[0];
                }
                if (arrLine[1] != "")
                {
                    name_p2.StringValue = arrLine[1];
                }
                if (arrLine[2] != "")
                {
                    name_p3.StringValue = arrLine[2];
                }
                if (arrLine[3] != "")
                {
                    name_p4.StringValue = arrLine[3];
                }
                if (arrLine[4] != "")
                {
                    name_p5.StringValue = arrLine[4];
                }
                if (arrLine[5] != "")
                {
                    name_p6.StringValue = arrLine[5];
                }
                // Buttons take the names after loading, so a port whose stored name was empty
                // shows the field's existing value.
                USB1.Title = name_p1.StringValue;
                USB2.Title = name_p2.StringValue;
                USB3.Title = name_p3.StringValue;
                USB4.Title = name_p4.StringValue;
                USB5.Title = name_p5.StringValue;
                USB6.Title = name_p6.StringValue;
            }
            catch { };
            // The port is created with the baud rate and a one-second read timeout set; the name is
            // set only when a matching device is found, and the port is opened on the poll thread.
            _serialPort = new SerialPort();
            _serialPort.BaudRate = 9600;
            _serialPort.ReadTimeout = 1000;
            // The first port name containing "UCH" is used; if none matches the label ends as not
            // found, and with no ports listed at all it is left unchanged.
            foreach (var port in SerialPort.GetPortNames())
            {
                if (port.Contains("UCH"))
                {
                    _serialPort.PortName = port;
                    // The text after the first '-' and before any second one is shown as the
                    // device ID, e.g. a port named '/dev/tty.UCH-42' shows '42'.
                    labelinfo.StringValue = "Discovered Device:" + port.Split('-')[1];
                    seriallabel.StringValue = "Serial ID:" + port.Split('-')[1];
                    labelinfo.TextColor = NSColor.Blue;

                    // Opening and talking to the port happen on this thread, so ViewDidLoad
                    // returns without waiting for the device.
                    Thread watchthread = new Thread(CheckUpdate);
                    watchthread.Start();
                    // Returning stops the search, so later ports cannot overwrite the discovered
                    // label with the not-found text.
                    return;
                }
                else
                {
                    labelinfo.StringValue = "USB Control Hub not found";
                    labelinfo.TextColor = NSColor.Red;
                }
            }
        }

        public override NSObject RepresentedObject
        {
            get
            {
                return base.RepresentedObject;
            }
            set
            {
                base.RepresentedObject = value;
            }
        }

        private void CheckUpdate()
        {
            bool login = false;
            try
            {
                _serialPort.Open();
            }
            catch
            {
                // A port that is busy or cannot be opened leaves the hub disconnected.
                return;
            }
            // Any reply containing "UCH_OK" counts as success; the "0" returned on timeout or
            // error does not, and the thread then goes straight to closing the port.
            if (CommandString("P#").Contains("UCH_OK"))
            {
                login = true;
            }
            else
            {
                login = false;
            }
            if (login)
            {
                // The 'PA' reply is split on ':'; field 1 is read as the bus voltage and field 2
                // as one character per port, '1' meaning on.
                var data = CommandString("PA");
                if (data.Contains("UCH"))
                { //detected UCH
                    string[] arrLine = data.Split(':');
                    var charPower = arrLine[2].ToCharArray();
                    // InvokeOnMainThread runs the delegate on the main thread and waits for it, so
                    // the poll thread holds no semaphore while the delegate's own 'PV' command
                    // uses the port.
                    InvokeOnMainThread(delegate
                    {
                        labelstatus.StringValue = "Connected";
                        statusimage.Image = NSImage.ImageNamed("NSStatusAvailable");
                        USB1.Enabled = true;
                        USB2.Enabled = true;
                        USB3.Enabled = true;
                        USB4.Enabled = true;
                        USB5.Enabled = true;
                        USB6.Enabled = true;
                        USB1.State = NSCellStateValue.On;
                        USB2.State = NSCellStateValue.On;
                        USB3.State = NSCellStateValue.On;
                        USB4.State = NSCellStateValue.On;
                        USB5.State = NSCellStateValue.On;
                        USB1.State = NSCellStateValue.On;
                        // Only the exact character '1' means on: with power field '101100', ports
                        // 1, 3 and 4 end up On and the rest Off, and these assignments decide the
                        // final button states.
                        U1 = String.Equals(charPower[0].ToString(), "1", StringComparison.Ordinal);
                        U2 = String.Equals(charPower[1].ToString(), "1", StringComparison.Ordinal);
                        U3 = String.Equals(charPower[2].ToString(), "1", StringComparison.Ordinal);
                        U4 = String.Equals(charPower[3].ToString(), "1", StringComparison.Ordinal);
                        U5 = String.Equals(charPower[4].ToString(), "1", StringComparison.Ordinal);
                        U6 = String.Equals(charPower[5].ToString(), "1", StringComparison.Ordinal);
                        USB1.State = U1 ? NSCellStateValue.On : NSCellStateValue.Off;
                        USB2.State = U2 ? NSCellStateValue.On : NSCellStateValue.Off;
                        USB3.State = U3 ? NSCellStateValue.On : NSCellStateValue.Off;
                        USB4.State = U4 ? NSCellStateValue.On : NSCellStateValue.Off;
                        USB5.State = U5 ? NSCellStateValue.On : NSCellStateValue.Off;
                        USB6.State = U6 ? NSCellStateValue.On : NSCellStateValue.Off;

                        // This command is sent from the main-thread delegate, so the UI waits for
                        // the firmware reply, up to the semaphore and read timeouts; a reply with no
                        // ':', such as the "0" returned on error, leaves the firmware unshown.
                        string[] firmwareFields = CommandString("PV").Split(':');
                        if (firmwareFields.Length > 1)
                        {
                            firmwarelabel.StringValue = "Firmware:" + firmwareFields[1];
                        }
                    });
                }
                // Only the failure limit below clears login, so a connection that keeps answering
                // is polled for the life of the thread.
                while (login)
                {
                    try
                    {

                        // CommandString never throws; a timed-out or failed exchange returns "0",
                        // whose split has a single field, so reading field 1 below throws and
                        // lands in the catch.
                        data = CommandString("PA");
                        string[] arrLine = data.Split(':');
                        // A non-numeric voltage field also throws here and counts as a failure.
                        voltage = Convert.ToDouble(arrLine[1]);
                        InvokeOnMainThread(delegate { 
                            // Both bounds are exclusive: 5.02 reads Normal, while exactly 4.6 or
                            // 5.5 reads Warning.
                            if (voltage > 4.6 && voltage < 5.5)
                            {
                                labelvoltage.StringValue = "USB Vbus [Normal] " + voltage.ToString() + "V";
                            }
                            else
                            {
                                labelvoltage.StringValue = "USB VBus [Warning] " + voltage.ToString() + "V";
                            }
                            // Incremented on the main thread after a reply parsed, so both labels
                            // show the number of successful polls.
                            cmd_count++;
                            labelreceived.StringValue = "Received: " + cmd_count.ToString();
                            labeltransmit.StringValue = "Sent: " + cmd_count.ToString();
                            }
                        );
                    }
                    catch {
                        cmd_failcount++;
                        InvokeOnMainThread(delegate {
                            labelfail.StringValue = "Failed: " + cmd_failcount.ToString();
                        });
                        // Greater than 5 means the sixth counted failure ends polling; because the
                        // count is never reset, those six can be spread over the whole session.
                        if(cmd_failcount > 5)
                        {
                            login = false;
                            // disconnect only updates the window; the loop ends at its next check
                            // and the port is closed after it.
                            disconnect();
                        }
                    }
                    // Sets the polling period to 500 ms plus however long the command and the
                    // window update took.
                    Thread.Sleep(500);
                }
            }
            // The port is closed when the handshake fails or polling ends, so the device is free.
            _serialPort.Close();
        }

        private void disconnect()
        {
            // Marshals to the main thread because it is called from the poll thread; it disables
            // the port buttons but sends nothing to the device.
            InvokeOnMainThread(delegate {
                labelvoltage.StringValue = "-";
                labelstatus.StringValue = "Disconnected";
                statusimage.Image = NSImage.ImageNamed("NSStatusUnavailable");
                USB1.Enabled = false;
                USB2.Enabled = false;
                USB3.Enabled = false;
                USB4.Enabled = false;
                USB5.Enabled = false;
                USB6.Enabled = false;
                }
            );
        }

        private void save_to_file()
        {
            try
            {
                // Joined with ':' in port order, the format ViewDidLoad reads; names 'Disk', '',
                // 'Cam' and three empty give 'Disk::Cam:::'. A name containing ':' adds a field
                // and shifts the names after it on the next load.
                var dataset = name_p1.StringValue + ":" + name_p2.StringValue + ":" + name_p3.StringValue + ":" + name_p4.StringValue + ":" + name_p5.StringValue + ":" + name_p6.StringValue;
                // Overwrites the whole file; if writing throws, the empty catch also skips the
                // title updates below.
                System.IO.File.WriteAllText("/Users/" + Environment.UserName + "/.uch", dataset);
                // A blank name is stored empty but leaves the button title unchanged, matching
                // ViewDidLoad, which keeps a field's existing value for an empty entry.
                if (name_p1.StringValue != "")
                {
                    USB1.Title = name_p1.StringValue;
                }
                if (name_p2.StringValue != "")
                {
                    USB2.Title = name_p2.StringValue;
                }
                if (name_p3.StringValue != "")
                {
                    USB3.Title = name_p3.StringValue;
                }
                if (name_p4.StringValue != "")
                {
                    USB4.Title = name_p4.StringValue;
                }
                if (name_p5.StringValue != "")
                {
                    USB5.Title = name_p5.StringValue;
                }
                if (name_p6.StringValue != "")
                {
                    USB6.Title = name_p6.StringValue;
                }
            }
            catch { }
        }

        /// <summary>
        /// Command String
        /// </summary>
        /// <param name="command">The command send to UCH</param>
        /// <returns>Return the information</returns>
        public static String CommandString(String command)
        {
            // Tracks whether this call holds the semaphore, so finally releases only what was
            // taken and a timed-out wait releases nothing.
            bool entered = false;
            try
            {
                // If the wait times out after 1.5 s, the command is not sent and "0" is returned.
                entered = _sem.Wait(1500);
                if (!entered)
                {
                    return "0";
                }
                // Clears leftover bytes, such as a late reply to an earlier timed-out command, so
                // ReadLine returns the answer to this command.
                _serialPort.DiscardInBuffer();
                _serialPort.DiscardOutBuffer();
                // Throws if the port is not open, e.g. before CheckUpdate opened it or after it
                // closed, and the catch turns that into "0".
                _serialPort.WriteLine(command);
                // Waits up to the 1000 ms ReadTimeout for a line ending in the port's NewLine; a
                // timeout throws and also yields "0".
                return _serialPort.ReadLine();
            }
            catch
            {
                // Callers cannot tell a timeout, a closed port and a genuine reply of "0" apart,
                // since each comes back as the string "0".
                return "0";
            }
            finally
            {
                if (entered)
                {
                    _sem.Release();
                }
            }
        }

        /// <summary>
        /// Disposes each outlet's managed wrapper and sets it to null; the null checks make a
        /// second call skip outlets already released.
        /// </summary>
        void ReleaseDesignerOutlets()
        {
            if (firmwarelabel != null)
            {
                firmwarelabel.Dispose();
                firmwarelabel = null;
            }
            if (labelfail != null)
            {
                labelfail.Dispose();
                labelfail = null;
            }
            if (labelinfo != null)
            {
                labelinfo.Dispose();
                labelinfo = null;
            }
            if (labelreceived != null)
            {
                labelreceived.Dispose();
                labelreceived = null;
            }
            if (labelstatus != null)
            {
                labelstatus.Dispose();
                labelstatus = null;
            }
            if (labeltransmit != null)
            {
                labeltransmit.Dispose();
                labeltransmit = null;
            }
            if (labelvoltage != null)
            {
                labelvoltage.Dispose();
                labelvoltage = null;
            }
            if (ledcheck != null)
            {
                ledcheck.Dispose();
                ledcheck = null;
            }
            if (sel_p1 != null)
            {
                sel_p1.Dispose();
                sel_p1 = null;
            }
            if (sel_p2 != null)
            {
                sel_p2.Dispose();
                sel_p2 = null;
            }
            if (sel_p3 != null)
            {
                sel_p3.Dispose();
                sel_p3 = null;
            }
            if (sel_p4 != null)
            {
                sel_p4.Dispose();
                sel_p4 = null;
            }
            if (sel_p5 != null)
            {
                sel_p5.Dispose();
                sel_p5 = null;
            }
            if (sel_p6 != null)
            {
                sel_p6.Dispose();
                sel_p6 = null;
            }
            if (name_p1 != null)
            {
                name_p1.Dispose();
                name_p1 = null;
            }
            if (name_p2 != null)
            {
                name_p2.Dispose();
                name_p2 = null;
            }
            if (name_p3 != null)
            {
                name_p3.Dispose();
                name_p3 = null;
            }
            if (name_p4 != null)
            {
                name_p4.Dispose();
                name_p4 = null;
            }
            if (name_p5 != null)
            {
                name_p5.Dispose();
                name_p5 = null;
            }
            if (name_p6 != null)
            {
                name_p6.Dispose();
                name_p6 = null;
            }
            if (seriallabel != null)
            {
                seriallabel.Dispose();
                seriallabel = null;
            }
            if (statusimage != null)
            {
                statusimage.Dispose();
                statusimage = null;
            }
            if (USB1 != null)
            {
                USB1.Dispose();
                USB1 = null;
            }
            if (USB2 != null)
            {
                USB2.Dispose();
                USB2 = null;
            }
            if (USB3 != null)
            {
                USB3.Dispose();
                USB3 = null;
            }
            if (USB4 != null)
            {
                USB4.Dispose();
                USB4 = null;
            }
            if (USB5 != null)
            {
                USB5.Dispose();
                USB5 = null;
            }
            if (USB6 != null)
            {
                USB6.Dispose();
                USB6 = null;
            }
        }
    }
}
