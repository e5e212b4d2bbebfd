using System;

namespace CysaRio;

/// <summary>
/// A nonzero result from a native oscar call.
/// </summary>
public class ApiException : Exception
{
    public ApiException(int result, string message) : base($"{message} (code {result})")
    {
        Result = result;
    }

    /// <summary>The native result code.</summary>
    public int Result { get; }
}
