// Stand-in for the maker's Ipc2 runtime: buffers, stub and proxy contracts and the basic
// marshallers, in BinaryWriter's little-endian layout. Only what the BPI bindings call.
using System.IO;
using System.Text;

namespace Ixvera.Proglibs.Ipc2
{
    // A reader and a writer over one buffer.
    public class ByteStream
    {
        private readonly MemoryStream mBuffer;

        internal ByteStream(MemoryStream buffer)
        {
            mBuffer = buffer;
            Reader = new BinaryReader(buffer);
            Writer = new BinaryWriter(buffer);
        }

        public BinaryReader Reader { get; }

        public BinaryWriter Writer { get; }

        internal byte[] ToArray()
        {
            Writer.Flush();
            return mBuffer.ToArray();
        }
    }

    // The side that holds an object and answers calls for it.
    public interface IStub
    {
        int Id { get; }

        object Key { get; }

        ByteStream Receive(ByteStream data, ConnectionHandler ch);

        void IncreaseReferenceCount();

        int DecreaseReferenceCount(int amount);
    }

    // The side that calls an object held across the connection.
    public interface IProxy
    {
        int StubId { get; }

        void ReleaseReferences();

        void IncreaseReferenceCount();
    }

    public static class IntMarshaller
    {
        public static int SizeOf(int value)
        {
            return sizeof(int);
        }

        public static void Encode(BinaryWriter toSend, int value, ConnectionHandler ch)
        {
            toSend.Write(value);
        }

        public static int Decode(BinaryReader data, ConnectionHandler ch)
        {
            return data.ReadInt32();
        }
    }

    public static class ByteMarshaller
    {
        public static void Encode(BinaryWriter toSend, byte value, ConnectionHandler ch)
        {
            toSend.Write(value);
        }

        public static byte Decode(BinaryReader data, ConnectionHandler ch)
        {
            return data.ReadByte();
        }
    }

    public static class BoolMarshaller
    {
        public static int SizeOf(bool value)
        {
            return sizeof(bool);
        }

        public static void Encode(BinaryWriter toSend, bool value, ConnectionHandler ch)
        {
            toSend.Write(value);
        }

        public static bool Decode(BinaryReader data, ConnectionHandler ch)
        {
            return data.ReadBoolean();
        }
    }

    // A string is its UTF-8 byte count, then the bytes; null is the count -1.
    public static class StringMarshaller
    {
        public static int SizeOf(string value)
        {
            return sizeof(int) + (value == null ? 0 : Encoding.UTF8.GetByteCount(value));
        }

        public static void Encode(BinaryWriter toSend, string value, ConnectionHandler ch)
        {
            if (value == null)
            {
                toSend.Write(-1);
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            toSend.Write(bytes.Length);
            toSend.Write(bytes);
        }

        public static string Decode(BinaryReader data, ConnectionHandler ch)
        {
            int length = data.ReadInt32();
            return length < 0 ? null : Encoding.UTF8.GetString(data.ReadBytes(length));
        }
    }
}
