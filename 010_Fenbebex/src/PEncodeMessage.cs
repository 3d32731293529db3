using System.Linq;
using Newtonsoft.Json.Linq;

namespace Fenbebex;

/// <summary>
/// One step of a card-encoding session: "scon" starts it, each "exec" runs more scripts and "econ"
/// ends it. A step without a script id belongs to the script the session started.
/// </summary>
public class PEncodeMessage : Message
{
    public enum CommandType { Start, Execute, End }

    public CommandType Command { get; }
    public string? ScriptId { get; }
    public string Description { get; }
    public string[] ScriptsToRun { get; }

    internal PEncodeMessage(JObject parameters, CommonParams commonParams, CommandType command)
        : base(commonParams)
    {
        Command = command;
        ScriptId = parameters["scriptid"]?.ToString();
        Description = GetString(parameters, "description", string.Empty);
        ScriptsToRun = Get<JArray>(parameters, "scriptstorun", new JArray()).Select(x => x.ToString()).ToArray();
    }
}
