namespace NextVscPdaConnector
{
    /// <summary>
    /// Raised when an error response carries the UNKNOWN_PROFILE_ID result code, so callers
    /// can tell a missing profile apart from other errors.
    /// </summary>
    public class UnknownTokenIdException : ResponseException
    {
        public UnknownTokenIdException() : base("Unknown token ID.")
        {
        }
    }
}
