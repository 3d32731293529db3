namespace MiniDriver
{
	/// <summary>
	/// Status codes a minidriver returns (SCARD_* values, see MiniDriverWrapper.errorCodes).
	/// </summary>
	public enum CardError : uint
	{
		Success = 0x00000000,
		NoKeyContainer = 0x80100030,
	}
}
