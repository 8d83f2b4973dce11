/*
 * Turns the action-center consumer's state into the LiveUiContract model the UI sees, and carries
 * the UI's requests back to the consumer. Each subscribed consumer event rebuilds the whole model
 * and hands it to the app's Save, and GetStatus builds the same model on demand, both under one
 * lock. A pending action gets a string id the first time it appears and keeps it in later
 * snapshots. That lets the UI answer or cancel a task by id through FeedTask and CancelTask.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Service.AppConnection.Contracts.Outgoing;
using Shared.Client.Types;
using Shared.Client.Vpn;
using Shared.Debug;
using Shared.Utility.Version;

namespace Shared.Client.Service.AppConnection
{
    public class LiveLogic
    {
        /// <summary>
        /// The counter is static and incremented atomically, so ids are unique within the process.
        /// </summary>
        private static int _uniqueId = 0;
        /// <summary>
        /// Guards model building, including id assignment in _actionToUi, between event callbacks
        /// and status requests.
        /// </summary>
        private readonly object _lock = new object();

        private readonly ILiveApp _app;
        private readonly bool _useLimitedRpc;

        /// <summary>
        /// Maps each pending action to its id in both directions: model building looks up by
        /// action, and FeedTask and CancelTask look up by id.
        /// </summary>
        private readonly BiDirectionalDictionary<IAction> _actionToUi;

        public IActionCenterConsumer Consumer { get; }

        public LiveLogic(IActionCenterConsumer actionCenter, ILiveApp app, bool useLimitedRpc = false)
        {
            _app = app;
            _useLimitedRpc = useLimitedRpc;
            _actionToUi = new BiDirectionalDictionary<IAction>();
            
            Consumer = actionCenter;
            // The status, message and name arguments of these events are ignored because the whole
            // model is rebuilt each time.
            Consumer.OnPendingConsumerActionsUpdated += SendUiRootModel;
            Consumer.OnConnectionStatus += (status) => SendUiRootModel();
            Consumer.OnStatusMessageUpdated += (statusMessage) => SendUiRootModel();
            Consumer.OnDisplayNameUpdated += (name) => SendUiRootModel();
            Consumer.OnServiceUpdated += SendUiRootModel;
            Consumer.OnEntitlementUpdated += SendUiRootModel;
            Consumer.OnTunDriverSettingsChanged += SendUiRootModel;
            Consumer.OnPendingUpdateChanged += SendUiRootModel;
        }

        private static string GenerateNewId()
        {
            // The first call yields "1", then "2" and so on; Interlocked keeps ids distinct when
            // threads race.
            return Interlocked.Increment(ref _uniqueId).ToString();
        }

        public void Ready()
        {
            Log.Info("UI is ready.");
            Consumer.Ready();
        }

        public LiveUiContract GetStatus()
        {
            lock (_lock)
            {
                return CreateLiveUiContract();
            }
        }

        private IAction FindAction(string id)
        {
            // An unknown id throws instead of returning null.
            if (!_actionToUi.GetObjectFromId(id, out IAction task))
            {
                throw new Exception("Could not find task:" + id);
            }

            return task;
        }

        public void CancelTask(string id)
        {
            Log.Debug($"[CancelTask: id '{id}']");

            var task = FindAction(id);
            if (task == null) return;
            task.Cancel();
        }

        public void FeedTask(string id, JContainer contract)
        {
            Log.Trace($"[FeedTask: id '{id}', result '{contract}']");

            var task = FindAction(id);
            try
            {
                // A null contract passes null to the task, and JSON whose target type is not a
                // LiveActionContract also ends up null through the as cast.
                var actionContract = contract?.ToObject(task.ContractType) as LiveActionContract;
                task.SubmitResponse(actionContract);
            }
            catch (Exception e)
            {
                // Conversion and submission failures are logged and swallowed, but an unknown id
                // is thrown to the caller, because FindAction runs before the try.
                Log.Error("Failed to convert or submit contract: " + e.Message);
            }
        }


        /// <summary>
        /// Virtual so a subclass can report more versions; here only the client version is filled.
        /// </summary>
        protected virtual LiveProductVersionsContract GetProductVersions()
        {
            return new LiveProductVersionsContract()
            {
                Client = ApplicationVersion.Current().Version,
            };
        }


        private void SendUiRootModel()
        {
            lock (_lock)
            {
                Log.Debug("[SendUiRootModel]");
                // Runs on the thread that raised the consumer event; the lock keeps two rebuilds
                // from assigning ids at the same time.
                _app.Save(CreateLiveUiContract());
            }
        }

        /// <summary>
        /// Both callers hold _lock, which this needs because it can add entries to _actionToUi.
        /// </summary>
        private LiveUiContract CreateLiveUiContract()
        {
            // The services are cast to object because the contract's list holds objects.
            var services = Consumer.Services.Select(service => new LiveServiceContract
            {
                Name = service.Name,
                Connected = service.Connected,
                Gateway = service.ConnectedGateway,
            }).Cast<object>().ToList();

            // Status is the consumer's status in string form, lowercased, and AutoStart falls back
            // to false when the consumer has no settings.
            LiveUiContract liveUiContract = new LiveUiContract()
            {
                ControllerUrl = Url.UrlFormatter.UserifyControllerUrl(Consumer.ControllerUrl),
                IdentityProviderName = Consumer.IdentityProviderName,
                User = new LiveUserContract {Name = Consumer.DisplayName},
                Status = Consumer.ConnectionStatus.ToString().ToLowerInvariant(),
                StatusMessage = Consumer.StatusMessage,
                Services = services,
                Entitlements = Consumer.Entitlements,
                Versions = GetProductVersions(),
                Settings = new LiveAppSettingsContract {AutoStart = Consumer.AppSettings?.AutoStart ?? false, LimitedUi = _useLimitedRpc},
                RingfenceRules = Consumer.RingfenceRules,
                LiveTunServiceContract = Consumer.TunServiceSettings,
                HasPendingVersionUpdate = Consumer.HasPendingVersionUpdate
            };

            foreach (var consumerAction in Consumer.GetPendingConsumerActions())
            {
                string id;
                // Example: action X first seen gets id "5"; on the next rebuild the lookup finds
                // "5" again, so the UI's task keeps the same id.
                if (!_actionToUi.GetIdFromObject(consumerAction, out id))
                {
                    id = GenerateNewId();
                    _actionToUi.AddObject(consumerAction, id);
                }

                liveUiContract.Tasks.Add(consumerAction.CreateContract(id));
            }

            return liveUiContract;
        }


        public void Logout(string reason)
        {
            Log.Info("Logout request received from UI.");
            var parsedReason = DisplayMessages.ParseReason(reason);
            // When ParseReason returns null, no error message is passed; this path passes true as
            // the second argument, while DisconnectSession passes false.
            Consumer.Logout(parsedReason != null ? new ErrorMessage(parsedReason) : null, true);
        }

        public void DisconnectSession()
        {
            Log.Info("Quit request received from mobile UI.");
            Consumer.Logout(null, false);
        }

        public void Shutdown()
        {
            Consumer.Shutdown();
        }

        public void Kamikaze()
        {
            Log.Info("Kamikaze request received from UI.");
            // Kills the current process at once, without going through the consumer's Shutdown.
            Process.GetCurrentProcess().Kill();
        }

        public void SetAutoStart(bool autoStart)
        {
            Consumer.SetAutoStart(autoStart);
        }

        public void SetEncodedMimeUrl(string url)
        {
            Consumer.SetEncodedMimeUrl(url);
        }
        
        public void SetLocale(string locale)
        {
            Consumer.SetLocale(locale);
        }

        public void ConfirmVersionUpdate()
        {
            Consumer.ConfirmVersionUpdate();
        }
        
        public void WipeData()
        {
            Consumer.WipeData();
        }
        
        public void ReinitializeConnections()
        {
            Consumer.ReinitializeConnections();
        }
    }
}
