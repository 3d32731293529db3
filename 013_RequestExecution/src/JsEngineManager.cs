/*
 * Keeps one script runner per script ID in a static dictionary and runs batches of scripts through
 * it, returning each result in input order. StartScript must come first: it ends any runner
 * already under that ID, picks 32- or 64-bit mode from the first script's first line, then runs
 * the whole batch. ExecuteScript reuses the runner, and EndScript disposes and removes it.
 */
using JsEngineBridge;
using Logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Threading.Tasks;

namespace RequestExecution
{
    public static class JsEngineManager
    {
        private const String MATCH_PLATFORM = "DetectBinaryPlatform('";
        private const String RUNAS32B = "RunAs32b();";

        /// <summary>
        /// Shared by every caller without locking; an ID holds at most one runner because
        /// StartScript ends the old one before adding.
        /// </summary>
        private static readonly IDictionary<String, IScriptRunner> context = new Dictionary<String, IScriptRunner>();

        public async static Task<String[]> StartScript(String scriptId, String[] scripts)
        {
            if (context.ContainsKey(scriptId))
            {
                Log.Warn($"JS context {scriptId} already exists.");
                EndScript(scriptId);
            }

            // First() throws on an empty array before any runner is created.
            var scriptRunner = await ScriptRunner.Setup(DetermineRunAs64OnScript(scripts.First()));
            context.Add(scriptId, scriptRunner);

            return await ExecuteScript(scriptId, scripts);
        }

        public async static Task<String[]> ExecuteScript(String scriptId, String[] scripts)
        {
            var scriptRunResponses = new List<String>();
            // Fails when StartScript was never called for this ID or EndScript already removed it.
            if (!context.TryGetValue(scriptId, out var scriptRunner))
            {
                throw new Exception($"Unknown script ID without started connection. ScriptId: {scriptId}");
            }

            // Each run is awaited before the next starts, so responses line up with the input
            // scripts.
            foreach (string script in scripts)
            {
                scriptRunResponses.Add(await scriptRunner.Run(script));
            }

            return scriptRunResponses.ToArray();
        }

        public static void EndScript(String scriptId)
        {
            // The indexer throws for an unknown ID, so Remove is not reached then.
            context[scriptId].Dispose();
            context.Remove(scriptId);
        }

        private static Boolean DetermineRunAs64OnScript(String firstScript)
        {
            // Splitting "A\r\nB" gives "A", "", "B"; a script starting with a line break yields an
            // empty first line, which matches neither prefix and falls through to 64-bit.
            var firstLine = firstScript.Split('\r', '\n').FirstOrDefault();
            if (firstLine != null)
            {
                if (firstLine.StartsWith(MATCH_PLATFORM))
                {
                    return Detect64FromTargetPath(firstLine);
                }
                else if (firstLine.StartsWith(RUNAS32B))
                {
                    // Windows 32 bit by initscript, thats all we will know
                    return false;
                }
            }

            // Return Windows 64 bit by default
            return true;
        }

        private static Boolean Detect64FromTargetPath(String line)
        {
            // Example: the line DetectBinaryPlatform('C:\\app\\x.dll'); becomes C:\app\x.dll; Trim
            // strips only the ends.
            var path = line.Replace(MATCH_PLATFORM, "")
                .Trim('(', ')', ';', '\'', ' ')
                .Replace("\\\\", "\\");

            Log.Info($"Try to detect 32/64 bit on file '{path}'");
            return Isx64(path); ;
        }

        public static Boolean Isx64(String targetPath)
        {
            if (!File.Exists(targetPath))
            {
                throw new ArgumentException($"File did not exist on path: {targetPath}");
            }

            using (var filestream = new FileStream(targetPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (var headersFile = new PEReader(filestream))
                {
                    var machineType = headersFile.PEHeaders.CoffHeader.Machine;
                    Log.Info($"What type of DLL: {machineType}");

                    // Any machine type other than these three throws instead of picking a default.
                    switch (machineType)
                    {
                        case Machine.I386:
                            return false;
                        case Machine.Amd64: // x86 64-bit
                        case Machine.Arm64: // ARM 64-bit boi :D.
                            return true;
                        default:
                            throw new ArgumentException($"Can not detect aritechture on value: {machineType}");
                    }
                }
            }
        }
    }
}
