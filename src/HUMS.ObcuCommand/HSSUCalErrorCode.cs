namespace HUMS.ObcuCommand
{
	/// <summary>
	/// Defines error codes reported by calibration operations.
	/// </summary>
	public enum HSSUCalErrorCode
	{
		/// <summary>
		/// Zero is the default value, so an unset code reads as NoError.
		/// </summary>
		NoError = 0,
		IncorrectOrientation = 1,
		SampleCountMismatch = 2,
		SRValueMismatch = 3,
		DataFileMissing = 4
	}
}
