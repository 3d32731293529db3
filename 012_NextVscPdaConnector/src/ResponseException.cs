/*
 * Raised when a service reply is an error, unexpected, or lacks a version.
 */
namespace NextVscPdaConnector
{
    public class ResponseException : ConnectorException
    {
        public ResponseException(string message) : base(message)
        {
        }
    }

}
