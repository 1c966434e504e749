// Replaces the maker's WStandardLibrary, which is not available: runs UI changes on the UI thread.
using System;
using System.Windows.Threading;

namespace WStandardLibrary.Extensions
{
    public static class DispatcherObjectExtensions
    {
        /// <summary>
        /// Runs the action at once on the object's own thread; from another thread it waits for the
        /// UI thread to run it, or only queues it when async is set.
        /// </summary>
        public static void DoInvoked(this DispatcherObject dispatcherObject, Action action, DispatcherPriority priority = DispatcherPriority.Normal, bool async = false)
        {
            if (dispatcherObject.CheckAccess())
                action();
            else if (async)
                dispatcherObject.Dispatcher.BeginInvoke(action, priority);
            else
                dispatcherObject.Dispatcher.Invoke(action, priority);
        }
    }
}
