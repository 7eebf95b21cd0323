using System;

namespace Intel.DSA.CrossCommonCore.Models
{
    /// <summary>
    /// A response lacks a header that was asked for.
    /// </summary>
    public class MissingHeaderException : Exception
    {
        public MissingHeaderException(string headerName) : base($"Missing header: {headerName}")
        {
        }

        public MissingHeaderException(string headerName, Exception innerException) : base($"Missing header: {headerName}", innerException)
        {
        }
    }
}
