using System;
using System.IO;
using System.Text;
using Logger;
using Newtonsoft.Json;

namespace JsEngine
{
    /// <summary>
    /// The engine process that JsEngineBridge starts. Its caller writes one script a line, as a
    /// JSON string, to stdin; for each script it answers one line on stdout: {"Result": json}, the
    /// value as RunScriptSerialize gives it, or {"Error": text}, the JS error's message and stack.
    /// One JsEngine serves all scripts until stdin closes; then it is disposed and the process
    /// ends. The log goes to stderr.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            // Stdout carries only the answers.
            Console.SetOut(Console.Error);
            Log.SetLogConsumer(new ErrorLog());
            using (var engine = new JsEngine())
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    object answer;
                    try
                    {
                        answer = new { Result = engine.RunScriptSerialize(JsonConvert.DeserializeObject<string>(line)) };
                    }
                    catch (Exception e)
                    {
                        answer = new { Error = e.ToString() };
                    }
                    output.WriteLine(JsonConvert.SerializeObject(answer));
                }
            }
        }

        private class ErrorLog : ILogConsumer
        {
            public void WriteLog(LogLevel level, string message)
            {
                Console.Error.WriteLine(message);
            }
        }
    }
}
