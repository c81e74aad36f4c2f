/*
 * Declares the log levels; this enum holds a single level, INFO.
 */
namespace JalreRio.Net
{
	public enum LimeLogLevel
	{
		INFO
	}
}
