using System;
using System.IO;
using System.Threading;

namespace Shared.Client.Logic.Components.ControlChannel
{
    /// <summary>
    /// One pending gateway request. It counts as collected once the answer or the channel's end
    /// arrived, or when the timeout ran out (GetResult then throws IOException).
    /// </summary>
    public class ControlChannelRequestHandler<T> : IControlChannelRequestHandler<T>
    {
        private readonly ManualResetEventSlim _done = new ManualResetEventSlim(false);
        private readonly DateTime _deadline;
        private readonly int _timeoutSeconds;
        private T _result;
        private Exception _error;

        public ControlChannelRequestHandler(int timeoutSeconds)
        {
            _timeoutSeconds = timeoutSeconds;
            _deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        }

        /// <summary>
        /// The first outcome wins; later ones are ignored.
        /// </summary>
        public void Complete(T result, Exception error = null)
        {
            lock (_done)
            {
                if (_done.IsSet)
                {
                    return;
                }
                _result = result;
                _error = error;
                _done.Set();
            }
        }

        public bool ResultCollected()
        {
            return _done.IsSet || DateTime.UtcNow >= _deadline;
        }

        public void WaitForResult()
        {
            var left = _deadline - DateTime.UtcNow;
            _done.Wait(left > TimeSpan.Zero ? left : TimeSpan.Zero);
        }

        public T GetResult()
        {
            if (!_done.IsSet)
            {
                throw new IOException($"The gateway did not answer within {_timeoutSeconds} s.");
            }
            return _error != null ? throw _error : _result;
        }
    }
}
