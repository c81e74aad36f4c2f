using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace QLog.Formatters
{
    /// <summary>
    /// Writes a binary .qlog file: a 128-byte header, 4-byte-aligned entry blocks each starting
    /// with its own length, then an index and a 32-byte footer.
    /// </summary>
    public class BinaryFormat : QLogFormatter
    {
        private byte QLOGFILEVERSION = 0;

        private string QLOGMAGIC = "QLOG";
        private string QLOGINDEXMAGIC = "QIDX";
        private string QLOGFOOTERMAGIC = "GOLQ";

        /// <summary>
        /// A block's length is stored in a UInt16, so blocks are capped at 0xfffc, which is also a
        /// multiple of 4.
        /// </summary>
        private const int MAXPAYLOAD = 0xfffc;      // 65-4 = 65532 bytes max for a single log item
        private long currOffset = 0;

        // these are used to create an index entry, for every 16 entries we store the offset and ticks for
        // the next entry. This is calculated on the fly, to avoid the overhead of reading entire file to build it

        long nextIndexTimestamp = 0;
        long nextIndexOffset = 0;
        UInt16 nextIndexCount = 0;
        /// <summary>
        /// One index entry (offset then UTC ticks, 16 bytes) is recorded for every 16 blocks; a
        /// partial group at the end is not indexed.
        /// </summary>
        private const UInt16 IndexBlocksPerEntry = 16;
        private List<Int64> Index = new List<long>();
        int totalBlockCount = 0;

        internal override bool isBinary { get { return true; } }
        internal override string Extension { get { return "qlog"; } }
        public override bool ReplaceControlCharacters { get { return false; } }

        // if set, includes the hostname, application, version, and logger for each entry.
        public bool IncludeSource { get; set; }


        // Write a 128 byte header with magic, application meta data, start time etc.
        internal override byte[] HeaderBinary()
        {
            // header is always a fixed size, 128 bytes, which is intended to contain app information and other
            // useful data for a log analysis app, it compresses well, and quite honestly is probably pointless
            // in terms of legitimate analysis, however is provided anyway to create a safety net for such things.

            unchecked // Let overflow occur without exceptions
            {
                byte byteCount = 128;
                // Entry offsets start right after the header, so the header must be produced
                // before any entry.
                currOffset = byteCount;
                resetIndex();       // resets total count, next index block counters, etc.

                using (var ms = new MemoryStream())
                using (var bw = new BinaryWriter(ms, Encoding.ASCII))
                {
                    // Writing a char[] writes the characters without a length prefix, so each
                    // magic takes exactly four ASCII bytes.
                    bw.Write(QLOGMAGIC.ToCharArray()); // magic
                    bw.Write(byteCount);        // total header byte count
                    bw.Write((byte)0);          // header flags
                    bw.Write(QLOGFILEVERSION);  // binary file version v0.x
                    bw.Write((byte)0);          // 0 = none, 1 = gzip, 2 = snappy, 3, 4 ... undefined (someone may want to add encryption or compression at the block level)

                    bw.Write(DateTime.UtcNow.Ticks);        // UTC ticks marking the beginning of the log
                    bw.Write((Int64)0);         // not applicable
                    bw.Write((Int64)0);         // not applicable

                    // Fixed 16-character fields: longer names are cut and shorter ones padded with
                    // NULs.
                    bw.Write(GetChars(QLogManager.hostname, 16));       // hostname
                    bw.Write(GetChars(QLogManager.processName, 16));    // process name

                    // The written fields take fewer than 128 bytes; SetLength zero-fills the
                    // stream up to the fixed header size.
                    bw.BaseStream.SetLength(byteCount);
                    return ms.ToArray();
                }
            }
        }


        internal char[] GetChars(string txt, int len)
        {
            // returns a string of at least len, padded with nulls and converted to a char[]
            if (txt == null)
                txt = "";
            // Returns exactly len characters: cut to len when longer, NUL-padded when shorter.
            return txt.PadRight(len, '\0').Substring(0, len).ToCharArray();
        }


        internal override byte[] FooterBinary()
        {

            unchecked // Let overflow occur without exceptions
            {
                var indexBytes = Index.SelectMany(i => BitConverter.GetBytes(i)).ToArray();
                byte byteCount = 32;

                using (var ms = new MemoryStream())
                using (var bw = new BinaryWriter(ms, Encoding.ASCII))
                {

                    // write the index before the footer, since it's easier to read it back the "right way"
                    // index header for reading block count, next index entry info, meta data for future version, etc.
                    bw.Write(QLOGINDEXMAGIC.ToCharArray());         // magic - index
                    // The size counts the 16-byte index header (magic, size, block count, blocks
                    // per entry and reserved) plus the entry array.
                    bw.Write(indexBytes.Length + 16);               // index plus trailing index meta header size
                    bw.Write(totalBlockCount);                      // how many log block entries
                    bw.Write(IndexBlocksPerEntry);                  // for future versions, binary search meta data
                    bw.Write((UInt16)0);                            // undefined
                    bw.Write(indexBytes);                           // the actual index entry array

                    // footer trailer
                    bw.Write(QLOGFOOTERMAGIC.ToCharArray());        // magic - footer
                    bw.Write(byteCount);                            // total footer byte count
                    bw.Write((byte)0);                              // log file remains valid without the index or footer trailer? No compression of extra data supported
                    bw.Write((UInt16)0);                            // padding for memory alignment and future use

                    // currOffset is the header plus all blocks, i.e. where the index starts.
                    bw.Write(currOffset);                           // duplicate entry of the final file size without footer (so it can be skipped easily)
                    bw.Write(indexBytes.Length + 16);               // Size of the index indirection block
                    bw.Write((Int64)0);                             // undefined space (Q&D checksum of log data? CRC32 from a checksum func?)
                    bw.Write((UInt32)0xFFFFFFFF);                   // log slice number? e.g. some apps might want to keep daily read/write log files?
                    // Resets the index state so a new file can start.
                    resetIndex();
                    currOffset = 0;
                    return ms.ToArray();
                }
            }
        }


        internal override byte[] FormatBinary(QLogItem item)
        {
            unchecked // Let overflow occur without exceptions
            {
                // base.Format renders the layout text and is called before anything is written;
                // its result becomes the message string.
                var LogLine = base.Format(item);
                QLogBinFlags flags = QLogBinFlags.None;

                // determine what flags we'll need on this log entry
                if (IncludeSource)
                    flags |= QLogBinFlags.SourcePresent;

                if (item.Data != null && item.Data.Length != 0)
                    flags |= QLogBinFlags.DataPresent;

                if (!string.IsNullOrEmpty(item.CallerFile) && !string.IsNullOrEmpty(item.CallerMethod))
                    flags |= QLogBinFlags.TracePresent;

                using (var ms = new MemoryStream())
                using (var bw = new BinaryWriter(ms, Encoding.UTF8))
                {
                    // Placeholder length; the real length and final flags are written over these
                    // bytes once the block size is known.
                    bw.Write((UInt16)0);                                 // header byte count
                    bw.Write((byte)flags);                               // attributes

                    bw.Write((byte)item.Level);                          // logging level
                    bw.Write(item.LogSequence);                          // log item number
                    bw.Write(item.Timestamp.UtcTicks);                   // .ticks for maximum future compatibility, but saves 4 bytes per entry to use unix 
                    // The offset in minutes is cast to UInt16, so negative offsets wrap, e.g. -300
                    // is stored as 65236.
                    bw.Write((UInt16)item.Timestamp.Offset.TotalMinutes);// keeping it in local time is easier.

                    bw.Write(item.PID);                                  // process/thread identity
                    bw.Write(item.ThreadID);                             // read as "((Thread-34)" but stored as uint
                    // BinaryWriter strings carry a 7-bit encoded length prefix followed by UTF-8
                    // bytes.
                    bw.Write(item.ThreadName ?? "");

                    // more verbose messages
                    if (flags.HasFlag(QLogBinFlags.SourcePresent))
                    {
                        // A missing value is written as "", since BinaryWriter.Write fails on null.
                        bw.Write(item.Hostname ?? "");
                        bw.Write(item.Application ?? "");
                        bw.Write(item.AppVersion ?? "");
                        bw.Write(item.LoggerName ?? "");
                    }

                    // trace messages
                    if (flags.HasFlag(QLogBinFlags.TracePresent))
                    {
                        bw.Write(item.CallerMethod ?? "");
                        bw.Write(item.CallerFileName ?? ""); // strips source path, since someone probably gave it to us in a PRIVATE SYMBOLS StackTrace!
                        bw.Write(item.CallerLine);
                    }

                    bw.Write(LogLine ?? "");           // Message goes at the end, since we have to assume it will be "big" and ReadString is 7-bit until the array is full

                    // binary data with item
                    if (flags.HasFlag(QLogBinFlags.DataPresent))
                    {
                        bw.Write(item.DataType);                // send the type along with the data
                        // The data length is stored as UInt16, so data over 65535 bytes would
                        // record a wrapped length, though the block is cut to MAXPAYLOAD anyway.
                        bw.Write((UInt16)item.Data.Length);     // the actual length of the data, not an arbitrary field size (not compatible with QLog.Py)
                        bw.Write(item.Data);                    // and the data itself
                    }

                    long fileLength = bw.BaseStream.Length;

                    // make sure the size is always < UInt16 (so it fits in the first two bytes, and capped below the max field size)
                    if (fileLength > MAXPAYLOAD)
                    {
                        fileLength = MAXPAYLOAD;
                        bw.BaseStream.SetLength(fileLength);
                        flags |= QLogBinFlags.Truncated;        // add truncated flag.
                    }

                    if ((fileLength % 4) != 0)     // pad out the block to fit 4-byte alignment
                    {
                        // Rounds up to the next multiple of 4, e.g. 45 becomes 48; SetLength fills
                        // the new bytes with zeros.
                        fileLength = (fileLength + 4) >> 2 << 2;
                        bw.BaseStream.SetLength(fileLength);
                    }

                    bw.Seek(0, SeekOrigin.Begin);
                    bw.Write((UInt16)fileLength);
                    bw.Write((byte)flags);

                    // update the index with this entry (add it's offset and ticks to the rolling buffer, update the index array)
                    AddIndexEntry(currOffset, item.Timestamp.UtcTicks);
                    currOffset += fileLength;
                    return ms.ToArray();
                }
            }
        }

        internal void resetIndex()
        {
            Index = new List<Int64>();
            totalBlockCount = 0;
            nextIndexOffset = 0;
            nextIndexTimestamp = 0;
            nextIndexCount = 0;
        }

        internal void AddIndexEntry(long offset, long timestamp)
        {
            // keep the toal block count current for the index header, and update the next block index entry
            totalBlockCount++;
            // The first block of each group of 16 supplies that group's index entry.
            if (nextIndexCount == 0)
            {
                nextIndexOffset = offset;
                nextIndexTimestamp = timestamp;
            }

            // when we reach the index block count, append this index entry, and start counting again.
            if (++nextIndexCount == IndexBlocksPerEntry)
            {
                Index.Add(nextIndexOffset);
                Index.Add(nextIndexTimestamp);
                nextIndexCount = 0;
            }
        }
    }
}
