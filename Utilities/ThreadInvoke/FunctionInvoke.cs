using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using LogLib;

namespace Utilities.ThreadInvoke
{
    /// <summary>Runs work on a worker thread, or on the UI thread.</summary>
    public static class FunctionInvoke
    {
        public static void InvokeByThread(Action action)
        {
            InvokeByThread(action, "", true, null, null);
        }

        /// <summary>
        /// Runs action on a new thread; an exception goes to error (and the log), and final runs
        /// last on every path.
        /// </summary>
        public static void InvokeByThread(Action action, string name, bool isBackground, Action<Exception> error, Action<object> final)
        {
            var thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    LogMessager.WriteError(name + " failed: " + ex);
                    error?.Invoke(ex);
                }
                finally
                {
                    final?.Invoke(null);
                }
            });
            thread.IsBackground = isBackground;
            thread.Name = name;
            thread.Start();
        }

        /// <summary>Runs action on the UI thread and returns when it is done.</summary>
        public static void InvokeByMainThread(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.Invoke(action);
            }
        }
    }
}

namespace Utilities.TWeb
{
    public static class WebTool
    {
        /// <summary>Opens the page in the default browser.</summary>
        public static void OpenWebPage(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogMessager.WriteWarn("Open web page failed: " + url + " " + ex.Message);
            }
        }
    }
}
