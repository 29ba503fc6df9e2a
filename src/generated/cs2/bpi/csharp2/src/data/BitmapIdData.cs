/*
 * Holds a mutable data class that names one bitmap by rip unit id and bitmap id, with value
 * equality over both fields so instances can be matched or used as hash keys.
 */
using Ixvera.IFace.Dus;
using Ixvera.IFace.Ipc2;
using System.Linq;
using System.Text;

namespace Ixvera.IFace.Bpi
{
	public class BitmapIdData
   {

		public BitmapIdData()
		{
		}

		/// <summary>
		/// Both fields are a string and an int, so the copy shares nothing that can change under
		/// it.
		/// </summary>
		public BitmapIdData(BitmapIdData orig)
		{
			RipUnitId = orig.RipUnitId;
			BitmapId = orig.BitmapId;
		}

		/// <summary>
		/// Defaults to empty rather than null, though the setter can still store null; hashing,
		/// equality and ToString all accept null.
		/// </summary>
		public string RipUnitId { get; set; } = "";

		public int BitmapId { get; set; }

		public override int GetHashCode()
		{
			// The hash is an XOR of the field hashes; with a null RipUnitId and BitmapId 7, the
			// result is 7, because int.GetHashCode returns the value itself.
			int hashCode = 0;
			if(RipUnitId != null)
			{
				hashCode ^= RipUnitId.GetHashCode();
			}
#pragma warning disable CS0660
#pragma warning disable CS0661
			hashCode ^= BitmapId.GetHashCode();
#pragma warning restore CS0660
#pragma warning restore CS0661
			return hashCode;
		}

		public override bool Equals(object obj)
		{
			// Delegates to ==, so Equals and the operator never disagree.
			return obj is BitmapIdData && this == (BitmapIdData)obj;
		}

		public static bool operator ==(BitmapIdData lhs, BitmapIdData rhs)
		{
			bool retVal = true;
			// The same reference, including both null, is equal; exactly one null is not.
			if (ReferenceEquals(lhs, rhs)) { return true; }
			if (ReferenceEquals(lhs, null) || ReferenceEquals(rhs, null)) { return false; }
			// String == compares content, and two null ids count as equal.
			retVal &= lhs.RipUnitId == rhs.RipUnitId;
			retVal &= lhs.BitmapId == rhs.BitmapId;
			return retVal;
		}
		public static bool operator !=(BitmapIdData lhs, BitmapIdData rhs) { return !(lhs == rhs); }

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("BitmapIdData");
			if (RipUnitId != null)
			{
				sb.Append("; ripUnitId=");
				sb.Append(RipUnitId.ToString());
			}
			else
			{
				sb.Append("; ripUnitId='none'");
			}
			sb.Append("; bitmapId=");
			sb.Append(BitmapId.ToString());
			return sb.ToString();
		}
   }
}
