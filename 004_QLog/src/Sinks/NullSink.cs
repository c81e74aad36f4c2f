/*
 * A sink that starts disabled, runs synchronously and discards every string or byte write.
 */
using QLog.Sinks;

namespace QLog.Sinks
{
    public class NullSink : QLogSink
    {
        public NullSink() : base(async: false)  {
            // While disabled, the base Log method returns before filtering or formatting any item.
            Enabled = false;
        }
        internal override void Write(string line)  {}
        internal override void Write(byte[] data)  {}    
    }
}
