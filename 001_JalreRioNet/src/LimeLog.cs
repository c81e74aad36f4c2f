/*
 * Event data pairing a message with a level, which defaults to INFO when only a message is given.
 */
using System;

namespace JalreRio.Net
{
	public class LimeLog : EventArgs
	{
		public LimeLogLevel Level { get; private set; }
		public string Message { get; private set; }
		public LimeLog(string message) : this(LimeLogLevel.INFO, message) { }
		public LimeLog(LimeLogLevel level, string message)
		{
			Level = level;
			Message = message;
		}
	}
}
