/*
 * Tests the BPI bindings end to end over a real loopback TCP connection. xUnit builds a new
 * instance for each test, so the constructor registers a fresh MemoryBpServer and Dispose
 * unregisters it. That server appends to mLog, which the tests check together with the return
 * values their proxies get. Some tests swap in recording brokers to see which stubs and proxies
 * get made, or to get at the raw ConnectionHandler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using Ixvera.IFace.Bpi;
using Ixvera.IFace.Bpi.Example;
using Ixvera.Proglibs.Ipc2;
using Xunit;

// BpServerConnector's instance is static: the tests that use it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixvera.IFace.Bpi.Tests
{
    public class BpiTests : IDisposable
    {
        /// <summary>
        /// The server writes its log lines here through mLog.Add, such as "RegisterClient a" and
        /// "a: UnregisterClient".
        /// </summary>
        private readonly List<string> mLog = new List<string>();

        public BpiTests()
        {
            BpServerConnector.RegisterServer(new MemoryBpServer(mLog.Add));
        }

        /// <summary>
        /// This also runs after tests that already unregistered the server or registered their own
        /// in its place.
        /// </summary>
        public void Dispose()
        {
            BpServerConnector.UnregisterServer();
        }

        [Fact]
        public void ClientRegistersAndKeepsABitmapUntilUnregistered()
        {
            IBpServer server = BpServerConnector.Connect();
            IBpServerSession session = server.RegisterClient("a");
            // The count for this bitmap goes from 0 to 1 here and back to 0 at the matching
            // decrement, so presence is expected to be true and then false.
            session.IncrementBitmapPersistency(7, "rip1");
            Assert.True(session.TestBitmapPresence(7, "rip1"));
            session.DecrementBitmapPersistency(7, "rip1");
            Assert.False(session.TestBitmapPresence(7, "rip1"));
            session.UnregisterClient();
            BpServerConnector.Disconnect(server);
            Assert.Contains("RegisterClient a", mLog);
            Assert.Contains("a: UnregisterClient", mLog);

            BpServerConnector.UnregisterServer();
            // With nothing listening on the port, the stub's ConnectImpl builds its TcpClient
            // right away, and a refused connection throws SocketException.
            Assert.Throws<SocketException>(() => BpServerConnector.Connect());
        }

        [Fact]
        public void BitmapListsReachTheServerAsTheirItems()
        {
            IBpServer server = BpServerConnector.Connect();
            IBpServerSession session = server.RegisterClient("a");
            List<BitmapIdData> bitmaps = new List<BitmapIdData>
            {
                new BitmapIdData { RipUnitId = "rip1", BitmapId = 1 },
                new BitmapIdData { RipUnitId = "rip2", BitmapId = 2 },
            };
            session.IncrementBitmapsPersistency(bitmaps);
            Assert.True(session.TestBitmapPresence(2, "rip2"));
            session.DecrementBitmapsPersistency(bitmaps);
            Assert.False(session.TestBitmapPresence(1, "rip1"));
            // Each item appears as its BitmapIdData.ToString text, in list order, joined by a
            // comma and a space (compare the formats checked in the last test).
            string items = "BitmapIdData; ripUnitId=rip1; bitmapId=1, BitmapIdData; ripUnitId=rip2; bitmapId=2";
            Assert.Contains("a: IncrementBitmapsPersistency " + items, mLog);
            Assert.Contains("a: DecrementBitmapsPersistency " + items, mLog);
            BpServerConnector.Disconnect(server);
        }

        [Fact]
        public void RecoveryListenerCallsTheServerBackFromInsideTheCallback()
        {
            IBpServer server = BpServerConnector.Connect();
            IBpServerSession session = server.RegisterClient("a");
            session.IncrementBitmapPersistency(7, "rip1");
            List<bool> answers = new List<bool>();
            // The server calls this listener back across the connection, and the listener calls
            // the server again before returning. This works because the stub runs each incoming
            // call on a thread of its own. Bitmap 7 was persisted above, so true is expected for
            // it; bitmap 8 never was, so false is expected.
            session.GetRecoverySession(new RecoveryListener(recovery =>
            {
                answers.Add(recovery.TryIncrementBitmapPersistency(7, "rip1"));
                answers.Add(recovery.TryIncrementBitmapPersistency(8, "rip1"));
            }));
            Assert.Equal(new[] { true, false }, answers);
            BpServerConnector.Disconnect(server);
        }

        [Fact]
        public void ReleasedSessionIsDroppedByTheServer()
        {
            IBpServer server = BpServerConnector.Connect();
            IBpServerSession session = server.RegisterClient("a");
            ((IProxy)session).ReleaseReferences();
            // A call on an unknown stub id fails in GetStub through Dus.Fatal on the server.
            // Dispatch sends that message back as an ERROR frame, and Complete raises it on the
            // client as InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => session.TestBitmapPresence(7, "rip1"));
            BpServerConnector.Disconnect(server);
        }

        [Fact]
        public void CustomBrokersMakeTheStubsAndProxies()
        {
            // Frees the port held by the constructor's server so the broker-using server can
            // listen on it.
            BpServerConnector.UnregisterServer();
            RecordingBrokers brokers = new RecordingBrokers();
            BpServerConnector.RegisterServerUsingBrokers(new MemoryBpServer(mLog.Add), brokers);
            IBpServer server = BpServerConnector.ConnectUsingBrokers(brokers);
            server.RegisterClient("a").IncrementBitmapPersistency(7, "rip1");
            // Server and client share one RecordingBrokers, so this single list records the
            // makings of both sides.
            Assert.Equal(new[] { "BpServerStub", "BpServerProxy", "BpServerSessionStub", "BpServerSessionProxy" }, brokers.Broker.Made);
            BpServerConnector.Disconnect(server);
        }

        [Fact]
        public void UnknownFunctionComesBackAsAnException()
        {
            RecordingBrokers brokers = new RecordingBrokers();
            // Keeps the constructor's server and only swaps brokers on the client, so that
            // MakeBpServerProxy captures the connection.
            IBpServer server = BpServerConnector.ConnectUsingBrokers(brokers);
            ConnectionHandler ch = brokers.Broker.Connection;
            // 9 bytes is the stub id (4), the module id (1) and the method number (4). The
            // MemoryStream grows past this anyway.
            ByteStream call = ch.Allocate(9);
            IntMarshaller.Encode(call.Writer, ((IProxy)server).StubId, ch);
            // This is the index of "bpi" in the connection's module list, cast to a byte; a
            // missing name gives -1, which becomes 255.
            ByteMarshaller.Encode(call.Writer, ch.GetModuleId("bpi"), ch);
            IntMarshaller.Encode(call.Writer, 99, ch);
            // GetResult rethrows the reply's exception itself, not wrapped in an
            // AggregateException, so the assertion can match its type directly.
            InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => ch.Send(call, true));
            Assert.Contains("Unsupported method: 99", e.Message);
            BpServerConnector.Disconnect(server);
        }

        [Fact]
        public void BitmapListOfNegativeSizeIsRefused()
        {
            MemoryStream data = new MemoryStream();
            // Writes a count of -1 as the list's length. Unlike StringMarshaller, where -1 means
            // null, a list decoder is expected to refuse it.
            new BinaryWriter(data).Write(-1);
            // Rewinds the stream so the reader starts at the count.
            data.Position = 0;
            Assert.Throws<InvalidDataException>(() => BitmapListMarshaller.Decode(new BinaryReader(data), null, null));
        }

        [Fact]
        public void BitmapIdDataComparesHashesAndPrints()
        {
            BitmapIdData a = new BitmapIdData { RipUnitId = "rip1", BitmapId = 7 };
            BitmapIdData copy = new BitmapIdData(a);
            BitmapIdData other = new BitmapIdData { RipUnitId = "rip1", BitmapId = 8 };
            // The copy is made with the copy constructor and compares equal by value: ==, Equals
            // and the hash codes all agree.
            Assert.True(a == copy && a.Equals(copy) && a.GetHashCode() == copy.GetHashCode());
            Assert.True(a != other && !a.Equals(other) && !a.Equals(null));
            Assert.False(a == null);
            Assert.Equal("BitmapIdData; ripUnitId=rip1; bitmapId=7", a.ToString());
            // A null RipUnitId prints as 'none'.
            Assert.Equal("BitmapIdData; ripUnitId='none'; bitmapId=8", new BitmapIdData { RipUnitId = null, BitmapId = 8 }.ToString());
        }

        /// <summary>
        /// Each override records the kind it makes and then hands off to the base broker, so the
        /// stubs and proxies it returns are the base broker's own.
        /// </summary>
        private class RecordingBroker : InterfaceBroker
        {
            public readonly List<string> Made = new List<string>();
            public ConnectionHandler Connection;

            public override IStub MakeBpServerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IBpServer instance)
            {
                Made.Add("BpServerStub");
                return base.MakeBpServerStub(key, id, ch, brokers, instance);
            }

            public override IProxy MakeBpServerProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
            {
                Made.Add("BpServerProxy");
                // Holds the client's ConnectionHandler so a test can send hand-built frames on it.
                Connection = ch;
                return base.MakeBpServerProxy(id, ch, brokers);
            }

            public override IStub MakeBpServerSessionStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IBpServerSession instance)
            {
                Made.Add("BpServerSessionStub");
                return base.MakeBpServerSessionStub(key, id, ch, brokers, instance);
            }

            public override IProxy MakeBpServerSessionProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
            {
                Made.Add("BpServerSessionProxy");
                return base.MakeBpServerSessionProxy(id, ch, brokers);
            }
        }

        private class RecordingBrokers : IInterfaceBrokers
        {
            public RecordingBroker Broker { get; } = new RecordingBroker();

            /// <summary>
            /// Supplies the recording broker wherever the bindings ask for the BPI broker.
            /// </summary>
            public InterfaceBroker Bpi => Broker;
        }
    }
}
