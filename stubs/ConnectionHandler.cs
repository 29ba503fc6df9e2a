// Stand-in for the maker's Ipc2 runtime: one TCP connection between a BPI client and server.
// A frame is a call number, a kind (call, reply or error) and a byte count with the bytes.
// A call's bytes start with the target stub id; it runs on a thread of its own, so that calls
// can nest in both directions, and its reply carries the same call number.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvera.Proglibs.Ipc2
{
    public class ConnectionHandler
    {
        private const byte CALL = 0;
        private const byte REPLY = 1;
        private const byte ERROR = 2;

        private readonly TcpClient mClient;
        private readonly BinaryReader mReader;
        private readonly BinaryWriter mWriter;
        private readonly List<string> mModules;
        private readonly Dictionary<int, TaskCompletionSource<ByteStream>> mPending = new Dictionary<int, TaskCompletionSource<ByteStream>>();
        private readonly Dictionary<int, (IStub stub, Type type)> mStubs = new Dictionary<int, (IStub stub, Type type)>();
        private readonly Dictionary<int, WeakReference<IProxy>> mProxies = new Dictionary<int, WeakReference<IProxy>>();
        private int mLastCallNo;
        private int mNextStubId;

        // Connects the two ends: each sends its server name and protocol checksum and reads the other's.
        internal ConnectionHandler(TcpClient client, bool isServer, List<string> modules, string name, string checksum)
        {
            mClient = client;
            IsServer = isServer;
            mModules = modules;
            mReader = new BinaryReader(client.GetStream());
            mWriter = new BinaryWriter(new BufferedStream(client.GetStream()));
            mWriter.Write(name);
            mWriter.Write(checksum);
            mWriter.Flush();
            PeerName = mReader.ReadString();
            mReader.ReadString();
            IsConnected = true;
        }

        public bool IsServer { get; }

        public bool IsConnected { get; private set; }

        internal string PeerName { get; }

        public byte GetModuleId(string name)
        {
            return (byte)mModules.IndexOf(name);
        }

        public ByteStream Allocate(int size)
        {
            return new ByteStream(new MemoryStream(size));
        }

        // Buffers are not pooled here: the garbage collector takes them back.
        public void Free(ByteStream buffer)
        {
        }

        // Sends a call and waits for its reply; null when the connection is lost.
        public ByteStream Send(ByteStream message, bool waitForReply)
        {
            TaskCompletionSource<ByteStream> reply = new TaskCompletionSource<ByteStream>(TaskCreationOptions.RunContinuationsAsynchronously);
            int callNo;
            lock (mPending)
            {
                if (!IsConnected)
                {
                    return null;
                }
                callNo = ++mLastCallNo;
                if (waitForReply)
                {
                    mPending[callNo] = reply;
                }
            }
            Write(callNo, CALL, message.ToArray());
            return waitForReply ? reply.Task.GetAwaiter().GetResult() : null;
        }

        // The existing stub of this key object and type gets one more reference; else a new one is made.
        public IStub GetOrCreateStub(object key, Type type, Func<object, int, ConnectionHandler, IStub> factory)
        {
            lock (mStubs)
            {
                foreach ((IStub stub, Type stubType) in mStubs.Values)
                {
                    if (ReferenceEquals(stub.Key, key) && stubType == type)
                    {
                        stub.IncreaseReferenceCount();
                        return stub;
                    }
                }
                IStub created = factory(key, mNextStubId, this);
                mStubs[mNextStubId++] = (created, type);
                return created;
            }
        }

        public IStub GetStub(int id)
        {
            lock (mStubs)
            {
                if (!mStubs.TryGetValue(id, out (IStub stub, Type type) entry))
                {
                    Dus.Dus.Fatal("Unknown stub: " + id);
                }
                return entry.stub;
            }
        }

        public void DecreaseStubReferenceCount(IStub stub, int amount, Type type)
        {
            lock (mStubs)
            {
                if (stub.DecreaseReferenceCount(amount) == 0)
                {
                    mStubs.Remove(stub.Id);
                }
            }
        }

        // A live proxy of this stub gets one more reference; else a new one is made.
        public IProxy GetOrCreateProxy(int stubId, Func<int, ConnectionHandler, IProxy> factory)
        {
            lock (mProxies)
            {
                if (mProxies.TryGetValue(stubId, out WeakReference<IProxy> held) && held.TryGetTarget(out IProxy proxy))
                {
                    proxy.IncreaseReferenceCount();
                    return proxy;
                }
                proxy = factory(stubId, this);
                mProxies[stubId] = new WeakReference<IProxy>(proxy);
                return proxy;
            }
        }

        public void RemoveProxy(int stubId)
        {
            lock (mProxies)
            {
                mProxies.Remove(stubId);
            }
        }

        internal void Start()
        {
            new Thread(ReadLoop) { IsBackground = true }.Start();
        }

        internal void Close()
        {
            List<TaskCompletionSource<ByteStream>> waiting;
            lock (mPending)
            {
                IsConnected = false;
                waiting = new List<TaskCompletionSource<ByteStream>>(mPending.Values);
                mPending.Clear();
            }
            mClient.Close();
            foreach (TaskCompletionSource<ByteStream> reply in waiting)
            {
                reply.TrySetResult(null);
            }
        }

        private void ReadLoop()
        {
            try
            {
                while (true)
                {
                    int callNo = mReader.ReadInt32();
                    byte kind = mReader.ReadByte();
                    byte[] payload = mReader.ReadBytes(mReader.ReadInt32());
                    if (kind == CALL)
                    {
                        new Thread(() => Dispatch(callNo, payload)) { IsBackground = true }.Start();
                    }
                    else
                    {
                        Complete(callNo, kind, payload);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                Close();
            }
        }

        // Runs a call on the stub it names; a failure goes back to the caller as its message.
        private void Dispatch(int callNo, byte[] payload)
        {
            try
            {
                ByteStream data = new ByteStream(new MemoryStream(payload));
                ByteStream result = GetStub(data.Reader.ReadInt32()).Receive(data, this);
                Write(callNo, REPLY, result.ToArray());
            }
            catch (Exception e)
            {
                Write(callNo, ERROR, Encoding.UTF8.GetBytes(e.Message));
            }
        }

        private void Complete(int callNo, byte kind, byte[] payload)
        {
            TaskCompletionSource<ByteStream> reply;
            lock (mPending)
            {
                if (!mPending.Remove(callNo, out reply))
                {
                    return;
                }
            }
            if (kind == REPLY)
            {
                reply.SetResult(new ByteStream(new MemoryStream(payload)));
            }
            else
            {
                reply.SetException(new InvalidOperationException(Encoding.UTF8.GetString(payload)));
            }
        }

        private void Write(int callNo, byte kind, byte[] payload)
        {
            try
            {
                lock (mWriter)
                {
                    mWriter.Write(callNo);
                    mWriter.Write(kind);
                    mWriter.Write(payload.Length);
                    mWriter.Write(payload);
                    mWriter.Flush();
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                Close();
            }
        }
    }
}
