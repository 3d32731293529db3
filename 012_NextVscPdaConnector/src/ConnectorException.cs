/*
 * Base exception for connector failures, including an incompatible protocol version.
 */
using System;

namespace NextVscPdaConnector
{

    public class ConnectorException : Exception
    {
        public ConnectorException(string message) : base(message)
        {
        }
    }

}
