/*
 * Tracks the service's UI connections and broadcasts the UI model to them. LiveLogic is built with
 * this object as its app, so its Save pushes each new snapshot to every open connection, while
 * incoming calls reach LiveLogic through the shared LiveRpc. Each connection runs on a background
 * thread and removes itself from the list when it ends. At most one connection at a time is
 * flagged main, and none is while limited RPC is on.
 */
using System;
using System.Collections.Generic;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Service.AppConnection.Contracts.Outgoing;
using Shared.Communication.Rpc.Interfaces;
using Shared.Communication.SimpleSync;
using Shared.Debug;
using Shared.Utility.Thread;

namespace Shared.Client.Service.AppConnection
{
    public class LiveApp : ILiveApp
    {
        /**
         * This class handles the uncoupled listener and the UI connections
         */

        private readonly LiveRpc _liveRpc;
        private readonly LiveLogic _liveLogic;
        private readonly bool _quitOnConnectionLost;
        private readonly bool _useLimitedRpc;

        private readonly List<SimpleSyncConnection> _connections = new List<SimpleSyncConnection>();
        /// <summary>
        /// True while no connection holds the main role; read and written only under the
        /// _connections lock.
        /// </summary>
        private bool _mainConnectionAvailable = true;

        // When used through the GUI, the _quitOnConnectionLost must be false, to prevent apps closing abnormally if the UI crashes
        // But when the UI is the only point of interaction (on a mobile platform), both _quitOnConnectionLost and  _useLimitedRpc must be true. 
        public LiveApp(IActionCenterConsumer actionCenter, bool quitOnConnectionLost, bool useLimitedRpc = false)
        {
            // LiveLogic gets this instance so its model updates come back through Save; LiveRpc
            // then dispatches UI calls onto that same logic.
            _liveLogic = new LiveLogic(actionCenter, this, useLimitedRpc);
            _liveRpc = new LiveRpc(_liveLogic);
            _quitOnConnectionLost = quitOnConnectionLost;
            _useLimitedRpc = useLimitedRpc;
        }
 
        /// <summary>
        /// With killConnections false nothing is released, and open connections keep running.
        /// </summary>
        public void Dispose(bool killConnections)
        {
            if(killConnections){
                KillConnections();
            }
            
            
        }
        
        private void KillConnections(){
            lock (_connections)
            {
                foreach (var con in _connections)
                {
                    con.Dispose();
                }
                // A connection whose thread ends later finds itself already gone, so its Remove
                // does nothing.
                _connections.Clear();
            }
        }
        
        public void Dispose()
        {
            KillConnections();
        }

        public IDisposable StartServiceConnection(ITextMessageCommunication websocketServerConnection)
        {
            return StartServiceConnectionEx(_liveRpc, websocketServerConnection);
        }

        public IDisposable StartServiceConnectionEx(LiveRpc rpc, ITextMessageCommunication websocketServerConnection)
        {
            bool isMainConnection;
            lock (_connections)
            {
                // Example: with limited RPC off, the first connection A becomes main, and B and C
                // arriving later do not. Once A ends the flag is set back, so the next connection
                // D becomes main while B and C stay non-main.
                isMainConnection = !_useLimitedRpc && _mainConnectionAvailable;
                if (isMainConnection)
                {
                    _mainConnectionAvailable = false;
                }
            }
            
            Log.Debug($"New incoming connection is main? '{isMainConnection}'");
            var liveConnection = new LiveAppConnection(rpc, websocketServerConnection, isMainConnection);

            lock (_connections)
            {
                _connections.Add(liveConnection);
            }

            // The return of Start is treated as the end of the connection, so cleanup runs on this
            // thread after the session closes.
            LongThread.Run(() =>
            {
                Log.Debug("UI connection has started");
                liveConnection.Start();
                Log.Info("UI connection has disconnected.");
                lock (_connections)
                {
                    _connections.Remove(liveConnection);
                    if (liveConnection.IsMainConnection)
                    {
                        Log.Debug("Removing main connection");
                        _mainConnectionAvailable = true;
                        // Only the loss of the main connection can shut the service down.
                        if (_quitOnConnectionLost)
                        {
                            Log.Info("Shutting down the service because the UI connection is lost.");
                            _liveLogic.Shutdown();
                        }
                    }
                }
            }, "Live App Connection");

            Log.Info("UI has connected to service.");
            return liveConnection;
        }

        /// <summary>
        /// Runs under the lock so the list cannot change mid-loop; every connection gets the same
        /// object.
        /// </summary>
        public void Save(object data)
        {
            Log.Debug($"Sending {data}");
            lock (_connections)
            {
                foreach (var con in _connections)
                {
                    con.Save(data);
                }
            }
        }
    } 
}
