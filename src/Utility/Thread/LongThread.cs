using System;
using Shared.Debug;

namespace Shared.Utility.Thread
{
    /// <summary>
    /// Runs long work on its own named background thread. An exception from the work is logged and
    /// ends only that thread.
    /// </summary>
    public static class LongThread
    {
        public static LongThreadHandle Run(System.Action action, string name)
        {
            var thread = new System.Threading.Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Log.Error($"Thread '{name}' ended with an exception: {e}");
                }
            })
            {
                Name = name,
                IsBackground = true
            };
            thread.Start();
            return new LongThreadHandle(thread);
        }
    }
}
