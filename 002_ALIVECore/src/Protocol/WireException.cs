using System;

namespace ALIVE.Core.Protocol;

/// <summary>
/// Raised when bytes cannot be read or written as the wire format describes (Protocol §4.6).
/// </summary>
public sealed class WireException : Exception
{
    /// <summary>The closest code from Protocol §4.8, so a caller can choose a reply.</summary>
    public ErrorCode Code { get; } = ErrorCode.Malformed;

    /// <summary>
    /// Constructors that take no code leave Code at Malformed, as does the invalid-UTF-8 case in
    /// WireReader.ReadString.
    /// </summary>
    public WireException() { }

    public WireException(string message) : base(message) { }

    public WireException(string message, Exception innerException) : base(message, innerException) { }

    public WireException(ErrorCode code, string message) : base(message)
    {
        Code = code;
    }
}
