using Ixvera.IFace.Dus;
using Ixvera.IFace.Ipc2;
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Bpi
{
   /// <summary>
   /// Server-side dispatcher that forwards TryIncrementBitmapPersistency calls to the wrapped
   /// session and returns its bool result.
   /// </summary>
   internal class RecoverySessionStub : Ixvera.Proglibs.Ipc2.IStub
   {

	// BP module identifier.
	private readonly byte mModuleId;

	private readonly ConnectionHandler mConnection;
	private readonly IInterfaceBrokers mBrokers;
	/// <summary>
	/// Starts at one. REMOVE_REF subtracts the amount the proxy sends, which is its own accumulated
	/// count.
	/// </summary>
	private int mReferenceCount = 1;


	// Stub constructor.
	// @param ch The connection associated with this stub.
	// @param instance The instance to wrap.
	internal RecoverySessionStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IRecoverySession instance)
	{
		mModuleId = ch.GetModuleId("bpi");
		Key = key;
		Id = id;
		mConnection = ch;
		mBrokers = brokers;
		Instance = instance;
	}


	// Wrapped instance.
	// @return Wrapped instance.
	internal IRecoverySession Instance
	{
	    get;
	}

	// Stub identifier.
	// @return Stub identifier.
	public int Id
	{
	    get;
	}

	// Stub key.
	// @return Stub key.
	public object Key
	{
	    get;
	}

	// Log the call or not.
	// @return If the call must be logged or not.
	public bool LogCall(int methodId)
	{
	    return true;
	}

	// Dispatch the given binary data received to this stub.
	// @return The data to send as result of the request.
	public ByteStream Receive(ByteStream data, ConnectionHandler ch)
	{
		ByteStream result = null;
		// Reads past the module byte the proxy writes after the stub id. The value is ignored.
		ByteMarshaller.Decode(data.Reader, ch);
		int method = IntMarshaller.Decode(data.Reader, ch);
		FunctionID methodId = (FunctionID)method;
		switch (methodId)
		{
			case FunctionID.RECOVERYSESSION__REMOVE_REF:
			{
				int amount = IntMarshaller.Decode(data.Reader, ch);
				DecreaseReferenceCountLocked(amount);
				result = ch.Allocate(0);
				ch.Free(data);
				break;
			}				
			case FunctionID.RECOVERYSESSION_TRYINCREMENTBITMAPPERSISTENCY:
			{
				int bitmapId = IntMarshaller.Decode(data.Reader, ch);
				string ripUnitId = StringMarshaller.Decode(data.Reader, ch);
				// Both arguments must be decoded before Free. The buffer is released before
				// calling the instance.
				ch.Free(data);
				
				bool returnValue = Instance.TryIncrementBitmapPersistency(bitmapId, ripUnitId);
				

				int resultMessageSize = 0;
				
				// The reply is only the encoded bool the proxy decodes, so nothing else may be
				// written to it.
				resultMessageSize += BoolMarshaller.SizeOf(returnValue);
				result = ch.Allocate(resultMessageSize);
				BoolMarshaller.Encode(result.Writer, returnValue, ch);
				
				
				break;
			}				
			default:
				Ixvera.Proglibs.Dus.Dus.Fatal("Unsupported method: " + method, "DUS", "C:\\agent01\\_work\\5\\b\\Release_Win32\\interfaces\\InterMediates\\bpi.ifcodegen\\generated\\cs2\\bpi\\csharp2\\src\\RecoverySessionStub.cs", 90);
				break;
		}
		return result;
	}

	// Increment reference count.
	public void IncreaseReferenceCount()
	{
	    mReferenceCount++;
	}

	// Decrease the reference count.
	public int DecreaseReferenceCount(int amount)
	{
		mReferenceCount -= amount;
		// A count of 1 and a removal amount of 1 leaves 0. Any larger amount trips this.
		Ixvera.Proglibs.Dus.Dus.Assert(mReferenceCount >= 0, "Negative reference count", "DUS", "C:\\agent01\\_work\\5\\b\\Release_Win32\\interfaces\\InterMediates\\bpi.ifcodegen\\generated\\cs2\\bpi\\csharp2\\src\\RecoverySessionStub.cs", 108);
		return mReferenceCount;
	}

	private void DecreaseReferenceCountLocked(int amount)
	{
	    mConnection.DecreaseStubReferenceCount(this, amount, typeof(IRecoverySession));
	}

   }

}
