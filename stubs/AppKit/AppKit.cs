// Stand-in for macOS AppKit, as Xamarin.Mac provides it: the controls and alert that UCH calls,
// holding their state for the console window host in NSApplication.
using System;
using Foundation;

namespace AppKit
{
    public enum NSCellStateValue
    {
        Off,
        On
    }

    public enum NSAlertStyle
    {
        Informational
    }

    public class NSColor : NSObject
    {
        public static readonly NSColor Blue = new NSColor("blue");
        public static readonly NSColor Red = new NSColor("red");

        internal readonly string Name;

        NSColor(string name)
        {
            Name = name;
        }
    }

    public class NSImage : NSObject
    {
        internal string Name;

        public static NSImage ImageNamed(string name)
        {
            return new NSImage { Name = name };
        }
    }

    public class NSButton : NSObject
    {
        /// <summary>
        /// A check box flips its state when clicked; a push button has none to show.
        /// </summary>
        internal bool CheckBox;

        public string Title { get; set; }

        public NSCellStateValue State { get; set; }

        public bool Enabled { get; set; }
    }

    public class NSTextFieldCell : NSObject
    {
        public string StringValue { get; set; }
    }

    public class NSTextField : NSObject
    {
        /// <summary>
        /// The field shows its cell's string, so a change through either is seen by both.
        /// </summary>
        internal readonly NSTextFieldCell Cell = new NSTextFieldCell();

        public string StringValue
        {
            get { return Cell.StringValue; }
            set { Cell.StringValue = value; }
        }

        public NSColor TextColor { get; set; }
    }

    public class NSImageView : NSObject
    {
        public NSImage Image { get; set; }
    }

    public class NSAlert : NSObject
    {
        public NSAlertStyle AlertStyle { get; set; }

        public string MessageText { get; set; }

        public string InformativeText { get; set; }

        /// <summary>
        /// Prints the alert and returns, as if its OK button was pressed.
        /// </summary>
        public void RunModal()
        {
            Console.WriteLine("alert: " + MessageText + ": " + InformativeText);
        }
    }

    public class NSViewController : NSObject
    {
        public NSViewController(IntPtr handle)
        {
        }

        public virtual NSObject RepresentedObject { get; set; }

        public virtual void ViewDidLoad()
        {
        }

        public virtual void ViewDidDisappear()
        {
        }
    }

    public class NSApplicationDelegate : NSObject
    {
        public virtual void DidFinishLaunching(NSNotification notification)
        {
        }

        public virtual void WillTerminate(NSNotification notification)
        {
        }
    }
}
