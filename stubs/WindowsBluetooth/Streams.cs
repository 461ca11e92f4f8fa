// Stand-in for Windows.Storage.Streams (WinRT) and the buffer extension of
// System.Runtime.WindowsRuntime: only the members the project calls.
using System.Collections.Generic;
using System.Text;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    public class Buffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal Buffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        public uint Length => (uint)Bytes.Length;
    }

    public class DataWriter
    {
        private readonly List<byte> _bytes = new List<byte>();

        /// <summary>Writes the string as UTF-8, the writer's default encoding.</summary>
        public uint WriteString(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            _bytes.AddRange(bytes);
            return (uint)bytes.Length;
        }

        public IBuffer DetachBuffer()
        {
            var buffer = new Buffer(_bytes.ToArray());
            _bytes.Clear();
            return buffer;
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static byte[] ToArray(this IBuffer source)
        {
            return (byte[])((global::Windows.Storage.Streams.Buffer)source).Bytes.Clone();
        }
    }
}
