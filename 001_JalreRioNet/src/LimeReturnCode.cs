namespace JalreRio.Net
{
	/// <summary>
	/// Result of every Lime call. COMMAND_FAILED means the licence server refused the request or
	/// no licence passed the check; ERROR means the input or answer could not be used.
	/// </summary>
	public enum LimeReturnCode
	{
		SUCCESS = 0,
		ERROR = 1,
		INVALID_ARG = 2,
		COMMAND_FAILED = 3,
		ServerError = 4
	}
}
