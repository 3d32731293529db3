using System;
using System.Linq;
using Core;
using Fenbebex;
using ServiceApi;

namespace RequestExecution;

static class PingMsgExecute
{
    public static MessageResponse Execute(Fenbebex.PingMessage msg)
    {
        // Device details are only built when the ping asks for them; otherwise the response gets
        // null.
        var d = msg.DeviceInformation
            ? new DeviceInformation(WindowsBuildInfo.Build, AppGlobals.Current.Version)
            : null;
        // Lists only stored profiles whose box lives on the same server authority the reply goes
        // to; a message with no reply address lists none.
        var p = msg.ProfileInformation
            ? from x in ProfileStore.Stored()
                where x.BoxUri != null
                where x.BoxUri.Authority == msg.ReplyTo?.Authority
                where x.Type.IsStoredType()
                select x
            : null;
        return Fenbebex.PingResponse.Create(d, p);
    }
}
