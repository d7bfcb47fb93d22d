/*
 * Reads text lines from a stream like a StreamReader, but keeps Position, the byte offset just
 * past the last line returned, so a caller can save it and later resume at that exact byte. Bytes
 * are read 1024 at a time, decoded into a char buffer through one Decoder, and scanned for line
 * breaks. The byte count of each returned line and its terminator is recomputed with the encoding
 * and added to Position. At the start of reading, bytes matching the encoding's preamble are
 * skipped and counted in Position.
 */
using System;
using System.IO;
using System.Text;

namespace BELLATIA.EC2.Windows.CloudWatch.CustomLog
{
    public class PositionableFileLineReader : IPositionableFileLineReader, IDisposable
    {
        /// <summary>
        /// Byte offset in the stream of the next text not yet returned; starts at the constructor's
        /// position.
        /// </summary>
        private long _position;
        private Stream _stream;
        private Encoding _encoding;
        private Decoder _decoder;
        private byte[] _byteBuffer;
        private int _byteLen;
        /// <summary>
        /// During the preamble check, how many leading bytes have matched so far, which is also
        /// where the next stream read appends.
        /// </summary>
        private int _bytePos;
        private const int DefaultByteBufferSize = 1024;
        private char[] _charBuffer;
        private const int DefaultCharBufferSize = 4096;        
        private int _charLen;
        private int _charPos;
        private byte[] _preamble;
        /// <summary>
        /// True until the first bytes have been compared against the preamble.
        /// </summary>
        private bool _needToCheckPreamble;

        public PositionableFileLineReader(Stream stream, Encoding encoding)
            : this(stream, encoding, 0) { }       

        /// <summary>
        /// The preamble check is armed whatever the position, so it applies to the first bytes read
        /// from that offset.
        /// </summary>
        public PositionableFileLineReader(Stream stream, Encoding encoding, long position)
        {
            if (stream == null || encoding == null)
            {
                throw new ArgumentNullException(stream == null ? "stream" : "encoding");
            }

            if (position < 0)
            {
                throw new ArgumentException("Position can not be negative.");
            }

            if (!stream.CanRead)
            {
                throw new ArgumentException("Stream is not readable.");
            }

            this._position = position;
            this._stream = stream;
            if (_position != 0)
            {
                _stream.Position = _position;
            }
            this._encoding = encoding;
            this._decoder = encoding.GetDecoder();
            this._byteBuffer = new byte[DefaultByteBufferSize];
            this._charBuffer = new char[DefaultCharBufferSize];
            this._preamble = encoding.GetPreamble();
            this._needToCheckPreamble = true;
        }

        public long Position
        {
            get { return _position; }
            // Setting Position changes only the reported offset, not where the stream reads.
            set { _position = value; }
        }

        /// <summary>
        /// Returns null only when no text remains, and "" for an empty line. Text after the last
        /// line break is returned at end of stream and counted in Position.
        /// </summary>
        public string ReadLine()
        {
            if (_charPos == _charLen)
            {
                if (ReadBuffer() == 0)
                {
                    return null;
                }
            }

            StringBuilder sb = null;
            do
            {
                int i = _charPos;
                do
                {
                    char ch = _charBuffer[i];
                    if (ch == '\r' || ch == '\n')
                    {
                        string s;
                        if (sb != null)
                        {
                            sb.Append(_charBuffer, _charPos, i - _charPos);
                            s = sb.ToString();
                        }
                        else
                        {
                            s = new string(_charBuffer, _charPos, i - _charPos);
                        }
                        // Counts the line plus its break character. For UTF-8 "héllo\r\n" starting
                        // at 0, five chars plus \r give 7 bytes, and the \n handled below adds 1,
                        // leaving Position at 8.
                        _position += _encoding.GetByteCount(_charBuffer, _charPos, i - _charPos + 1);
                        _charPos = i + 1;
                        if (ch == '\r')
                        {
                            // A \r at the end of the buffer needs a refill to see whether \n
                            // follows, so \r\n is consumed as one break even when it spans two
                            // reads.
                            if (_charPos < _charLen || ReadBuffer() > 0)
                            {
                                if (_charBuffer[_charPos] == '\n')
                                {
                                    _position += _encoding.GetByteCount(_charBuffer, _charPos, 1);
                                    _charPos++;
                                }
                            }
                        }
                        return s;
                    }
                    i++;
                } while (i < _charLen);

                // No break was found in the rest of the buffer, so the partial line is counted and
                // kept before refilling.
                i = _charLen - _charPos;
                if (sb == null)
                {
                    sb = new StringBuilder(i + 80);
                }
                _position += _encoding.GetByteCount(_charBuffer, _charPos, i);
                sb.Append(_charBuffer, _charPos, i);
            } while (ReadBuffer() > 0);
            return sb.ToString();
        }

        public void Close()
        {
            Dispose();
        }

        /// <summary>
        /// Also disposes the wrapped stream, so that stream is closed together with the reader.
        /// </summary>
        public void Dispose()
        {
            if (_stream != null)
            {
                _stream.Dispose();
                _stream = null;
            }

            _encoding = null;
            _decoder = null;
            _byteBuffer = null;
            _charBuffer = null;
            _charPos = 0;
            _charLen = 0;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns the number of chars now in the char buffer, or 0 at end of stream. It discards
        /// the previous buffer content, so it is called only after those chars have been consumed.
        /// </summary>
        private int ReadBuffer()
        {
            _charLen = 0;
            _charPos = 0;

            if (!_needToCheckPreamble)
            {
                _byteLen = 0;
            }

            // The loop repeats while a read yields no chars, for example while the preamble is
            // still undecided or the decoder holds an incomplete multi-byte sequence.
            do
            {
                // if we need to check preamble, we read until we get more bytes to ensure that we successfully
                // skipped the preamble
                if (_needToCheckPreamble)
                {
                    int len = _stream.Read(_byteBuffer, _bytePos, _byteBuffer.Length - _bytePos);
                    if (len == 0)
                    {
                        if (_byteLen > 0)
                        {
                            // At end of stream during the preamble check, the few bytes gathered
                            // so far are decoded as text.
                            _charLen += _decoder.GetChars(_byteBuffer, 0, _byteLen, _charBuffer, _charLen);
                            _bytePos = 0; _byteLen = 0;
                        }
                        return _charLen;
                    }
                    _byteLen += len;
                }
                else
                {
                    _byteLen = _stream.Read(_byteBuffer, 0, _byteBuffer.Length);
                    if (_byteLen == 0)
                    {
                        return _charLen;
                    }
                }
                // While IsPreamble returns true, too few bytes have arrived to decide, so nothing
                // is decoded and the loop reads more.
                if (!IsPreamble())
                {
                    _charLen += _decoder.GetChars(_byteBuffer, 0, _byteLen, _charBuffer, _charLen);
                }
            } while (_charLen == 0);
            return _charLen;
        }

        private bool IsPreamble()
        {
            if (!_needToCheckPreamble)
            {
                return _needToCheckPreamble;
            }

            // Compares no more than the preamble's length; with an empty preamble nothing is
            // compared and the check ends at once.
            int len = (_byteLen >= (_preamble.Length)) ? (_preamble.Length - _bytePos) : (_byteLen - _bytePos);

            for (int i = 0; i < len; i++, _bytePos++)
            {
                // Any mismatch means there is no preamble, so the bytes stay in the buffer and are
                // decoded as text.
                if (_byteBuffer[_bytePos] != _preamble[_bytePos])
                {
                    _bytePos = 0;
                    _needToCheckPreamble = false;
                    break;
                }
            }

            if (_needToCheckPreamble && _bytePos == _preamble.Length)
            {
                // A full preamble is cut from the buffer and counted in Position, so offsets
                // remain file byte offsets.
                RemoveLeadingBytes(_preamble.Length);
                _position += _preamble.Length;
                _bytePos = 0;
                _needToCheckPreamble = false;
            }
            return _needToCheckPreamble;
        }

        private void RemoveLeadingBytes(int n)
        {
            Buffer.BlockCopy(_byteBuffer, n, _byteBuffer, 0, _byteLen - n);
            _byteLen -= n;
        }
    }
}
