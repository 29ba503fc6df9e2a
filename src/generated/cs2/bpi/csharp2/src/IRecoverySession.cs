/*
 * Declares the recovery session, whose only call tries to raise one bitmap's persistency and
 * returns a bool.
 */
using Ixvera.IFace.Dus;
using Ixvera.IFace.Ipc2;

namespace Ixvera.IFace.Bpi
{
	public interface IRecoverySession
   {

		bool TryIncrementBitmapPersistency(int bitmapId, string ripUnitId);

   }
}
