/*
 * Carries the bpi remote interface over the Ipc2 connection layer, so that an IBpServer and the
 * IBpServerSession objects it hands out can be used from another process. A server process
 * registers its IBpServer through BpServerConnector. A client calls Connect, which sends a connect
 * call and gets back a BpServerProxy. Each proxy method writes a message of stub id, module byte,
 * function id and arguments, and sends it through its ConnectionHandler. On the server, the
 * matching stub decodes the message, calls the real instance and encodes the reply. The
 * marshallers turn interface references into integer ids and back, as proxies on the client side
 * and as stubs on the server side. Each proxy keeps a local reference count and sends it to the
 * server in a REMOVE_REF call when it is released or finalized.
 */
using System;
using System.IO;
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;
using System.Collections.Generic;

namespace Ixvera.IFace.Bpi
{
    using Dus = Ixvera.Proglibs.Dus.Dus;

    /// <summary>
    /// Factory for the proxy and stub classes of every bpi interface; all members are virtual, so a
    /// subclass reached through IInterfaceBrokers.Bpi can supply other proxy or stub types without
    /// changing the marshallers.
    /// </summary>
    public class InterfaceBroker
    {
        public virtual IProxy MakeBpServerProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            return new BpServerProxy(id, ch, brokers);
        }
        public virtual IStub MakeBpServerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IBpServer instance)
        {
            return new BpServerStub(key, id, ch, brokers, instance);
        }
        /// <summary>
        /// The stub must be a BpServerStub; for any other type the `as` cast yields null and
        /// reading Instance throws NullReferenceException. The Get*Instance methods below keep the
        /// same rule for their own stub types.
        /// </summary>
        public virtual IBpServer GetBpServerInstance(IStub stub)
        {
            return (stub as BpServerStub).Instance;
        }
        public virtual IProxy MakeBpServerSessionProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            return new BpServerSessionProxy(id, ch, brokers);
        }
        public virtual IStub MakeBpServerSessionStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IBpServerSession instance)
        {
            return new BpServerSessionStub(key, id, ch, brokers, instance);
        }
        public virtual IBpServerSession GetBpServerSessionInstance(IStub stub)
        {
            return (stub as BpServerSessionStub).Instance;
        }
        public virtual IProxy MakeRecoveryListenerProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            return new RecoveryListenerProxy(id, ch, brokers);
        }
        public virtual IStub MakeRecoveryListenerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IRecoveryListener instance)
        {
            return new RecoveryListenerStub(key, id, ch, brokers, instance);
        }
        public virtual IRecoveryListener GetRecoveryListenerInstance(IStub stub)
        {
            return (stub as RecoveryListenerStub).Instance;
        }
        public virtual IProxy MakeRecoverySessionProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            return new RecoverySessionProxy(id, ch, brokers);
        }
        public virtual IStub MakeRecoverySessionStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IRecoverySession instance)
        {
            return new RecoverySessionStub(key, id, ch, brokers, instance);
        }
        public virtual IRecoverySession GetRecoverySessionInstance(IStub stub)
        {
            return (stub as RecoverySessionStub).Instance;
        }
    }

    /// <summary>
    /// Default IInterfaceBrokers, exposing one InterfaceBroker as Bpi; the parameterless Register
    /// and Connect overloads create a fresh one per call.
    /// </summary>
    public class InterfaceBrokers : IInterfaceBrokers
    {
        public InterfaceBrokers()
        {
          Bpi = new InterfaceBroker();
        }

        /// <summary>
        /// The setter is private, so the broker chosen in the constructor stays fixed for the life
        /// of this object.
        /// </summary>
        public InterfaceBroker Bpi
        {
            get;
            private set;
        }
    }

    public class BpServerConnector : Connector
    {
        /// <summary>
        /// Compared in ConnectUsingBrokers with the SERVER_VERSION string that BpServerStub
        /// returns, so both sides must hold the same value or connecting fails its assertion.
        /// </summary>
        const string CLIENT_VERSION = "1.0.0";
        /// <summary>
        /// Single shared connector: every static register, unregister, connect and disconnect call
        /// in this class goes through this one instance.
        /// </summary>
        static BpServerConnector sInstance = new BpServerConnector();

        #region Server registration methods
        public static void RegisterServer(IBpServer instance)
        {
          RegisterServerUsingBrokers(instance, false, new InterfaceBrokers());
        }

        public static void RegisterServer(IBpServer instance, bool allowRemote)
        {
          RegisterServerUsingBrokers(instance, allowRemote, new InterfaceBrokers());
        }

        public static void RegisterServerUsingBrokers(IBpServer instance, IInterfaceBrokers brokers)
        {
          RegisterServerUsingBrokers(instance, false, brokers);
        }

        /// <summary>
        /// The stub factory lambda captures both brokers and instance, so stubs created for later
        /// connections wrap this same server object.
        /// </summary>
        public static void RegisterServerUsingBrokers(IBpServer instance, bool allowRemote, IInterfaceBrokers brokers)
        {
            // The checksum is set before RegisterServerImpl on every registration; its value is an
            // opaque constant that must match the peer's.
            sInstance.SetProtocolChksum("BBDF04FA09C573CE2BEE328DC773566A");
            List<string> moduleNames = new List<string>();
            // "bpi" is the same module name that proxies and stubs pass to GetModuleId to obtain
            // the module byte they put in each message.
            moduleNames.Add("bpi");
            sInstance.RegisterServerImpl(Defines.ModuleName, allowRemote, typeof(IBpServer), instance, (key, id, ch) => brokers.Bpi.MakeBpServerStub(key, id, ch, brokers, instance), moduleNames);
        }

        /// <summary>
        /// Takes no instance, because the connector holds a single registration in sInstance.
        /// </summary>
        public static void UnregisterServer()
        {
            sInstance.UnregisterServerImpl();
        }
        #endregion

        #region Client connection methods
        public static IBpServer Connect()
        {
          return ConnectUsingBrokers(null, new InterfaceBrokers());
        }

        public static IBpServer Connect(string host)
        {
          return ConnectUsingBrokers(host, new InterfaceBrokers());
        }

        public static IBpServer ConnectUsingBrokers(IInterfaceBrokers brokers)
        {
          return ConnectUsingBrokers(null, brokers);
        }

        /// <summary>
        /// A null host is what the parameterless Connect overloads pass. The reply is read in the
        /// order BpServerStub writes it for BPSERVER__CONNECT: first the server reference, then the
        /// version string.
        /// </summary>
        public static IBpServer ConnectUsingBrokers(string host, IInterfaceBrokers brokers)
        {
            List<string> moduleNames = new List<string>();
            moduleNames.Add("bpi");
            ConnectionHandler handler = sInstance.ConnectImpl(Defines.ModuleName, host, moduleNames);
            // 9 bytes holds the message header: a 4-byte stub id, a 1-byte module id and a 4-byte
            // function id.
            ByteStream toSend = handler.Allocate(9);
            // The connect call is sent with stub id 0 and module byte 0, because the client has no
            // stub id yet; the reply carries the server's real stub id.
            IntMarshaller.Encode(toSend.Writer, 0, handler);
            ByteMarshaller.Encode(toSend.Writer, 0, handler);
            IntMarshaller.Encode(toSend.Writer, (int)FunctionID.BPSERVER__CONNECT, handler);
            ByteStream buffer = handler.Send(toSend, true);
            // On a client handler this decodes the id into a BpServerProxy, creating one or
            // reusing an existing proxy through GetOrCreateProxy.
            IBpServer toReturn = BpServerMarshaller.Decode(buffer.Reader, handler, brokers);
            string serverVersion = StringMarshaller.Decode(buffer.Reader, handler);
            // The buffer is freed before the version check, so it is released even when the
            // assertion then fails.
            handler.Free(buffer);
            Dus.Assert(serverVersion == CLIENT_VERSION, "Server version differs from client version (" + serverVersion + " != " + CLIENT_VERSION + ")");
            return toReturn;
        }

        /// <summary>
        /// The argument must be the BpServerProxy returned by Connect; a local IBpServer is not a
        /// proxy, and the cast would then give null.
        /// </summary>
        public static void Disconnect(IBpServer connectorProxy)
        {
            sInstance.DisconnectImpl((connectorProxy as BpServerProxy).GetConnectionHandler());
        }
        #endregion
    }

    /// <summary>
    /// Encodes an IBpServer reference as a single Int32 id and decodes it back, choosing proxy or
    /// stub handling by the handler's IsServer flag.
    /// </summary>
    public static class BpServerMarshaller
    {
        /// <summary>
        /// Always 4, the size of the one Int32 id that Encode writes with BinaryWriter.Write(int),
        /// whatever the value.
        /// </summary>
        public static int SizeOf(IBpServer value)
        {
            return 4;
        }

        public static void Encode(BinaryWriter toSend, IBpServer bpServer, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            // On a client the value must be a proxy from this connection, and the id written is
            // the server-side stub id it stands for.
            if (!ch.IsServer)
            {
                IProxy proxy = bpServer as IProxy;
                toSend.Write(proxy.StubId);
            }
            else
            {
                // On the server a stub is looked up for this object or created, and its id is
                // sent; passing the same object twice should reuse its stub, not create a second
                // one.
                IStub stub = ch.GetOrCreateStub(bpServer, typeof(IBpServer), (key, id, handler) => brokers.Bpi.MakeBpServerStub(key, id, handler, brokers, bpServer));
                toSend.Write(stub.Id);
            }
        }

        public static IBpServer Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            IBpServer toReturn = null;
            // The id is read first on both sides, so the stream is advanced by 4 bytes whichever
            // branch runs.
            int remoteId = data.ReadInt32();
            if (!ch.IsServer)
            {
                toReturn = ch.GetOrCreateProxy(remoteId, (stubId, handler) => brokers.Bpi.MakeBpServerProxy(stubId, handler, brokers)) as IBpServer;
            }
            else
            {
                // On the server the id must name a stub that already exists, and the real object
                // behind it is returned, not a proxy.
                IStub existingStub = ch.GetStub(remoteId);
                toReturn = brokers.Bpi.GetBpServerInstance(existingStub);
            }
            return toReturn;
        }
    }

    class BpServerProxy : IBpServer, IProxy
    {
        private bool mDisposed = false;
        /// <summary>
        /// Starts at 1 for the reference that created the proxy; each IncreaseReferenceCount adds
        /// one, and ReleaseReferences sends the whole total to the server in one call.
        /// </summary>
        private int mReferenceCount = 1;
        private ConnectionHandler mConnectionHandler;
        private readonly IInterfaceBrokers mBrokers;
        private byte mModuleId;
        public int StubId { get; private set; }

        internal BpServerProxy(int stubId , ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
        {
            StubId = stubId;
            mConnectionHandler = connectionHandler;
            mBrokers = brokers;
            // Fetched once here and written as the module byte of every message this proxy sends.
            mModuleId = mConnectionHandler.GetModuleId("bpi");
        }

        /// <summary>
        /// Releases the server-side references if nobody called ReleaseReferences. Exceptions are
        /// swallowed because an exception escaping a finalizer would end the process.
        /// </summary>
        ~BpServerProxy()
        {
            try
            {
                if (!mDisposed)
                {
                    ReleaseReferences();
                }
            }
            catch (Exception)
            {
                // ignore exceptions in finalizer
            }
        }

        /// <summary>
        /// mDisposed is set first, so the finalizer does not release again after an explicit call.
        /// When the connection is down, no message is sent and only the local proxy entry is
        /// removed.
        /// </summary>
        public void ReleaseReferences()
        {
            mDisposed = true;
            if (mConnectionHandler.IsConnected)
            {
                // 13 bytes is the 9-byte header plus one Int32 for the reference count.
                ByteStream toSend = mConnectionHandler.Allocate(13);
                IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
                ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
                IntMarshaller.Encode(toSend.Writer, (int)FunctionID.BPSERVER__REMOVE_REF, mConnectionHandler);
                // Example: with two increases the count is 3, so the stub's reference count drops
                // by 3 in a single REMOVE_REF rather than by three separate calls.
                IntMarshaller.Encode(toSend.Writer, mReferenceCount, mConnectionHandler);
                ByteStream buffer = mConnectionHandler.Send(toSend, true);
                mConnectionHandler.Free(buffer);
            }
            mConnectionHandler.RemoveProxy(StubId);
        }

        /// <summary>
        /// Locked because proxy lookups on the connection may add references from several threads.
        /// </summary>
        public void IncreaseReferenceCount()
        {
            lock (this)
            {
                mReferenceCount++;
            }
        }

        public ConnectionHandler GetConnectionHandler()
        {
            return mConnectionHandler;
        }

        /// <summary>
        /// The payload is the 9-byte header plus the encoded name; the reply holds a single session
        /// reference, decoded into a BpServerSessionProxy.
        /// </summary>
        public IBpServerSession RegisterClient(string name)
        {
            int payloadSize = 9;
            payloadSize += StringMarshaller.SizeOf(name);
            ByteStream toSend = mConnectionHandler.Allocate(payloadSize);
            IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            IntMarshaller.Encode(toSend.Writer, (int)FunctionID.BPSERVER_REGISTERCLIENT, mConnectionHandler);
            StringMarshaller.Encode(toSend.Writer, name, mConnectionHandler);
            ByteStream buffer = mConnectionHandler.Send(toSend, true);
            // A null buffer means the connection dropped during the call; as the method must
            // return a session, that case is treated as an assertion failure.
            Dus.Assert(buffer != null, "The connection was lost unexpectedly during method call but 'BpServer.RegisterClient' has a return value or out params!");

            IBpServerSession toReturn = BpServerSessionMarshaller.Decode(buffer.Reader, mConnectionHandler, mBrokers);
            mConnectionHandler.Free(buffer);
            // Keeps this proxy reachable until the reply has been handled, so the finalizer cannot
            // send REMOVE_REF for StubId while the call is still in flight.
            GC.KeepAlive(this);
            return toReturn;
        }
    }

    /// <summary>
    /// Server-side endpoint for one IBpServer instance: it decodes incoming messages, calls
    /// Instance and encodes the reply.
    /// </summary>
    class BpServerStub : IStub
    {
        /// <summary>
        /// The real server object that calls are forwarded to; GetBpServerInstance reads it when a
        /// server-side handler decodes this stub's id.
        /// </summary>
        internal IBpServer Instance { get; private set; }
        private int mReferenceCount = 1;
        private readonly byte mModuleId;
        public int Id { get; private set; }
        private readonly ConnectionHandler mConnection;
        private readonly IInterfaceBrokers mBrokers;
        /// <summary>
        /// Sent in reply to BPSERVER__CONNECT and checked by the client against its CLIENT_VERSION.
        /// </summary>
        const string SERVER_VERSION = "1.0.0";
        public object Key { get; private set; }

        internal BpServerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IBpServer instance)
        {
            mModuleId = ch.GetModuleId("bpi");
            Key = key;
            Id = id;
            mConnection = ch;
            mBrokers = brokers;
            Instance = instance;
        }

        /// <summary>
        /// Returns true for every method id.
        /// </summary>
        public bool LogCall(int methodId)
        {
          return true;
        }

        /// <summary>
        /// Reads the module byte and function id, the fields the proxy writes after the stub id.
        /// Each case reads its arguments before freeing data, because the buffer must not be used
        /// once freed. Every case returns a reply buffer, even an empty one.
        /// </summary>
        public ByteStream Receive(ByteStream data, ConnectionHandler ch)
        {
            ByteStream toReturn = null;
            byte moduleId = ByteMarshaller.Decode(data.Reader, ch);
            int functionId = IntMarshaller.Decode(data.Reader, ch);
            FunctionID fid = (FunctionID)functionId;
            switch (fid)
            {
                // The reply size is computed first, from a 4-byte reference plus the version
                // string, so the buffer is allocated at its full size before encoding.
                case FunctionID.BPSERVER__CONNECT:
                    {
                        int size = 0;
                        size += BpServerMarshaller.SizeOf(Instance);
                        size += StringMarshaller.SizeOf(SERVER_VERSION);
                        toReturn = ch.Allocate(size);
                        ch.Free(data);
                        BpServerMarshaller.Encode(toReturn.Writer, Instance, ch, mBrokers);
                        StringMarshaller.Encode(toReturn.Writer, SERVER_VERSION, ch);
                    }
                    break;
                // The amount is the proxy's whole reference count, sent by ReleaseReferences.
                case FunctionID.BPSERVER__REMOVE_REF:
                    {
                        int amount = IntMarshaller.Decode(data.Reader, ch);
                        // The count is lowered through the connection instead of by calling
                        // DecreaseReferenceCount directly, so that the connection can act on the
                        // new count.
                        DecreaseReferenceCountLocked(amount);
                        // An empty reply still answers the proxy, which waits for it in Send.
                        toReturn = ch.Allocate(0);
                        ch.Free(data);
                    }
                    break;
                case FunctionID.BPSERVER_REGISTERCLIENT:
                    {
                        string name = StringMarshaller.Decode(data.Reader, ch);
                        ch.Free(data);

                        // The real RegisterClient runs only after the request buffer is freed; its
                        // result is encoded as a stub id, creating a BpServerSessionStub for a new
                        // session object.
                        IBpServerSession bpServerSessionRet = Instance.RegisterClient(name);
                        int size = 0;
                        size += BpServerSessionMarshaller.SizeOf(bpServerSessionRet);
                        toReturn = ch.Allocate(size);
                        BpServerSessionMarshaller.Encode(toReturn.Writer, bpServerSessionRet, ch, mBrokers);
                    }
                    break;
                // An unknown function id is fatal; toReturn stays null.
                default:
                    Dus.Fatal("Unsupported method: " + functionId);
                    break;
            }
            return toReturn;
        }

        public void IncreaseReferenceCount()
        {
            mReferenceCount++;
        }

        /// <summary>
        /// Returns the remaining count. Example: a count of 3 lowered by 3 gives 0; lowered by 4 it
        /// gives -1, which fails the assertion.
        /// </summary>
        public int DecreaseReferenceCount(int amount)
        {
            mReferenceCount -= amount;
            Dus.Assert(mReferenceCount >= 0, "Negative reference count");
            return mReferenceCount;
        }
        private void DecreaseReferenceCountLocked(int amount)
        {
          mConnection.DecreaseStubReferenceCount(this, amount, typeof(IBpServer));
        }
    }
    /// <summary>
    /// Same id mapping as BpServerMarshaller, applied to IBpServerSession references: one Int32
    /// stub id, with proxies on the client and stubs on the server.
    /// </summary>
    public static class BpServerSessionMarshaller
    {
        public static int SizeOf(IBpServerSession value)
        {
            return 4;
        }

        public static void Encode(BinaryWriter toSend, IBpServerSession bpServerSession, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            if (!ch.IsServer)
            {
                IProxy proxy = bpServerSession as IProxy;
                toSend.Write(proxy.StubId);
            }
            else
            {
                IStub stub = ch.GetOrCreateStub(bpServerSession, typeof(IBpServerSession), (key, id, handler) => brokers.Bpi.MakeBpServerSessionStub(key, id, handler, brokers, bpServerSession));
                toSend.Write(stub.Id);
            }
        }

        public static IBpServerSession Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            IBpServerSession toReturn = null;
            int remoteId = data.ReadInt32();
            if (!ch.IsServer)
            {
                toReturn = ch.GetOrCreateProxy(remoteId, (stubId, handler) => brokers.Bpi.MakeBpServerSessionProxy(stubId, handler, brokers)) as IBpServerSession;
            }
            else
            {
                IStub existingStub = ch.GetStub(remoteId);
                toReturn = brokers.Bpi.GetBpServerSessionInstance(existingStub);
            }
            return toReturn;
        }
    }

    class BpServerSessionProxy : IBpServerSession, IProxy
    {
        private bool mDisposed = false;
        private int mReferenceCount = 1;
        private ConnectionHandler mConnectionHandler;
        private readonly IInterfaceBrokers mBrokers;
        private byte mModuleId;
        public int StubId { get; private set; }

        internal BpServerSessionProxy(int stubId , ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
        {
            StubId = stubId;
            mConnectionHandler = connectionHandler;
            mBrokers = brokers;
            mModuleId = mConnectionHandler.GetModuleId("bpi");
        }

        ~BpServerSessionProxy()
        {
            try
            {
                if (!mDisposed)
                {
                    ReleaseReferences();
                }
            }
            catch (Exception)
            {
                // ignore exceptions in finalizer
            }
        }

        public void ReleaseReferences()
        {
            mDisposed = true;
            if (mConnectionHandler.IsConnected)
            {
                // 13 bytes is the 9-byte header plus the Int32 reference count.
                ByteStream toSend = mConnectionHandler.Allocate(13);
                IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
                ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
                IntMarshaller.Encode(toSend.Writer, (int)FunctionID.BPSERVERSESSION__REMOVE_REF, mConnectionHandler);
                IntMarshaller.Encode(toSend.Writer, mReferenceCount, mConnectionHandler);
                ByteStream buffer = mConnectionHandler.Send(toSend, true);
                mConnectionHandler.Free(buffer);
            }
            mConnectionHandler.RemoveProxy(StubId);
        }

        public void IncreaseReferenceCount()
        {
            lock (this)
            {
                mReferenceCount++;
            }
        }

        /// <summary>
        /// No arguments, so the payload is just the 9-byte header; the reply buffer is freed
        /// without being read.
        /// </summary>
        public void UnregisterClient()
        {
            int payloadSize = 9;
            ByteStream toSend = mConnectionHandler.Allocate(payloadSize);
            IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            IntMarshaller.Encode(toSend.Writer, (int)FunctionID.BPSERVERSESSION_UNREGISTERCLIENT, mConnectionHandler);
            ByteStream buffer = mConnectionHandler.Send(toSend, true);
            mConnectionHandler.Free(buffer);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The payload grows by the sizes of both arguments, and they are encoded in the same order
        /// the stub must read them: bitmapId, then ripUnitId.
        /// </summary>
        public void IncrementBitmapPersistency(int bitmapId, string ripUnitId)
        {
            int payloadSize = 9;
            payloadSize += IntMarshaller.SizeOf(bitmapId);
            payloadSize += StringMarshaller.SizeOf(ripUnitId);
            ByteStream toSend = mConnectionHandler.Allocate(payloadSize);
            IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            IntMarshaller.Encode(toSend.Writer, (int)FunctionID.BPSERVERSESSION_INCREMENTBITMAPPERSISTENCY, mConnectionHandler);
            IntMarshaller.Encode(toSend.Writer, bitmapId, mConnectionHandler);
            StringMarshaller.Encode(toSend.Writer, ripUnitId, mConnectionHandler);
            ByteStream buffer = mConnectionHandler.Send(toSend, true);
            mConnectionHandler.Free(buffer);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The whole list is sent in one message, sized and encoded by BitmapListMarshaller,
        /// instead of one call per bitmap.
        /// </summary>
        public void IncrementBitmapsPersistency(List<BitmapIdData> bitmaps)
        {
            int payloadSize = 9;
            payloadSize += BitmapListMarshaller.SizeOf(bitmaps);
            ByteStream toSend = mConnectionHandler.Allocate(payloadSize);
            IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            IntMarshaller.Encode(toSend.Writer, (int)FunctionID.BPSERVERSESSION_INCREMENTBITMAPSPERSISTENCY, mConnectionHandler);
            BitmapListMarshaller.Encode(toSend.Writer, bitmaps, mConnectionHandler, mBrokers);
            ByteStream buffer = mConnectionHandler.Send(toSend, true);
            mConnectionHandler.Free(buffer);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Same layout as IncrementBitmapPersistency, differing only in function id.
        /// </summary>
        public void DecrementBitmapPersistency(int bitmapId, string ripUnitId)
        {
            int payloadSize = 9;
            payloadSize += IntMarshaller.SizeOf(bitmapId);
            payloadSize += StringMarshaller.SizeOf(ripUnitId);
            ByteStream toSend = mConnectionHandler.Allocate(payloadSize);
            IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            IntMarshaller.Encode(toSend.Writer, (int)FunctionID.BPSERVERSESSION_DECREMENTBITMAPPERSISTENCY, mConnectionHandler);
            IntMarshaller.Encode(toSend.Writer, bitmapId, mConnectionHandler);
            StringMarshaller.Encode(toSend.Writer, ripUnitId, mConnectionHandler);
            ByteStream buffer = mConnectionHandler.Send(toSend, true);
            mConnectionHandler.Free(buffer);
            GC.KeepAlive(this);
        }

        public void DecrementBitmapsPersistency(List<BitmapIdData> bitmaps)
        {
            int payloadSize = 9;
            payloadSize += BitmapListMarshaller.SizeOf(bitmaps);
            ByteStream toSend = mConnectionHandler.Allocate(payloadSize);
            IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            IntMarshaller.Encode(toSend.Writer, (int)FunctionID.BPSERVERSESSION_DECREMENTBITMAPSPERSISTENCY, mConnectionHandler);
            BitmapListMarshaller.Encode(toSend.Writer, bitmaps, mConnectionHandler, mBrokers);
            ByteStream buffer = mConnectionHandler.Send(toSend, true);
            mConnectionHandler.Free(buffer);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The only session call here that reads a value from its reply: one boolean decoded after
        /// the send.
        /// </summary>
        public bool TestBitmapPresence(int bitmapId, string ripUnitId)
        {
            int payloadSize = 9;
            payloadSize += IntMarshaller.SizeOf(bitmapId);
            payloadSize += StringMarshaller.SizeOf(ripUnitId);
            ByteStream toSend = mConnectionHandler.Allocate(payloadSize);
            IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            IntMarshaller.Encode(toSend.Writer, (int)FunctionID.BPSERVERSESSION_TESTBITMAPPRESENCE, mConnectionHandler);
            IntMarshaller.Encode(toSend.Writer, bitmapId, mConnectionHandler);
            StringMarshaller.Encode(toSend.Writer, ripUnitId, mConnectionHandler);
            ByteStream buffer = mConnectionHandler.Send(toSend, true);
            // Like RegisterClient, a dropped connection leaves no value to return and fails this
            // assertion.
            Dus.Assert(buffer != null, "The connection was lost unexpectedly during method call but 'BpServerSession.TestBitmapPresence' has a return value or out params!");

            bool toReturn = BoolMarshaller.Decode(buffer.Reader, mConnectionHandler);
            mConnectionHandler.Free(buffer);
            GC.KeepAlive(this);
            return toReturn;
        }

        /// <summary>
        /// The listener is marshalled as a reference id, not by value; nothing is read from the
        /// reply.
        /// </summary>
        public void GetRecoverySession(IRecoveryListener listener)
        {
            int payloadSize = 9;
            payloadSize += RecoveryListenerMarshaller.SizeOf(listener);
            ByteStream toSend = mConnectionHandler.Allocate(payloadSize);
            IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
            ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
            IntMarshaller.Encode(toSend.Writer, (int)FunctionID.BPSERVERSESSION_GETRECOVERYSESSION, mConnectionHandler);
            RecoveryListenerMarshaller.Encode(toSend.Writer, listener, mConnectionHandler, mBrokers);
            ByteStream buffer = mConnectionHandler.Send(toSend, true);
            mConnectionHandler.Free(buffer);
            // Keeps the listener reachable until the call returns, along with this proxy.
            GC.KeepAlive(listener);
            GC.KeepAlive(this);
        }
    }
}
