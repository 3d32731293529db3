using System;

namespace Fenbebex;

/// <summary>
/// Where a message came from and where its reply should be sent.
/// </summary>
public interface IMessageRespondInfo
{
    Uri MessageSource { get; }
    Uri ReplyTo { get; }

    /// <summary>
    /// The relay's X-External-Id for the message: the server's reference for the flow it belongs
    /// to, or null. Replies after the first in a flow carry it as X-In-Reply-To.
    /// </summary>
    string? ExternalId { get; }
}
