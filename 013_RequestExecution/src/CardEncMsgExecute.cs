/*
 * Routes a card-encoding script message for one session to the JavaScript engine manager and wraps
 * the outcome in a response. Execute switches on the command. Start and Execute await the engine
 * and put its string results into the response. End closes the session's script and answers with
 * the id alone. Each helper writes a trace line, keyed by the script id, before and after the
 * engine call.
 */
using System;
using System.Threading.Tasks;
using Fenbebex;
using JsEngineBridge;
using Logger;
using Newtonsoft.Json;
using CardEncMessage = Fenbebex.PEncodeMessage;
using CardEncResponse = Fenbebex.PEncodeResponse;
using Error = ServiceApi.ErrorDetail;

namespace RequestExecution;

internal static class CardEncMsgExecute
{
    /// <summary>
    /// Maps one encoding-script step (start, continue, end) for a session to a response; every
    /// exception, including an unknown command, becomes a PencodeScriptError response instead of
    /// propagating.
    /// </summary>
    public static async Task<MessageResponse> Execute(string sessionScriptId, CardEncMessage message)
    {
        try
        {
            switch (message.Command)
            {
                case CardEncMessage.CommandType.Start:
                    return CardEncResponse.Create(sessionScriptId, await StartScript(sessionScriptId, message.ScriptsToRun));
                case CardEncMessage.CommandType.Execute:
                    return CardEncResponse.Create(sessionScriptId, await ExecuteScript(sessionScriptId, message.ScriptsToRun));
                case CardEncMessage.CommandType.End:
                    await EndScript(sessionScriptId);
                    // End has no script output, so the response carries only the session id.
                    return CardEncResponse.Create(sessionScriptId);
                default:
                    // An unrecognised command lands in the catch below and is reported as
                    // PencodeScriptError.
                    throw new NotImplementedException();
            }
        }
        catch (Exception ex)
        {
            Log.Error("Card encoding script failed", ex);
            // The whole exception object is serialized with Json.NET and sent back as the error
            // detail text.
            var str = JsonConvert.SerializeObject(ex);
            return MessageResponse.CreateErrorResponse(Error.PencodeScriptError, str);
        }
    }

    private static async Task<string[]> StartScript(string scriptId, string[] scripts)
    {
        Log.Trace("Started JS, scriptId: " + scriptId);
        var res = await JsEngineManager.StartScript(scriptId, scripts);
        Log.Trace("Ended JS, scriptId: " + scriptId);
        return res;
    }

    private static async Task<string[]> ExecuteScript(string scriptId, string[] scripts)
    {
        Log.Trace("Started JS, scriptId: " + scriptId);
        var res = await JsEngineManager.ExecuteScript(scriptId, scripts);
        Log.Trace("Ended JS, scriptId: " + scriptId);
        return res;
    }

    private static Task EndScript(string scriptId)
    {
        Log.Trace("Started JS, scriptId: " + scriptId);
        // The engine's end call is not awaited. The helper returns an already completed task so
        // that the switch can await all three commands the same way.
        JsEngineManager.EndScript(scriptId);
        Log.Trace("Ended JS, scriptId: " + scriptId);
        return Task.CompletedTask;

    }
}
