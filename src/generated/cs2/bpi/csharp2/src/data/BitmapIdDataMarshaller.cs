/*
 * Serializes a BitmapIdData as its rip unit id string followed by its int bitmap id, and SizeOf,
 * Encode and Decode must all keep that field order.
 */
using Ixvera.IFace.Dus;
using Ixvera.IFace.Ipc2;
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;
using System.IO;

namespace Ixvera.IFace.Bpi
{
	public static class BitmapIdDataMarshaller
   {
		public static int SizeOf(BitmapIdData value)
		{
			int sizeOf = 0;
			sizeOf += StringMarshaller.SizeOf(value.RipUnitId);
			sizeOf += IntMarshaller.SizeOf(value.BitmapId);
			return sizeOf;
		}

		public static void Encode(BinaryWriter toSend, BitmapIdData item, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			StringMarshaller.Encode(toSend, item.RipUnitId, ch);
			IntMarshaller.Encode(toSend, item.BitmapId, ch);
		}

		public static BitmapIdData Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			// Fields are read back in the order Encode wrote them, so reordering either method
			// breaks the wire format.
			BitmapIdData item = new BitmapIdData();
			item.RipUnitId = StringMarshaller.Decode(data, ch);
			item.BitmapId = IntMarshaller.Decode(data, ch);
			return item;
		}
   }
}
