/*
 * Exposes a byte range of a file as a read-only stream whose Position, Length and Seek results
 * count from the range start. The constructor opens the file for shared reading and seeks to the
 * range start. Each read path clamps its count to the bytes left in the range, so callers reach
 * end-of-stream at the range end rather than at the file end.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Talvavan.BRIVETOR
{
    internal class FileSubStream : FileStream
    {
        long subOffset;
        long subLength;

        public FileSubStream(string path, long offset, long length)
            : base(path, FileMode.Open, FileAccess.Read, FileShare.Read)
        {
            // An offset equal to the file size is allowed and gives an empty range.
            if (offset > base.Length)
            {
                throw new ArgumentOutOfRangeException("offset", "start offset cannot be larger than filesize");
            }
            if (offset + length > base.Length)
            {
                // A range running past the end of the file is shortened: a 100-byte file with
                // offset 40 and length 100 gives Length 60.
                length = base.Length - offset;
            }

            subOffset = offset;
            subLength = length;

            base.Seek(subOffset, SeekOrigin.Begin);
        }

        public override long Position
        {
            get
            {
                return base.Position - subOffset;
            }
            set
            {
                Seek(value, SeekOrigin.Begin);
            }
        }

        public override long Length
        {
            get
            {
                return subLength;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return false;
            }
        }

        public override int Read(byte[] array, int offset, int count)
        {
            if (Position + count > Length)
            {
                // With Position 25 and Length 30, a request for 4096 bytes reads only 5.
                count = (int)(Length - Position);
            }
            return base.Read(array, offset, count);
        }

        public override IAsyncResult BeginRead(byte[] array, int offset, int numBytes, AsyncCallback userCallback, object stateObject)
        {
            if (Position + numBytes > Length)
            {
                numBytes = (int)(Length - Position);
            }
            return base.BeginRead(array, offset, numBytes, userCallback, stateObject);
        }

        // HACK: .NET 5 will insert code in ReadToEndAsync that calls ReadAsync in multiple iterations with HttpContent streaming
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            if (Position + count > Length)
            {
                count = (int)(Length - Position);
            }
            return base.ReadAsync(buffer, offset, count, cancellationToken);
        }

        public override int ReadByte()
        {
            if (Position >= Length)
            {
                return -1;
            }
            return base.ReadByte();
        }

        // FileStream.CopyTo reads on to the end of the file; copying through Read stops at the range end.
        public override void CopyTo(Stream destination, int bufferSize)
        {
            byte[] buffer = new byte[bufferSize];
            int count;
            while ((count = Read(buffer, 0, buffer.Length)) > 0)
            {
                destination.Write(buffer, 0, count);
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // Current is passed through unchanged, since it is already relative to the real file
            // position.
            switch (origin)
            {
                case SeekOrigin.Begin:
                    offset = offset >= 0 ? offset + subOffset : offset;
                    break;
                case SeekOrigin.End:
                    // Moves the end reference from the file end to the range end by taking away
                    // the bytes after the range. For a 100-byte file with offset 40 and length 30,
                    // 30 bytes follow the range, so Seek(0, End) becomes base Seek(-30, End),
                    // lands at 70 and returns 30.
                    offset = offset <= 0 ? offset - (base.Length - subOffset - Length) : offset;
                    break;
            }
            // The new position is relative to the range start, as Position reports it.
            return base.Seek(offset, origin) - subOffset;
        }
    }
}
