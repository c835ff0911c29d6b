// Stand-in for macOS Foundation, as Xamarin.Mac provides it: only the members that UCH calls, and
// the main thread's queue that the console window host in NSApplication runs.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Foundation
{
    public class NSObject
    {
        internal static Thread MainThread;
        internal static readonly BlockingCollection<Action> MainQueue = new BlockingCollection<Action>();

        /// <summary>
        /// Runs the action at once on the main thread; from another thread it is queued to the main
        /// loop, and this call waits until it has run.
        /// </summary>
        public void InvokeOnMainThread(Action action)
        {
            if (Thread.CurrentThread == MainThread)
            {
                action();
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                MainQueue.Add(delegate
                {
                    try
                    {
                        action();
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
        }

        /// <summary>
        /// Nothing native stands behind an object here, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class NSNotification : NSObject
    {
    }

    /// <summary>
    /// The name under which the storyboard's customClass finds this class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OutletAttribute : Attribute
    {
    }

    /// <summary>
    /// The selector under which the storyboard's actions find this method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ActionAttribute : Attribute
    {
        public ActionAttribute(string selector)
        {
            Selector = selector;
        }

        public string Selector { get; }
    }
}
