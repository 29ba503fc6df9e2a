/*
 * Does the same job as the listener marshaller with the roles swapped. The server owns the real
 * IRecoverySession, registers a stub for it and sends the 4-byte id, and the client wraps that id
 * in a proxy from the bpi broker. When the client passes a session back, it sends its proxy's
 * StubId, and the server maps that id to the stub's local instance. SizeOf is always 4, matching
 * the single Int32 written.
 */
using Ixvera.IFace.Dus;
using Ixvera.IFace.Ipc2;
using Ixvera.Proglibs.Ipc2;
using System.IO;

namespace Ixvera.IFace.Bpi
{
	public static class RecoverySessionMarshaller
   {
		public static int SizeOf(IRecoverySession value)
		{
			return 4;
		}

		public static void Encode(BinaryWriter toSend, IRecoverySession recoverySession, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			if(!ch.IsServer)
			{
				IProxy proxy = recoverySession as IProxy;
				toSend.Write(proxy.StubId);
			}
			else
			{
				IStub stub = ch.GetOrCreateStub(recoverySession, typeof(IRecoverySession), (key, id, handler) => { return brokers.Bpi.MakeRecoverySessionStub(key, id, handler, brokers, recoverySession); } );
				toSend.Write(stub.Id);
			}
		}

		public static IRecoverySession Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
         IRecoverySession result = null;

			int stubId = data.ReadInt32();
			if(!ch.IsServer)
			{
				result = ch.GetOrCreateProxy(stubId, (id, handler) => { return brokers.Bpi.MakeRecoverySessionProxy(id, handler, brokers); } ) as IRecoverySession;
			}
			else
			{
				IStub stub = ch.GetStub(stubId);
				result = brokers.Bpi.GetRecoverySessionInstance(stub);
			}
			return result;
		}
   }
}
