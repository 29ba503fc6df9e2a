/*
 * Counts how many persistency holds are outstanding for each pair of RIP unit id and bitmap id,
 * shared by every client that registers. RegisterClient builds a Session bound to this server and
 * the client name. Each Session method logs with that name and sends count changes through Add,
 * which works under a lock on the shared dictionary. Only positive counts are stored, so a
 * presence check is just a key lookup. Recovery is handed out at once: the session passes itself
 * to the listener as the recovery session.
 */
using System;
using System.Collections.Generic;

namespace Ixvera.IFace.Bpi.Example
{
    // A BPI server that keeps a persistency count per (ripUnitId, bitmapId) in memory and logs each call.
    public class MemoryBpServer : IBpServer
    {
        /// <summary>
        /// The key is (ripUnitId, bitmapId), and every stored value is at least 1 because Add
        /// removes an entry instead of storing zero or less. The dictionary is also the lock object
        /// for every reader and writer.
        /// </summary>
        private readonly Dictionary<(string, int), int> mCounts = new Dictionary<(string, int), int>();
        private readonly Action<string> mLog;

        public MemoryBpServer(Action<string> log)
        {
            mLog = log;
        }

        public IBpServerSession RegisterClient(string name)
        {
            mLog("RegisterClient " + name);
            return new Session(this, name);
        }

        // Adds delta to a bitmap's count and forgets the bitmap at zero; false when it was not held.
        private bool Add(string ripUnitId, int bitmapId, int delta, bool onlyHeld = false)
        {
            lock (mCounts)
            {
                // A missing key leaves count at 0, so an absent bitmap and a zero count are the
                // same case.
                mCounts.TryGetValue((ripUnitId, bitmapId), out int count);
                if (onlyHeld && count == 0)
                {
                    return false;
                }
                // Example: count 1 with delta -1 gives 0, so the entry is removed. Count 0 with
                // delta -1 also takes the Remove branch, which has nothing to remove, so counts
                // never go below zero and decrementing an unheld bitmap still returns true.
                if (count + delta > 0)
                {
                    mCounts[(ripUnitId, bitmapId)] = count + delta;
                }
                else
                {
                    mCounts.Remove((ripUnitId, bitmapId));
                }
                return true;
            }
        }

        /// <summary>
        /// Serves as both the client session and its recovery session. It keeps no counts of its
        /// own, so one client can release another client's holds, and unregistering leaves every
        /// hold in place.
        /// </summary>
        private class Session : IBpServerSession, IRecoverySession
        {
            private readonly MemoryBpServer mServer;
            private readonly string mName;

            public Session(MemoryBpServer server, string name)
            {
                mServer = server;
                mName = name;
            }

            public void UnregisterClient()
            {
                Log("UnregisterClient");
            }

            public void IncrementBitmapPersistency(int bitmapId, string ripUnitId)
            {
                Log("IncrementBitmapPersistency " + bitmapId + " " + ripUnitId);
                mServer.Add(ripUnitId, bitmapId, 1);
            }

            public void IncrementBitmapsPersistency(List<BitmapIdData> bitmaps)
            {
                Log("IncrementBitmapsPersistency " + string.Join(", ", bitmaps));
                // Each bitmap takes the lock separately, so other sessions may act between items,
                // and a bitmap listed twice is counted twice.
                bitmaps.ForEach(b => mServer.Add(b.RipUnitId, b.BitmapId, 1));
            }

            public void DecrementBitmapPersistency(int bitmapId, string ripUnitId)
            {
                Log("DecrementBitmapPersistency " + bitmapId + " " + ripUnitId);
                mServer.Add(ripUnitId, bitmapId, -1);
            }

            public void DecrementBitmapsPersistency(List<BitmapIdData> bitmaps)
            {
                Log("DecrementBitmapsPersistency " + string.Join(", ", bitmaps));
                bitmaps.ForEach(b => mServer.Add(b.RipUnitId, b.BitmapId, -1));
            }

            public bool TestBitmapPresence(int bitmapId, string ripUnitId)
            {
                Log("TestBitmapPresence " + bitmapId + " " + ripUnitId);
                lock (mServer.mCounts)
                {
                    return mServer.mCounts.ContainsKey((ripUnitId, bitmapId));
                }
            }

            public void GetRecoverySession(IRecoveryListener listener)
            {
                Log("GetRecoverySession");
                // The callback runs synchronously, so the listener makes its recovery calls before
                // this method returns.
                listener.RecoveryAvailable(this);
            }

            public bool TryIncrementBitmapPersistency(int bitmapId, string ripUnitId)
            {
                Log("TryIncrementBitmapPersistency " + bitmapId + " " + ripUnitId);
                return mServer.Add(ripUnitId, bitmapId, 1, true);
            }

            private void Log(string call)
            {
                mServer.mLog(mName + ": " + call);
            }
        }
    }

    // A recovery listener that hands the recovery session to a caller's action.
    public class RecoveryListener : IRecoveryListener
    {
        private readonly Action<IRecoverySession> mOnAvailable;

        public RecoveryListener(Action<IRecoverySession> onAvailable)
        {
            mOnAvailable = onAvailable;
        }

        public void RecoveryAvailable(IRecoverySession session)
        {
            mOnAvailable(session);
        }
    }
}
