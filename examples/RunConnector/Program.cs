// The Synergy server's part, and no more: loads a connector instance and its stored settings, runs the engine, prints the model and keeps the settings.
using System;
using System.Collections.Generic;
using System.IO;
using Contracts;
using ConnectorTotalSynergy;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RunConnector
{
    /// <summary>
    /// Shape of the connector JSON file read at startup, with one property per top-level key.
    /// </summary>
    public class ConnectorRun
    {
        public ConnectorInfo connector { get; set; }
        public ConnectorRunType run_type { get; set; }
        public List<ConnectorManualModeSetting> manual_mode_settings { get; set; }
        public List<ConnectorMappingExclusion> mapping_exclusions { get; set; }
    }

    /// <summary>
    /// Writes log lines to standard error, so standard output carries only the JSON result.
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        public void LogMessage(string message, LogLevel level)
        {
            Console.Error.WriteLine(level + ": " + message);
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // Three file paths are required and the run-type argument is optional; exit code 2
            // marks a usage error.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: RunConnector <connector.json> <settings.json> <settings-out.json> [ManualSync|DebugSync|TestSync|preload]");
                return 2;
            }
            ConnectorRun run = JsonConvert.DeserializeObject<ConnectorRun>(File.ReadAllText(args[0]));
            // A fourth argument of "preload" switches to attribute extraction and keeps the run
            // type from the file, while any other fourth argument is parsed as a run type name.
            bool pre_load = args.Length > 3 && args[3] == "preload";
            ConnectorRunType run_type = args.Length > 3 && !pre_load ? Enum.Parse<ConnectorRunType>(args[3]) : run.run_type;
            TotalSynergyConnectorEngine engine = new TotalSynergyConnectorEngine(run.connector, new ConsoleLogger(), run_type, run.manual_mode_settings, run.mapping_exclusions);
            // This dictionary object is the one written back in the finally block, so whatever the
            // engine holds in RequiredServerSettings after the run is what gets saved.
            engine.RequiredServerSettings = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(args[1]));
            try
            {
                object result = pre_load ? engine.ExtractPreLoadAttributes() : engine.ExtractData();
                // StringEnumConverter writes enum values by name rather than by number.
                Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented, new StringEnumConverter()));
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            finally
            {
                // The finally block runs on both success (exit 0) and failure (exit 1), so the
                // settings are saved either way.
                File.WriteAllText(args[2], JsonConvert.SerializeObject(engine.RequiredServerSettings, Formatting.Indented));
            }
        }
    }
}
