// Stand-in for the ChahoFW framework's Worker, which can't be had here: a background thread that runs a
// Dispatcher, under Mono's WindowsBase.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace ChahoFW
{
    public class Worker
    {
        private Thread _Thread;

        public string ThreadName { get; set; }
        public Dispatcher Dispatcher { get; private set; }

        /// <summary>
        /// Returns once the new thread's Dispatcher is set.
        /// </summary>
        public void StartBackgroundTask()
        {
            var ready = new TaskCompletionSource<Dispatcher>();
            _Thread = new Thread(() =>
            {
                ready.SetResult(Dispatcher.CurrentDispatcher);
                Dispatcher.Run();
            })
            { Name = ThreadName, IsBackground = true };
            _Thread.Start();
            Dispatcher = ready.Task.Result;
        }

        /// <summary>
        /// Mono's BeginInvokeShutdown throws, and its InvokeShutdown only sets a flag that the loop reads
        /// after its next operation, so the shutdown is posted as an operation of its own.
        /// </summary>
        public void TermBackgroundTask()
        {
            if (Dispatcher != null)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(Dispatcher.InvokeShutdown));
                _Thread.Join();
            }
        }
    }

    /// <summary>
    /// Fills the one Dispatcher member that Mono's WindowsBase lacks: Invoke with a Func, which runs the
    /// callback on the dispatcher's thread and waits for its result.
    /// </summary>
    public static class DispatcherExtensions
    {
        public static TResult Invoke<TResult>(this Dispatcher dispatcher, Func<TResult> callback)
        {
            if (dispatcher.CheckAccess())
            {
                return callback();
            }
            var done = new TaskCompletionSource<TResult>();
            dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
            {
                try
                {
                    done.SetResult(callback());
                }
                catch (Exception er)
                {
                    done.SetException(er);
                }
            }));
            return done.Task.GetAwaiter().GetResult();
        }
    }
}
