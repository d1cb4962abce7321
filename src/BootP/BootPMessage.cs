using System;
using System.Collections.Generic;

namespace Oblerio.Net.BootP
{
    class BootPMessage
    {
        /// <summary>
        /// Holds the whole message; options are parsed from it and rewritten into it in place, and
        /// it only grows when the rewritten options need more room.
        /// </summary>
        protected byte[] DataBuffer;

        /// <summary>
        /// Options start at byte 240 (0xF0) and parsing stops before byte 300 (0x12C).
        /// </summary>
        protected const int BEGIN_OF_OPTIONS = 0xF0;
        protected const int END_OF_OPTIONS = 0x12C;

        private Dictionary<int, BootPOption> _options;
        public Dictionary<int, BootPOption> Options
        {
            get => _options;
            private set => _options = value;
        }

        public BootPMessage(byte[] dataBuffer)
        {
            CopyDataBuffer(dataBuffer);
            ParseOptions();
        }

        /// <summary>
        /// Writes options from offset 240, adds the end marker 0xFF and zeroes the rest. The
        /// dictionary's enumeration order decides byte order, and the buffer grows when the options
        /// and the end marker do not fit.
        /// </summary>
        public byte[] ToBytes()
        {
            var offset = BEGIN_OF_OPTIONS;
            foreach (var option in Options.Values)
            {
                var optionBytes = option.ToBytes();
                if (offset + optionBytes.Length >= DataBuffer.Length)
                    Array.Resize(ref DataBuffer, offset + optionBytes.Length + 1);
                Array.Copy(optionBytes, 0, DataBuffer, offset, optionBytes.Length);
                offset += optionBytes.Length;
            }

            InsertEndOption(ref offset);

            SetRemainingBytesToZero(offset);

            return DataBuffer;
        }

        /// <summary>
        /// Copies the input so later rewrites never touch the caller's array.
        /// </summary>
        protected void CopyDataBuffer(byte[] dataBuffer)
        {
            DataBuffer = new byte[dataBuffer.Length];
            Array.Copy(dataBuffer, DataBuffer, dataBuffer.Length);
        }

        /// <summary>
        /// Pad bytes (0x00) are one byte long; 0xFF ends the list. Each other option is code,
        /// length, value. A truncated header or value stops parsing, and a repeated code keeps the
        /// last value.
        /// </summary>
        protected void ParseOptions()
        {

            Options = new Dictionary<int, BootPOption>();

            var offset  = BEGIN_OF_OPTIONS;
            var limit   = Math.Min(END_OF_OPTIONS, DataBuffer.Length);
            while (offset < limit && DataBuffer[offset] != 0xFF)
            {
                if (DataBuffer[offset] == 0x00)
                {
                    offset++;
                }
                else
                {
                    // A code needs a following length byte.
                    if (offset + 1 >= DataBuffer.Length)
                        break;

                    var option = new BootPOption {Code = DataBuffer[offset++]};
                    var length = DataBuffer[offset++];
                    if (offset + length > DataBuffer.Length)
                        break;

                    var value  = new byte[length];
                    Array.Copy(DataBuffer, offset, value, 0, value.Length);
                    option.Value = value;

                    Options[option.Code] = option;
                    // Len equals the value length read above.
                    offset += option.Len;
                }      
            }
        }

        private void InsertEndOption(ref int offset)
        {
            DataBuffer[offset] = 0xFF;
            offset++;
        }

        private void SetRemainingBytesToZero(int offset)
        {
            Array.Clear(DataBuffer, offset, DataBuffer.Length - offset);
        }
    }
}
