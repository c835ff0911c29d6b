/*
 * Application delegate registered with Objective-C as AppDelegate; its constructor and its launch
 * and terminate callbacks do nothing.
 */
using AppKit;
using Foundation;

namespace UCH
{
    [Register("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate
    {
        public AppDelegate ()
        {
        }

        public override void DidFinishLaunching (NSNotification notification)
        {
        }

        public override void WillTerminate (NSNotification notification)
        {
        }
    }
}
