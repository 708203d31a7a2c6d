/*
 * Runs the service as a console loop. It loads the plug-ins once, between the Initializing and
 * Ready states, then reads standard input line by line. The first word of a line is the command,
 * and the rest are positional arguments or key=value extended parameters. Scan, download and apply
 * start operations in one OperationContainer, and download and apply reuse the packages and
 * catalog of the last scan. Each answer is written as JSON and each failure as one error line, so
 * one bad request never ends the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Client;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.Update.Operations;
using Torritix.Obviria.Update.Plugin;

namespace Torritix.Obviria.Update
{
    /// <summary>
    /// The start of the service. Standard input stands in for the client channel: one request a
    /// line, each answered with JSON on standard output; the log goes to standard error.
    /// </summary>
    public static class Update
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(Update));
        private static readonly JsonSerializerOptions _JsonOptions = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };

        /// <summary>
        /// Arguments: the client application's name and version.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: <application> <version>");
                return 2;
            }

            ApplicationInfo client = new ApplicationInfo(args[0], args[1]);
            ServiceStateMonitor monitor = StateMonitorFactory.GetInstance();
            monitor.CurrentServiceState = ServiceStateMonitor.ServiceStates.Initializing;
            PluginManager globalPluginManager = new PluginManager(ServiceCfg.PluginsFolder);
            monitor.CurrentServiceState = ServiceStateMonitor.ServiceStates.Ready;
            OperationContainer container = new OperationContainer();
            _Logger.Info($"Service ready for {client.Name} {client.Version}");

            // Kept across lines. The scan id and catalog change only on scan, while
            // lastOperationId follows every scan, download or apply, so result without an id
            // reports the latest operation.
            Guid lastOperationId = Guid.Empty;
            Guid lastScanId = Guid.Empty;
            Uri lastCatalogUri = null;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // A blank line is skipped, and an argument can't contain a space.
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }

                try
                {
                    string[] arguments = words.Skip(1).Where(word => !word.Contains('=')).ToArray();
                    // A word is split at its first '=' only, so A=b=c gives key A and value b=c. A
                    // repeated key makes ToDictionary throw, which is reported as an error line.
                    Dictionary<string, string> extendedParameters = words.Skip(1).Where(word => word.Contains('=')).ToDictionary(word => word.Split('=', 2)[0], word => word.Split('=', 2)[1]);
                    // Anything but true, including a missing parameter, counts as not scheduled.
                    bool isScheduledOperation = ExtendedParameters.GetValidExtendedParameter<bool?>("IS_SCHEDULED_ACTION", extendedParameters) == true;
                    object answer;
                    switch (words[0])
                    {
                        case "scan":
                            // A relative path is resolved against the current folder and made a
                            // file Uri; with no argument the scan gets a null catalog.
                            Uri catalogUri = arguments.Length > 0 ? new Uri(Path.GetFullPath(arguments[0])) : null;
                            answer = lastOperationId = lastScanId = container.Start(new GetPdkUpdates(new UpdatesScanRequest(client, "GetPdkUpdates", catalogUri, extendedParameters), globalPluginManager), isScheduledOperation: isScheduledOperation);
                            lastCatalogUri = catalogUri;
                            break;
                        case "download":
                        case "apply":
                            // If the last scan's result is of another type, the cast throws
                            // InvalidCastException, which is reported as an error line.
                            ExtendedApplicableUpdatesData lastScan = (ExtendedApplicableUpdatesData)container.GetResult(lastScanId);
                            // The command word picks both the request's operation name and the
                            // operation class.
                            UpdatesApplyRequest request = new UpdatesApplyRequest(client, words[0] == "apply" ? "ApplyUpdates" : "DownloadUpdates", lastCatalogUri, extendedParameters, lastScan.UpdatePackages);
                            Operation operation = words[0] == "apply" ? new ApplyUpdateOperation(request, globalPluginManager) : new DownloadOperation(request, globalPluginManager);
                            answer = lastOperationId = container.Start(operation, isScheduledOperation: isScheduledOperation);
                            break;
                        case "progress":
                            // A malformed id makes Guid.Parse throw FormatException, here and in
                            // result, and the line reports it.
                            answer = arguments.Length > 0 ? container.GetProgress(Guid.Parse(arguments[0])) : container.GetProgress();
                            break;
                        case "result":
                            answer = container.GetResult(arguments.Length > 0 ? Guid.Parse(arguments[0]) : lastOperationId);
                            break;
                        case "request":
                            answer = container.GetRequest();
                            break;
                        case "cancel":
                            container.Cancel(arguments.Length > 0 ? arguments[0] : client.Name);
                            answer = "ok";
                            break;
                        case "scheduled":
                            // Anything but exactly on, including no argument, passes false.
                            container.SetScheduledAction(arguments.Length > 0 && arguments[0] == "on");
                            answer = monitor.ScheduledAction;
                            break;
                        case "log":
                            // The log is written as raw text, not JSON; continue skips the
                            // serialization below.
                            Console.WriteLine(ReadActivityLog(arguments.Length > 0 ? arguments[0] : null));
                            continue;
                        default:
                            throw new InvalidOperationException("unknown request: " + words[0]);
                    }
                    // Serializing by the runtime type writes all properties of an answer held as
                    // object, and the converter writes enums by name.
                    Console.WriteLine(JsonSerializer.Serialize(answer, answer.GetType(), _JsonOptions));
                }
                catch (Exception e)
                {
                    // Flatten unwraps nested aggregates, and its InnerException is the first inner
                    // exception, whose message is shown.
                    Console.WriteLine("error: " + (e is AggregateException aggregate ? aggregate.Flatten().InnerException.Message : e.Message));
                }
            }
            return 0;
        }

        /// <summary>
        /// The activity log's text through ActivityLogStream: every entry, or only the
        /// application's.
        /// </summary>
        private static string ReadActivityLog(string application)
        {
            // Without an application, no filter is passed. Otherwise an entry matches only when
            // its Application text equals the name exactly, and an entry without that element
            // never matches.
            Predicate<XElement> filter = application == null ? null : logEntry => (string)logEntry.Element("Application") == application;
            using (ActivityLogStream stream = new ActivityLogStream(ServiceCfg.ActivityLogPath, filter, Language.English))
            using (StreamReader reader = new StreamReader(stream, Encoding.Unicode))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
