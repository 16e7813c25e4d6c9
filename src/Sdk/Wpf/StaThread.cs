using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Plugin.Sdk.Wpf
{
    public static class StaThread
    {
        /// <summary>
        /// Runs action on an STA thread of its own and blocks until it returns; an exception there is
        /// thrown to the caller. With keepDispatcher the thread then runs its dispatcher for the
        /// window that the action left open, until that window shuts it down.
        /// </summary>
        public static void Run(Action action, bool keepDispatcher = false)
        {
            var done = new TaskCompletionSource<bool>();
            var thread = new Thread(() =>
            {
                try
                {
                    action();
                    done.SetResult(true);
                    if (keepDispatcher)
                    {
                        Dispatcher.Run();
                    }
                }
                catch (Exception exception)
                {
                    done.TrySetException(exception);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            done.Task.GetAwaiter().GetResult();
        }
    }
}
