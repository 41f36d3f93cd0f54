using System;

namespace Common
{
    /// <summary>
    /// A SOAP fault mapped to a known error; the handler puts DisplayType, CmspMessageId,
    /// ErrorCode and Message into Data.
    /// </summary>
    public class IntegrationException : Exception
    {
        public IntegrationException(string message) : base(message)
        {
        }
    }
}
