// Stand-in for the maker's Ipc2 runtime: registers a server on a TCP port of this machine and
// connects clients to it. The port is the setting <server name>_PORT (BPI_PORT), else 47110.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Ixvera.Proglibs.Ipc2
{
    public class Connector
    {
        private readonly List<ConnectionHandler> mConnections = new List<ConnectionHandler>();
        private string mChecksum = "";
        private TcpListener mListener;

        public void SetProtocolChksum(string checksum)
        {
            mChecksum = checksum;
        }

        // Listens (on loopback only unless allowRemote); each connection gets the server's stub as stub 0.
        public void RegisterServerImpl(string name, bool allowRemote, Type type, object instance, Func<object, int, ConnectionHandler, IStub> stubFactory, List<string> modules)
        {
            TcpListener listener = new TcpListener(allowRemote ? IPAddress.Any : IPAddress.Loopback, Port(name));
            listener.Start();
            mListener = listener;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        try
                        {
                            ConnectionHandler handler = new ConnectionHandler(client, true, modules, name, mChecksum);
                            handler.GetOrCreateStub(instance, type, stubFactory);
                            handler.Start();
                            lock (mConnections)
                            {
                                mConnections.RemoveAll(c => !c.IsConnected);
                                mConnections.Add(handler);
                            }
                        }
                        catch (IOException)
                        {
                            client.Close();
                        }
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    // the listener was stopped
                }
            }) { IsBackground = true }.Start();
        }

        public void UnregisterServerImpl()
        {
            mListener?.Stop();
            lock (mConnections)
            {
                mConnections.ForEach(c => c.Close());
                mConnections.Clear();
            }
        }

        // Connects to the server on host (null: this machine); fails at once when none listens.
        public ConnectionHandler ConnectImpl(string name, string host, List<string> modules)
        {
            TcpClient client = new TcpClient(host ?? IPAddress.Loopback.ToString(), Port(name));
            ConnectionHandler handler = new ConnectionHandler(client, false, modules, name, mChecksum);
            if (handler.PeerName != name)
            {
                handler.Close();
                Dus.Dus.Fatal("Connected to server '" + handler.PeerName + "' instead of '" + name + "'");
            }
            handler.Start();
            return handler;
        }

        public void DisconnectImpl(ConnectionHandler handler)
        {
            handler.Close();
        }

        public static int Port(string name)
        {
            return int.Parse(Environment.GetEnvironmentVariable(name + "_PORT") ?? "47110");
        }
    }
}
