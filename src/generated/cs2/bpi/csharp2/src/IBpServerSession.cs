/*
 * Declares the server-session calls that raise or lower bitmap persistency, one bitmap at a time
 * or as a BitmapIdData list, test whether a bitmap is present, and hand over a recovery listener.
 */
using Ixvera.IFace.Dus;
using Ixvera.IFace.Ipc2;
using System.Collections.Generic;

namespace Ixvera.IFace.Bpi
{
	public interface IBpServerSession
   {

		void UnregisterClient();

		void IncrementBitmapPersistency(int bitmapId, string ripUnitId);

		void IncrementBitmapsPersistency(List<BitmapIdData> bitmaps);

		void DecrementBitmapPersistency(int bitmapId, string ripUnitId);

		void DecrementBitmapsPersistency(List<BitmapIdData> bitmaps);

		bool TestBitmapPresence(int bitmapId, string ripUnitId);

		void GetRecoverySession(IRecoveryListener listener);

   }
}
