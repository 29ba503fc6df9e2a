/*
 * Dispatches binary requests addressed to a wrapped IBpServerSession: Receive discards a leading
 * byte, reads an int method id, decodes that method's arguments in a fixed order, calls the
 * instance and returns a reply stream that is empty or holds a single bool. The incoming stream is
 * freed in every branch except the unsupported-method path, so arguments must be decoded before
 * the free. A remove-reference request carries an amount that is handed to the connection together
 * with this stub and its interface type. The local count starts at one and can only be adjusted by
 * the public increase and decrease methods.
 */
using Ixvera.IFace.Dus;
using Ixvera.IFace.Ipc2;
using Ixvera.Proglibs.Ipc2;
using System.Collections.Generic;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Bpi
{
   internal class BpServerSessionStub : Ixvera.Proglibs.Ipc2.IStub
   {

	// BP module identifier.
	private readonly byte mModuleId;

	private readonly ConnectionHandler mConnection;
	/// <summary>
	/// Passed to the list and listener marshallers, which need it to rebuild bitmap lists and
	/// remote listener objects.
	/// </summary>
	private readonly IInterfaceBrokers mBrokers;
	/// <summary>
	/// Starts at one, and DecreaseReferenceCount asserts that it never goes below zero.
	/// </summary>
	private int mReferenceCount = 1;


	// Stub constructor.
	// @param ch The connection associated with this stub.
	// @param instance The instance to wrap.
	internal BpServerSessionStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IBpServerSession instance)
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
	internal IBpServerSession Instance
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
	    // Every method is logged; methodId is ignored.
	    return true;
	}

	// Dispatch the given binary data received to this stub.
	// @return The data to send as result of the request.
	public ByteStream Receive(ByteStream data, ConnectionHandler ch)
	{
		ByteStream result = null;
		// The byte is read only so that the reader is positioned at the method id.
		ByteMarshaller.Decode(data.Reader, ch);
		int method = IntMarshaller.Decode(data.Reader, ch);
		// Values with no matching case reach the default branch.
		FunctionID methodId = (FunctionID)method;
		switch (methodId)
		{
			case FunctionID.BPSERVERSESSION__REMOVE_REF:
			{
				int amount = IntMarshaller.Decode(data.Reader, ch);
				// The connection receives the amount together with this stub; the reply stays
				// empty.
				DecreaseReferenceCountLocked(amount);
				result = ch.Allocate(0);
				ch.Free(data);
				break;
			}				
			case FunctionID.BPSERVERSESSION_UNREGISTERCLIENT:
			{
				// No arguments follow the method id, so the request can be released at once.
				ch.Free(data);
				Instance.UnregisterClient();
				result = ch.Allocate(0);
				break;
			}				
			case FunctionID.BPSERVERSESSION_INCREMENTBITMAPPERSISTENCY:
			{
				// Arguments must be read in the order the sender wrote them: the int id first,
				// then the string.
				int bitmapId = IntMarshaller.Decode(data.Reader, ch);
				string ripUnitId = StringMarshaller.Decode(data.Reader, ch);
				ch.Free(data);
				Instance.IncrementBitmapPersistency(bitmapId, ripUnitId);
				result = ch.Allocate(0);
				break;
			}				
			case FunctionID.BPSERVERSESSION_INCREMENTBITMAPSPERSISTENCY:
			{
				// The brokers are passed along so the marshaller can build each BitmapIdData.
				List<BitmapIdData> bitmaps = BitmapListMarshaller.Decode(data.Reader, ch, mBrokers);
				ch.Free(data);
				Instance.IncrementBitmapsPersistency(bitmaps);
				result = ch.Allocate(0);
				break;
			}				
			case FunctionID.BPSERVERSESSION_DECREMENTBITMAPPERSISTENCY:
			{
				int bitmapId = IntMarshaller.Decode(data.Reader, ch);
				string ripUnitId = StringMarshaller.Decode(data.Reader, ch);
				ch.Free(data);
				Instance.DecrementBitmapPersistency(bitmapId, ripUnitId);
				result = ch.Allocate(0);
				break;
			}				
			case FunctionID.BPSERVERSESSION_DECREMENTBITMAPSPERSISTENCY:
			{
				List<BitmapIdData> bitmaps = BitmapListMarshaller.Decode(data.Reader, ch, mBrokers);
				ch.Free(data);
				Instance.DecrementBitmapsPersistency(bitmaps);
				result = ch.Allocate(0);
				break;
			}				
			case FunctionID.BPSERVERSESSION_TESTBITMAPPRESENCE:
			{
				int bitmapId = IntMarshaller.Decode(data.Reader, ch);
				string ripUnitId = StringMarshaller.Decode(data.Reader, ch);
				ch.Free(data);
				
				bool returnValue = Instance.TestBitmapPresence(bitmapId, ripUnitId);
				

				// The reply buffer is sized from the encoded bool before it is allocated and
				// written.
				int resultMessageSize = 0;
				
				resultMessageSize += BoolMarshaller.SizeOf(returnValue);
				result = ch.Allocate(resultMessageSize);
				BoolMarshaller.Encode(result.Writer, returnValue, ch);
				
				
				break;
			}				
			case FunctionID.BPSERVERSESSION_GETRECOVERYSESSION:
			{
				// The decoded listener is handed to the session; no value comes back, so the reply
				// is empty.
				IRecoveryListener listener = RecoveryListenerMarshaller.Decode(data.Reader, ch, mBrokers);
				ch.Free(data);
				Instance.GetRecoverySession(listener);
				result = ch.Allocate(0);
				break;
			}				
			default:
				// The result stays null on this path, so the caller receives no reply stream.
				Ixvera.Proglibs.Dus.Dus.Fatal("Unsupported method: " + method, "DUS", "C:\\agent01\\_work\\5\\b\\Release_Win32\\interfaces\\InterMediates\\bpi.ifcodegen\\generated\\cs2\\bpi\\csharp2\\src\\BpServerSessionStub.cs", 185);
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
		// For example, a count of 3 and an amount of 2 leave 1, which is returned; an amount
		// larger than the count fails the assertion.
		mReferenceCount -= amount;
		Ixvera.Proglibs.Dus.Dus.Assert(mReferenceCount >= 0, "Negative reference count", "DUS", "C:\\agent01\\_work\\5\\b\\Release_Win32\\interfaces\\InterMediates\\bpi.ifcodegen\\generated\\cs2\\bpi\\csharp2\\src\\BpServerSessionStub.cs", 203);
		return mReferenceCount;
	}

	private void DecreaseReferenceCountLocked(int amount)
	{
	    // Passes the interface type along with this stub and the amount.
	    mConnection.DecreaseStubReferenceCount(this, amount, typeof(IBpServerSession));
	}

   }

}
