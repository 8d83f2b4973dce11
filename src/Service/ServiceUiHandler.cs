using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Service.AppConnection;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Communication.SimpleSync;
using Shared.Debug;
using Shared.Service.Exceptions;
using Shared.Utility.Thread;

namespace Shared.Service
{
    /// <summary>
    /// Answers the login steps from the service configuration and pushes the root model to the
    /// service-link connections.
    /// Rule: a pending step is answered once per configuration change, never on the thread that
    /// announces it (answering re-raises the pending-actions event synchronously). A step that
    /// fails is re-posted (the same action stays pending) and waits for the next change; every
    /// sign-in step posts a new action, so a later sign-in is answered again. A step the service
    /// cannot answer (ProviderNotSupportedException) leaves its message as the status error.
    /// </summary>
    public class ServiceUiHandler : ILiveApp
    {
        private const int PollMs = 1000;

        private readonly ActionCenter _actionCenter;
        private readonly IConfiguratorManager _configuratorManager;
        private readonly List<SimpleSyncConnection> _connections = new List<SimpleSyncConnection>();
        private readonly Dictionary<IAction, int> _answered = new Dictionary<IAction, int>();
        private readonly object _passLock = new object();
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private int _generation;
        private volatile string _lastError;
        private volatile bool _disposed;

        public LiveLogic LiveLogic { get; }

        public ServiceUiHandler(ActionCenter actionCenter, IConfiguratorManager configuratorManager)
        {
            _actionCenter = actionCenter;
            _configuratorManager = configuratorManager;
            LiveLogic = new LiveLogic(actionCenter, this, true);
            _actionCenter.OnPendingConsumerActionsUpdated += Wake;
            LongThread.Run(Work, "Service UI handler");
        }

        private void Wake()
        {
            _wake.Set();
        }

        private void Work()
        {
            while (!_disposed)
            {
                lock (_passLock)
                {
                    AnswerPendingSteps();
                }
                _wake.WaitOne(PollMs);
            }
        }

        /// <summary>
        /// One pass; the caller holds the pass lock.
        /// </summary>
        private void AnswerPendingSteps()
        {
            try
            {
                var pending = _actionCenter.GetPendingConsumerActions();
                foreach (var gone in _answered.Keys.Except(pending).ToList())
                {
                    _answered.Remove(gone);
                }
                foreach (var action in pending.OfType<ILoginAction>())
                {
                    if (!_disposed && action.State == ActionState.WaitingForUserInput && !action.Authenticating && IsConfigured(action)
                        && !(_answered.TryGetValue(action, out var generation) && generation == _generation))
                    {
                        _answered[action] = _generation;
                        Answer(action);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Answering the login steps failed: {e.Message}");
            }
        }

        private void Answer(ILoginAction action)
        {
            Log.Debug($"Answering '{action.GetType().Name}' from the service configuration");
            try
            {
                action.PlapResponse(_configuratorManager);
            }
            catch (ProviderNotSupportedException e)
            {
                Log.Error($"The service cannot answer '{action.GetType().Name}': {e.Message}");
                _lastError = e.Message;
            }
            catch (Exception e)
            {
                Log.Error($"Answering '{action.GetType().Name}' failed: {e}");
            }
        }

        /// <summary>
        /// The step reads these values without checking them.
        /// </summary>
        private bool IsConfigured(ILoginAction action)
        {
            switch (action)
            {
                case ControllerUrlAction _:
                    return !string.IsNullOrEmpty(_configuratorManager.ServiceControllerUrl);
                case IdentityProviderAction _:
                    return !string.IsNullOrEmpty(_configuratorManager.ServiceProvider);
                case CredentialsLoginAction _:
                    return _configuratorManager.GetCredentials() != null;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Applies a configurator change between two passes (a pass never sees half of it), after
        /// which every pending step may be answered once more. The pending steps are answered
        /// before this returns, so a status asked for next shows no error of the previous
        /// configuration. A change that throws changes nothing here.
        /// </summary>
        public void ChangeConfiguration(System.Action change)
        {
            lock (_passLock)
            {
                change();
                _generation++;
                _lastError = null;
                AnswerPendingSteps();
            }
        }

        public LiveAppStatusContract GetAppStatus()
        {
            LiveUiContract root;
            lock (LiveLogic)
            {
                root = LiveLogic.GetStatus();
            }
            // A step being processed still shows the error of its previous answer.
            var taskError = _actionCenter.GetPendingConsumerActions()
                .Where(action => !(action is ILoginAction { Authenticating: true }))
                .Select(action => action.GetErrorMessages()?.FirstOrDefault(ErrorMessage.HasError))
                .FirstOrDefault(error => error != null);
            return new LiveAppStatusContract
            {
                Status = root.Status,
                StatusMessage = root.StatusMessage,
                LoggedIn = _actionCenter.ConnectionStatus.IsLoggedIn(),
                ErrorMessage = _lastError ?? taskError?.Message,
                Tasks = root.Tasks
            };
        }

        public void Register(SimpleSyncConnection connection)
        {
            lock (_connections)
            {
                _connections.Add(connection);
            }
        }

        public void Unregister(SimpleSyncConnection connection)
        {
            lock (_connections)
            {
                _connections.Remove(connection);
            }
        }

        public void Save(object data)
        {
            lock (_connections)
            {
                if (_disposed)
                {
                    return;
                }
                foreach (var connection in _connections)
                {
                    connection.Save(data);
                }
            }
        }

        /// <summary>
        /// Stops answering and pushing. The LiveLogic stays subscribed (it cannot unsubscribe), its
        /// pushes end here.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _actionCenter.OnPendingConsumerActionsUpdated -= Wake;
            _wake.Set();
        }
    }
}
