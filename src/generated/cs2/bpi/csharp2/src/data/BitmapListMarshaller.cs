/*
 * Serializes a list of BitmapIdData as an Int32 count followed by each item in list order, each
 * written by BitmapIdDataMarshaller.
 */
using Ixvera.IFace.Dus;
using Ixvera.IFace.Ipc2;
using Ixvera.Proglibs.Ipc2;
using System;
using System.Collections.Generic;
using System.IO;

namespace Ixvera.IFace.Bpi
{
	public static class BitmapListMarshaller
   {
		public static int SizeOf(List<BitmapIdData> value)
		{
			// Starts at 4 for the count, so an empty list sizes to exactly 4 bytes.
			int sizeOf = sizeof(Int32);
			foreach(var item in value)
 			{
				sizeOf += BitmapIdDataMarshaller.SizeOf(item);
			}
			return sizeOf;
		}

		public static void Encode(BinaryWriter toSend, List<BitmapIdData> bitmapList, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			// The count and the items come from one copy, so the count written always matches the
			// number of items written.
			var localCopy = new List<BitmapIdData>(bitmapList);
			int size = localCopy.Count;

			toSend.Write(size);

			foreach(var item in localCopy)
			{
				BitmapIdDataMarshaller.Encode(toSend, item, ch, brokers);
			}
		}

		public static List<BitmapIdData> Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
		{
			int size = data.ReadInt32();
			// A negative count read from the wire is rejected before any item is read; a zero
			// count yields an empty list.
			if (size < 0)
			{
				throw new InvalidDataException("Invalid bitmap list size: " + size);
			}
	
			List<BitmapIdData> bitmapList = new List<BitmapIdData>();
			for (int i = 0; i < size; ++i)
			{
				bitmapList.Add(BitmapIdDataMarshaller.Decode(data, ch, brokers));
			}
			return bitmapList;
		}
   }
}
