/*
 * Parses the command line into either a server run or a client run; the client run drives one
 * session through a fixed order of calls and prints presence after the increments and again after
 * a batch decrement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Bpi.Example
{
    // The library's example: "server" runs an in-memory BPI server until Enter;
    // "client NAME RIPUNIT ID..." connects to it (BPI_HOST, else this machine) and calls each method.
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "server")
            {
                BpServerConnector.RegisterServer(new MemoryBpServer(Console.WriteLine));
                Console.WriteLine("BPI server listening on port " + Connector.Port("BPI") + "; Enter stops it");
                Console.ReadLine();
                BpServerConnector.UnregisterServer();
                return 0;
            }
            // Four or more arguments guarantee at least one id, so ids[0] below exists. A
            // non-numeric id makes int.Parse throw, and only a SocketException becomes exit code
            // 1.
            if (args.Length >= 4 && args[0] == "client")
            {
                try
                {
                    RunClient(args[1], args[2], args.Skip(3).Select(int.Parse).ToList());
                    return 0;
                }
                catch (SocketException e)
                {
                    Console.Error.WriteLine("Cannot connect to the BPI server: " + e.Message);
                    return 1;
                }
            }
            Console.Error.WriteLine("usage: server | client NAME RIPUNIT ID...");
            return 2;
        }

        private static void RunClient(string name, string ripUnitId, List<int> ids)
        {
            IBpServer server = BpServerConnector.Connect(Environment.GetEnvironmentVariable("BPI_HOST"));
            IBpServerSession session = server.RegisterClient(name);
            Action printPresence = () => ids.ForEach(id => Console.WriteLine("TestBitmapPresence " + id + ": " + session.TestBitmapPresence(id, ripUnitId)));
            List<BitmapIdData> bitmaps = ids.Select(id => new BitmapIdData { RipUnitId = ripUnitId, BitmapId = id }).ToList();
            session.IncrementBitmapsPersistency(bitmaps);
            // Against a fresh server with ids 5 and 7: the batch sets both to 1 and this call
            // raises 5 to 2, so both print true. After the batch decrement, 5 is at 1 and 7 is
            // gone, printing true then false. Recovery then prints true for 5, raising it to 2,
            // and false for 7, and the last decrement leaves 5 at 1.
            session.IncrementBitmapPersistency(ids[0], ripUnitId);
            printPresence();
            session.DecrementBitmapsPersistency(bitmaps);
            printPresence();
            session.GetRecoverySession(new RecoveryListener(recovery => ids.ForEach(id =>
                Console.WriteLine("TryIncrementBitmapPersistency " + id + ": " + recovery.TryIncrementBitmapPersistency(id, ripUnitId)))));
            session.DecrementBitmapPersistency(ids[0], ripUnitId);
            session.UnregisterClient();
            BpServerConnector.Disconnect(server);
        }
    }
}
