/*
 * Turns an IRecoveryListener into a 4-byte stub id on the wire and back again, with each role set
 * by which end of the connection is the server. When the client passes a listener, it registers a
 * stub and sends that stub's id, and the server wraps the id in a proxy made by the bpi broker.
 * When the server passes one back, it sends its proxy's StubId, and the client maps that id to its
 * stub's local listener.
 */
using Ixvera.IFace.Dus;
using Ixvera.IFace.Ipc2;
using Ixvera.Proglibs.Ipc2;
using System.IO;

namespace Ixvera.IFace.Bpi
{
	public static class RecoveryListenerMarshaller
   {
		public static int SizeOf(IRecoveryListener value)
		{
			// The size is fixed because every listener travels as one Int32 id, matching the
			// single Write in Encode.
			return 4;
		}

		public static void Encode(BinaryWriter toSend, IRecoveryListener recoveryListener, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			if(ch.IsServer)
			{
				// On the server, the listener passed in must be a proxy that Decode produced
				// earlier.
				IProxy proxy = recoveryListener as IProxy;
				toSend.Write(proxy.StubId);
			}
			else
			{
				IStub stub = ch.GetOrCreateStub(recoveryListener, typeof(IRecoveryListener), (key, id, handler) => { return brokers.Bpi.MakeRecoveryListenerStub(key, id, handler, brokers, recoveryListener); } );
				toSend.Write(stub.Id);
			}
		}

		public static IRecoveryListener Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
         IRecoveryListener result = null;

			int stubId = data.ReadInt32();
			if(ch.IsServer)
			{
				result = ch.GetOrCreateProxy(stubId, (id, handler) => { return brokers.Bpi.MakeRecoveryListenerProxy(id, handler, brokers); } ) as IRecoveryListener;
			}
			else
			{
				IStub stub = ch.GetStub(stubId);
				result = brokers.Bpi.GetRecoveryListenerInstance(stub);
			}
			return result;
		}
   }
}
