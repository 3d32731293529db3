using System;

namespace Fenbebex;

/// <summary>
/// Where a message came from and where its reply should be sent.
/// </summary>
public interface IMessageRespondInfo
{
    Uri MessageSource { get; }
    Uri ReplyTo { get; }
}
