/*
 * Entry point: initialises AppKit, then runs the main event loop.
 */
using AppKit;

namespace UCH
{
    static class MainClass
    {
        static void Main(string[] args)
        {
            NSApplication.Init();
            NSApplication.Main(args);
        }
    }
}
