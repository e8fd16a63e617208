// Stand-in for the Java interop of Xamarin.Android: Java.Lang (Object over managed arrays, Integer, Runtime),
// Java.IO.File and Java.Nio's byte buffers, as the TensorFlow Lite binding takes them.
using System;

namespace Java.Lang
{
    public class Object
    {
        internal System.Array Array;

        // The wrapped array is the one the interpreter writes into; ToArray hands back that very array.
        public static Object FromArray(object array) => new Object { Array = (System.Array)array };
        public T[] ToArray<T>() => (T[])Array;
    }

    public sealed class Integer : Object
    {
        internal readonly int Value;
        public Integer(int value) => Value = value;
    }

    public sealed class Runtime : Object
    {
        static readonly Runtime Current = new Runtime();
        public static Runtime GetRuntime() => Current;
        public int AvailableProcessors() => Environment.ProcessorCount;
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        internal readonly string Path;
        public File(string pathname) => Path = pathname;
    }
}

namespace Java.Nio
{
    public abstract class Buffer : Java.Lang.Object
    {
        internal int Position, Limit;

        public Buffer Rewind()
        {
            Position = 0;
            return this;
        }
    }

    public sealed class ByteOrder : Java.Lang.Object
    {
        internal readonly bool LittleEndian;
        ByteOrder(bool littleEndian) => LittleEndian = littleEndian;
        internal static readonly ByteOrder BigEndian = new ByteOrder(false), LittleEndianOrder = new ByteOrder(true);
        public static ByteOrder NativeOrder() => BitConverter.IsLittleEndian ? LittleEndianOrder : BigEndian;
    }

    public sealed class ByteBuffer : Buffer
    {
        internal byte[] Bytes;
        internal ByteOrder ByteOrder = ByteOrder.BigEndian;

        public static ByteBuffer AllocateDirect(int capacity) => new ByteBuffer { Bytes = new byte[capacity], Limit = capacity };
        public static ByteBuffer Wrap(byte[] array, int offset, int length) =>
            new ByteBuffer { Bytes = array, Position = offset, Limit = offset + length };

        public ByteBuffer Order(ByteOrder bo)
        {
            ByteOrder = bo;
            return this;
        }

        // Copies src's remaining bytes here, moving on both positions.
        public ByteBuffer Put(ByteBuffer src)
        {
            int n = src.Limit - src.Position;
            if (n > Limit - Position) throw new InvalidOperationException("BufferOverflowException");
            System.Array.Copy(src.Bytes, src.Position, Bytes, Position, n);
            src.Position += n;
            Position += n;
            return this;
        }

        // The buffer's bytes 0 to its limit read as floats in its byte order, as a model reads its input.
        internal float[] ReadFloats()
        {
            var floats = new float[Limit / 4];
            for (int i = 0; i < floats.Length; i++)
            {
                var span = new ReadOnlySpan<byte>(Bytes, i * 4, 4);
                floats[i] = ByteOrder.LittleEndian ? System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(span)
                                                   : System.Buffers.Binary.BinaryPrimitives.ReadSingleBigEndian(span);
            }
            return floats;
        }
    }
}
