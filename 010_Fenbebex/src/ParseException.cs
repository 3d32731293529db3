using ServiceApi;
using System;

namespace Fenbebex;

/// <summary>
/// A message field that was present but could not be read, with the error detail that names it.
/// </summary>
public sealed class ParseException(ErrorDetail errorDetail, string message) : Exception(message)
{
    public ErrorDetail ErrorDetail { get; } = errorDetail;
}
