using System;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.Login.Tasks
{
    /// <summary>
    /// The FIDO2 second factor. IFIDO2Communication offers no authenticator ceremony (the only
    /// device is FIDO2NullCommunication, which reports itself unavailable), so the factor fails
    /// with AdditionalAuthenticationFailed.
    /// </summary>
    public class FIDO2OtpTask
    {
        private readonly IFIDO2Communication _fido2;
        private readonly Action<Exception> _onFailure;

        public FIDO2OtpTask(IFIDO2Communication fido2, Action<Exception> onFailure)
        {
            _fido2 = fido2;
            _onFailure = onFailure;
        }

        /// <summary>
        /// After a cancel the failure is not reported.
        /// </summary>
        public bool Canceled { get; set; }

        public void Start()
        {
            Log.Warn(_fido2.IsAvailable ? "No FIDO2 ceremony is available." : "No FIDO2 authenticator is available.");
            if (!Canceled)
            {
                _onFailure(new ErrorMessageException(DisplayMessages.AdditionalAuthenticationFailed));
            }
        }
    }
}
