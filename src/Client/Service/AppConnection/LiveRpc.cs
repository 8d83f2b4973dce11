/*
 * Method table for the UI connection, with names matching the requests the client sends, such as
 * "ready" and "setTaskResult". Nearly every handler logs, then forwards to the shared LiveLogic
 * while holding a lock on that object, so calls from different connections reach it one at a time.
 * Methods tagged AllowOnlyOnMainConnection are the ones meant for the main connection only.
 */
using Newtonsoft.Json.Linq;
using Shared.Communication.JsonRpc;
using Shared.Communication.Rpc;
using Shared.Communication.SimpleSync;
using Shared.Debug;
using System;
using Shared.Client.Service.AppConnection.Contracts.Incoming;

namespace Shared.Client.Service.AppConnection
{
    public class LiveRpc : SimpleSyncRpc
    {
        private readonly LiveLogic _logic;

        public LiveRpc(LiveLogic logic)
        {
            _logic = logic;
        }

        public void ready()
        {
            Log.Debug("received ready");
            // This lock on _logic is separate from LiveLogic's own _lock, which also covers
            // event-driven rebuilds.
            lock(_logic){
                _logic.Ready();
            }
        }
        

        public object getStatus()
        {
            Log.Debug($"received getStatus");
            lock(_logic){
                // Returns the same kind of model snapshot that Save broadcasts.
                return _logic.GetStatus();
            }
        }

        public void cancelTask(string id)
        {
            Log.Debug("received cancelTask with id '" + id + "'");
            lock(_logic){
                _logic.CancelTask(id);
            }
        }

        public void setTaskResult(string id, JContainer result)
        {
            Log.Debug($"received setTaskResult with id '{id}' and object '{result}'");
            lock(_logic){
                // The result stays raw JSON here; LiveLogic converts it to the task's contract
                // type.
                _logic.FeedTask(id, result);
            }
        }

        public void logout(object reason)
        {
            // A reason that is not a string becomes null, which LiveLogic handles like a missing
            // reason.
            var reasonString = reason as string;
            Log.Debug("received logout");
            lock(_logic){
                _logic.Logout(reasonString);
            }
        }
        
        /// <summary>
        /// Ends the process on the spot, so it is tagged for the main connection.
        /// </summary>
        [AllowOnlyOnMainConnection(true)]
        public void kamikaze()
        {
            Log.Debug("received kamikaze");
            lock(_logic){
                _logic.Kamikaze();
            }
        }
        
        [AllowOnlyOnMainConnection(true)]
        public void shutdown()
        {
            Log.Info("Quit request received from UI.");
            lock(_logic){
                _logic.Shutdown();
            }
        }
        
        [AllowOnlyOnMainConnection(true)]
        public void disconnectSession()
        {
            Log.Debug("received disconnectSession");
            lock(_logic){
                _logic.DisconnectSession();
            }
        }

        public void setAutoStart(bool autostart)
        {
            Log.Debug($"autostart");
            lock(_logic){
                _logic.SetAutoStart(autostart);
            }
        }

        [AllowOnlyOnMainConnection(true)]
        public void wipeData()
        {
            Log.Debug($"received wipeData");
            lock(_logic){
                _logic.WipeData();
            }
        }
        
        [AllowOnlyOnMainConnection(true)]
        public void reinitializeConnections()
        {
            Log.Debug("Reinitialize connection");
            lock(_logic){
                _logic.ReinitializeConnections();
            }
        }

        public void setLogLevel(string logLevel)
        {
            Log.Debug("loglevel: '" + logLevel + "'");
            // Names match regardless of case, and an unknown name leaves the level unchanged;
            // unlike the other handlers, this one takes no lock.
            if (Enum.TryParse(logLevel,true, out LogLevel level))
            {
                Log.Level = level;
            }
        }
        
        [AllowOnlyOnMainConnection(true)]
        public void setEncodedMimeUrl(string url)
        {
            Log.Debug($"received encoded mime url: '{url}'");
            lock (_logic)
            {
                _logic.SetEncodedMimeUrl(url);
            }
        }
        
        [AllowOnlyOnMainConnection(true)]
        public void setLocale(string locale)
        {
            Log.Debug($"received locale: '{locale}'");
            lock (_logic)
            {
                _logic.SetLocale(locale);
            }
        }

        public void confirmVersionUpdate()
        {
            Log.Debug("confirmVersionUpdate");
            lock(_logic){
                _logic.ConfirmVersionUpdate();
            }
        }
    }
}
