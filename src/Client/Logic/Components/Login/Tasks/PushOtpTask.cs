using System;
using Shared.Debug;
using Shared.Utility.Thread;

namespace Shared.Client.Logic.Components.Login.Tasks
{
    /// <summary>
    /// Waits for a push approval on its own thread: the controller call blocks until the user
    /// answers on the phone or the controller gives up.
    /// </summary>
    public class PushOtpTask
    {
        public delegate void OtpValidation(ref bool canceled);

        private readonly OtpValidation _validate;
        private readonly Action _onSuccess;
        private readonly Action<Exception> _onFailure;
        private bool _canceled;

        public PushOtpTask(OtpValidation validate, Action onSuccess, Action<Exception> onFailure)
        {
            _validate = validate;
            _onSuccess = onSuccess;
            _onFailure = onFailure;
        }

        /// <summary>
        /// The field itself goes to the validation by reference, so a cancel during the request
        /// is seen when its answer arrives. After a cancel neither callback runs.
        /// </summary>
        public bool Canceled
        {
            get => _canceled;
            set => _canceled = value;
        }

        public void Start()
        {
            LongThread.Run(() =>
            {
                Exception error = null;
                try
                {
                    _validate(ref _canceled);
                }
                catch (Exception e)
                {
                    error = e;
                }

                if (_canceled)
                {
                    Log.Info("The push approval was canceled.");
                }
                else if (error == null)
                {
                    _onSuccess();
                }
                else
                {
                    _onFailure(error);
                }
            }, "Push OTP");
        }
    }
}
