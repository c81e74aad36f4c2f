/*
 * Makes disposal of a CryptoStream write out the transform's final block if it has not been
 * flushed yet, then passes disposing as false to the base Dispose.
 */
using System.Security.Cryptography;
using System.IO;

namespace Talvavan.BRIVETOR
{
    internal class CryptoStreamFixed : CryptoStream
    {
        public CryptoStreamFixed(Stream stream, ICryptoTransform transform, CryptoStreamMode mode) : base(stream, transform, mode)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (!base.HasFlushedFinalBlock)
            {
                base.FlushFinalBlock();
            }
            base.Dispose(false);
        }
    }
}
