using Ixvera.IFace.Dus;
using Ixvera.IFace.Ipc2;
using Ixvera.IFace.Ipc2.MultithreaderProxy;
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;
using System;

namespace Ixvera.IFace.Bpi
{
	class RecoveryListenerProxy : IRecoveryListener, IProxy
   {
		/// <summary>
		/// Set once ReleaseReferences runs, so the finalizer does not release a second time.
		/// </summary>
		private bool mDisposed;
		private ConnectionHandler mConnectionHandler;
		private readonly IInterfaceBrokers mBrokers;
		/// <summary>
		/// Cached at construction because every message names the bpi module with this byte.
		/// </summary>
		private byte mModuleId;

		public int StubId { get; }
		/// <summary>
		/// Starts at 1 for the creation of this proxy; the whole count goes out in one remove-ref
		/// message.
		/// </summary>
		private int mReferenceCount = 1;

		internal RecoveryListenerProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
		{
			StubId = stubId;
			mConnectionHandler = connectionHandler;
			mBrokers = brokers;
			mModuleId = mConnectionHandler.GetModuleId("bpi");
		}

		~RecoveryListenerProxy()
		{
			try
			{
				if (!mDisposed)
				{
					ReleaseReferences();
				}
			}
			catch (System.Exception)
			{
				//Never allow exceptions to propagate into the finalizer thread.
			}
		}

		/// <summary>
		/// Tells the remote that we're done with this proxy. This allows the remote to perform cleanup
		/// of objects that no-one is using anymore.
		/// </summary>
		public void ReleaseReferences()
		{
			mDisposed = true;
			// When the connection is down, no message is sent, but the proxy is still removed
			// locally below.
			if(mConnectionHandler.IsConnected)
			{
				// 13 bytes are the stub id (4), module id (1), function id (4) and reference count
				// (4).
				ByteStream toSend = mConnectionHandler.Allocate(13);
				IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
				ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
				IntMarshaller.Encode(toSend.Writer, (int)Ixvera.IFace.Bpi.FunctionID.RECOVERYLISTENER__REMOVE_REF, mConnectionHandler);
				IntMarshaller.Encode(toSend.Writer, mReferenceCount, mConnectionHandler);
				// The reply is awaited only so it can be freed; its contents are not read.
				ByteStream response = mConnectionHandler.Send(toSend, true);
				mConnectionHandler.Free(response);
			}
			mConnectionHandler.RemoveProxy(StubId);
		}

		// Increase the reference count.
		public void IncreaseReferenceCount()
		{
			// Locked so that concurrent increments are not lost.
			lock (this)
			{
				mReferenceCount += 1;
			}
		}
		
		public void RecoveryAvailable(IRecoverySession session)
		{
			
			// The 9 header bytes are stub id 4, module id 1 and function id 4; the session id adds
			// 4, for 13 in total.
			int messageSize = 9;
			messageSize += RecoverySessionMarshaller.SizeOf(session);
			
			
			ByteStream messageToSend = mConnectionHandler.Allocate(messageSize);

			IntMarshaller.Encode(messageToSend.Writer, StubId, mConnectionHandler);
			ByteMarshaller.Encode(messageToSend.Writer, mModuleId, mConnectionHandler);
			IntMarshaller.Encode(messageToSend.Writer, (int)Ixvera.IFace.Bpi.FunctionID.RECOVERYLISTENER_RECOVERYAVAILABLE, mConnectionHandler);

			// RecoverySessionMarshaller writes the session's id, registering a stub for the
			// session when this end is the server.
			RecoverySessionMarshaller.Encode(messageToSend.Writer, session, mConnectionHandler, mBrokers);

			ByteStream response = mConnectionHandler.Send(messageToSend, true);
			
			
			mConnectionHandler.Free(response);
			// Keeps both session and proxy reachable until the reply arrives, so neither can be
			// finalized mid-call; this proxy's finalizer would otherwise send a remove-ref.
			GC.KeepAlive(session);
			GC.KeepAlive(this);
		}


   }
}
