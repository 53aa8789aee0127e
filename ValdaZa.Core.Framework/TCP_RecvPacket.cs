/*
 * Holds a received line with its parsed parameters and hands them out in order through Read,
 * converting each to the requested type or parsing it as a nested packet.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ValdaZa.Core.Framework
{
    /// <summary>
    /// Represents packet for receive.
    /// </summary>
    public class TCP_RecvPacket : TCP_NetPacket
    {
        private byte[] _rawBuffer;
        private string _rawData;

        /// <summary>
        /// Counts characters until GetBuffer has cached the UTF-8 bytes, then bytes; for non-ASCII
        /// text these differ, as 'é' is one character but two bytes.
        /// </summary>
        public override int Size { get { return _rawBuffer == null ? _rawData.Length : _rawBuffer.Length; } }

        internal TCP_RecvPacket(string rawData, List<string> parameters = null)            
        {
            _rawData = rawData;

            this.Parameters = parameters ?? new List<string>();
        }

        /// <summary>
        /// Index of the last parameter read: -1 before the first Read, and it keeps rising past the
        /// end on failed reads.
        /// </summary>
        private int _paramIdx = -1;
        public override bool CanRead()
        {
            return _paramIdx + 1 < this.Parameters.Count;
        }

        public override bool Read<T>(out T value)
        {
            value = default(T);

            if (++_paramIdx < this.Parameters.Count)
            {
                if (typeof(T).vIsTypeOf<TCP_NetPacket>())
                {
                    TCP_NetPacket innerPacket = TCP_NetPacket.Parse(this.Parameters[_paramIdx]);
                    value = innerPacket.vAs<T>();
                }
                else
                {
                    // Converted through vConvert with default(T) passed in.
                    value = this.Parameters[_paramIdx].vConvert(default(T));
                }
                
                return true;
            }

            return false;
        }

        public override TCP_NetPacket Clone()
        {
            // The clone shares the same Parameters list but starts reading again from the first
            // parameter.
            return new TCP_RecvPacket(_rawData, Parameters);
        }

        public override byte[] GetBuffer()
        {
            if (_rawBuffer == null)
            {
                _rawBuffer = Encoding.UTF8.GetBytes(_rawData);
            }

            return _rawBuffer;
        }

        public override string ToString()
        {
            return _rawData;
        }
    }
}
