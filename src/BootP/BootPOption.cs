/*
 * Holds one option as a code byte and its value bytes, and writes it as code, a one-byte length,
 * then the value. Value must be set before Len or ToBytes is used.
 */
using System;

namespace Oblerio.Net.BootP
{
    class BootPOption
    {
        private byte _code;
        private byte[] _value;

        public byte Code
        {
            get => _code;
            set => _code = value;
        }

        public byte Len => (byte)Value.Length;

        public byte[] Value
        {
            get => _value;
            set => _value = value;
        }

        public byte[] ToBytes()
        {
            var retBuffer = new byte[Len + 2];
            retBuffer[0] = Code;
            retBuffer[1] = Len;
            Array.Copy(Value, 0, retBuffer, 2, Len);
            return retBuffer;
        }
    }
}
