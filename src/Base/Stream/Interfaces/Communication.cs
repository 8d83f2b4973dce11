/*
 * Contracts for a byte-level connection that can connect, send and read, and for a server that
 * hands each opened connection to OnConnectionOpen subscribers once started.
 */
using System;

namespace Shared.Base.Stream.Interfaces
{
    public interface ICommunication : IDisposable
    {
        void Send(byte[] data);

        byte[] Read(int extraTimeout = 0);

        void Connect(string ipAddress = null);
    }

    public interface ICommunicationServer : IDisposable
    {
        event ConnectionOpenDelegate OnConnectionOpen;

        void Start();
    }

    public delegate void ConnectionOpenDelegate(ICommunication client);
}
