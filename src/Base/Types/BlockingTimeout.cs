using System;
using System.Threading;
using Shared.Debug;

namespace Shared.Base.Types
{
    /// <summary>
    /// Blocking wait with exponential backoff. Each uncancelled wait doubles the next one, up to
    /// the maximum: 1000, 2000, 4000, 8000, 16000, 16000 ms.
    /// </summary>
    internal class BlockingTimeout
    {
        // Initial timeout period
        private const int DefaultTimeout = 1000; // 1 second

        // Maximum value allowed for currentTimeout period
        private readonly int _maxTimeout;

        // A CancellationTokenSource obj to send cancel signal
        private CancellationTokenSource _timeoutCancellationTokenSource = new CancellationTokenSource();

        // Holds the current timeout duration
        private int _currentTimeout = DefaultTimeout;

        /// <summary>
        /// The maximum is in milliseconds. A maximum below 1000 still lets the first wait run the
        /// full 1000 ms.
        /// </summary>
        public BlockingTimeout(int maxTimeout = 16000)
        {
            _maxTimeout = maxTimeout;
        }

        public void Cancel()
        {
            _timeoutCancellationTokenSource.Cancel();
        }

        public void Timeout()
        {
            // Wait for the timeout period or cancellation signal
            Log.Debug("Starting timeout");
            // WaitOne returns true when the token was cancelled before the period ran out.
            var timeout = _timeoutCancellationTokenSource.Token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(_currentTimeout));

            if (timeout)
            {
                // The cancellation happened before the timeout, renew the token source for a next call
                Log.Debug("Timeout was cancelled!");
                // A cancelled source stays signalled forever, so it is replaced. Otherwise every
                // later call would throw at once.
                _timeoutCancellationTokenSource = new CancellationTokenSource();

                // A cancelled wait does not grow the backoff.
                throw new OperationCanceledException();
            }

            // Increase timeout, up to the maximum
            _currentTimeout *= 2;
            if (_currentTimeout > _maxTimeout)
            {
                _currentTimeout = _maxTimeout;
            }

            Log.Debug($"Timeout increased to '{_currentTimeout}'");
        }

        public void Reset()
        {
            // The value logged is the one held before the reset, not the default.
            Log.Debug($"Timeout was reset to default value '{_currentTimeout}'");
            _currentTimeout = DefaultTimeout;
        }
    }
}
