// Stand-in for macOS AppKit's NSApplication: a console window host. It loads the storyboard that
// Info.plist names, then runs the main loop on typed commands: click ID, type ID TEXT, show.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Foundation;

namespace AppKit
{
    public class NSApplication : NSObject
    {
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Set by the storyboard's delegate outlet.
        /// </summary>
        public NSApplicationDelegate Delegate { get; set; }

        /// <summary>
        /// Nothing needs setting up before Main here.
        /// </summary>
        public static void Init()
        {
        }

        public static void Main(string[] args)
        {
            NSObject.MainThread = Thread.CurrentThread;
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var plist = XDocument.Load(Path.Combine(folder, "Info.plist"));
            var storyboardName = plist.Descendants("key").First(key => key.Value == "NSMainStoryboardFile").ElementsAfterSelf().First().Value;
            var storyboard = XDocument.Load(Path.Combine(folder, storyboardName + ".storyboard"));
            var application = new NSApplication();
            var objects = new Dictionary<string, NSObject>();
            var controls = new List<string>();
            var actions = new Dictionary<string, Action>();

            // Creates each object of the storyboard under its id; the controls keep their order.
            foreach (var element in storyboard.Descendants())
            {
                var id = (string)element.Attribute("id");
                var cell = element.Elements().FirstOrDefault(child => (string)child.Attribute("key") == "cell");
                switch (element.Name.LocalName)
                {
                    case "application":
                        objects[id] = application;
                        break;
                    case "button":
                        objects[id] = new NSButton
                        {
                            CheckBox = (string)cell.Attribute("type") == "check",
                            Title = (string)cell.Attribute("title") ?? "",
                            State = (string)cell.Attribute("state") == "on" ? NSCellStateValue.On : NSCellStateValue.Off,
                            Enabled = (string)cell.Attribute("enabled") != "NO"
                        };
                        controls.Add(id);
                        break;
                    case "textField":
                        var field = new NSTextField { StringValue = (string)cell.Attribute("title") ?? "" };
                        objects[id] = field;
                        objects[(string)cell.Attribute("id")] = field.Cell;
                        controls.Add(id);
                        break;
                    case "imageView":
                        objects[id] = new NSImageView { Image = NSImage.ImageNamed((string)cell.Attribute("image")) };
                        controls.Add(id);
                        break;
                    default:
                        var customClass = (string)element.Attribute("customClass");
                        if (customClass != null)
                        {
                            var type = Assembly.GetEntryAssembly().GetTypes().First(candidate => candidate.GetCustomAttribute<RegisterAttribute>()?.Name == customClass);
                            var handleConstructor = type.GetConstructor(new[] { typeof(IntPtr) });
                            // The handle constructor gets IntPtr.Zero in this stub, whereas
                            // Xamarin.Mac passes the handle of the native object it has already
                            // created.
                            objects[id] = (NSObject)(handleConstructor != null ? handleConstructor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(type));
                        }
                        break;
                }
            }

            // Sets each outlet on its owner and binds each control's action to its target's method.
            foreach (var outlet in storyboard.Descendants("outlet"))
            {
                var owner = objects[(string)outlet.Parent.Parent.Attribute("id")];
                owner.GetType().GetProperty((string)outlet.Attribute("property"), Members | BindingFlags.IgnoreCase).SetValue(owner, objects[(string)outlet.Attribute("destination")]);
            }
            foreach (var binding in storyboard.Descendants("action"))
            {
                var controlId = (string)binding.Parent.Parent.Attribute("id");
                var target = objects[(string)binding.Attribute("target")];
                var selector = (string)binding.Attribute("selector");
                var method = target.GetType().GetMethods(Members).First(candidate => candidate.GetCustomAttribute<ActionAttribute>()?.Selector == selector);
                actions[controlId] = () => method.Invoke(target, new object[] { objects[controlId] });
            }

            var viewControllers = objects.Values.OfType<NSViewController>().ToList();
            viewControllers.ForEach(controller => controller.ViewDidLoad());
            application.Delegate?.DidFinishLaunching(new NSNotification());

            // Typed lines are queued to the main loop; end of input ends it.
            var running = true;
            new Thread(delegate ()
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var command = line;
                    MainQueue.Add(() => Run(command, objects, controls, actions));
                }
                MainQueue.Add(() => running = false);
            }) { IsBackground = true }.Start();
            while (running)
            {
                MainQueue.Take()();
            }

            viewControllers.ForEach(controller => controller.ViewDidDisappear());
            application.Delegate?.WillTerminate(new NSNotification());
            Environment.Exit(0);
        }

        /// <summary>
        /// Carries out one typed command, as a click or typing in the window would.
        /// </summary>
        static void Run(string line, Dictionary<string, NSObject> objects, List<string> controls, Dictionary<string, Action> actions)
        {
            var words = line.Split(new[] { ' ' }, 3);
            if (words[0] == "show")
            {
                foreach (var id in controls)
                {
                    Console.WriteLine(id + ": " + Describe(objects[id]));
                }
                return;
            }
            if (words[0] == "type")
            {
                ((NSTextField)objects[words[1]]).StringValue = words.Length > 2 ? words[2] : "";
            }
            else if (words[0] == "click")
            {
                var button = objects[words[1]] as NSButton;
                // A disabled button ignores the click as in AppKit, but this stub also prints a
                // line for it, which AppKit does not.
                if (button != null && !button.Enabled)
                {
                    Console.WriteLine(words[1] + " is disabled");
                    return;
                }
                if (button != null && button.CheckBox)
                {
                    button.State = button.State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On;
                }
            }
            else
            {
                return;
            }
            Action action;
            if (actions.TryGetValue(words[1], out action))
            {
                action();
            }
        }

        /// <summary>
        /// A control's text, then a check box's state, a disabled mark and a set text colour.
        /// </summary>
        static string Describe(NSObject control)
        {
            var button = control as NSButton;
            if (button != null)
            {
                return button.Title + (button.CheckBox ? (button.State == NSCellStateValue.On ? " [on]" : " [off]") : "") + (button.Enabled ? "" : " (disabled)");
            }
            var field = control as NSTextField;
            if (field != null)
            {
                return field.StringValue + (field.TextColor != null ? " (" + field.TextColor.Name + ")" : "");
            }
            return ((NSImageView)control).Image?.Name;
        }
    }
}
