/*
 * Shared harness for the telemetry tests. Every test class derived from TelemetryTestBase
 * initializes the process-wide collector singleton with a recording logger. It then subscribes to
 * CdmEvent on the collector's publisher and collects each published payload dictionary, and
 * Dispose unsubscribes again. Helpers read a payload's events, an event's detail and the metadata,
 * and take values out of the shared value store. Because the collector and the value store are
 * shared by the whole process, test parallelization is switched off for the assembly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HP.Jarvis.DataCollection;
using HP.Jarvis.EventService;
using HP.Jarvis.Logger;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CDMTelemetry.Tests
{
    /// <summary>
    /// Records the errors and exceptions the library logs.
    /// </summary>
    public class RecordingLogger : ILogHelper
    {
        /// <summary>
        /// Holds every message from LogError and LogException, where the exception's message is
        /// added after a space. Tests check that it is non-empty or contains a given text.
        /// </summary>
        public List<string> Errors { get; } = new List<string>();

        /// <summary>
        /// Enter, exit and info messages are dropped, so only failures reach Errors.
        /// </summary>
        public void LogEnter(string message = null) { }
        public void LogEnter(Func<string> message) { }
        public void LogExit(string message = null) { }
        public void LogExit(Func<string> message) { }
        public void LogError(string message, bool critical = false) => Errors.Add(message);
        public void LogError(Func<string> message) => Errors.Add(message());
        public void LogInfo(LogLevel level, string message) { }
        public void LogInfo(LogLevel level, Func<string> message) { }
        public void LogException(string message, Exception exception) => Errors.Add($"{message} {exception.Message}");
        public void LogException(Func<string> message, Exception exception) => Errors.Add($"{message()} {exception.Message}");
    }

    /// <summary>
    /// Starts DataCollector.Instance as the application does and records what the bus hands on
    /// for CdmEvent.
    /// </summary>
    public abstract class TelemetryTestBase : IDisposable
    {
        /// <summary>
        /// Passed unchanged to every Initialize call, including the second call in ValveTests.
        /// </summary>
        protected const string AppId = "6f1c2a0e-0d3b-4a57-9a43-1e2f3c4d5e6f";
        /// <summary>
        /// Every test works on this one singleton, so state such as stored filters or click
        /// templates belongs to the whole run and not to one test.
        /// </summary>
        protected readonly DataCollection Collector = DataCollector.Instance;
        protected readonly RecordingLogger Log = new RecordingLogger();
        /// <summary>
        /// Payloads in arrival order, so tests can read Published[0] and Published[1] as the first
        /// and second send.
        /// </summary>
        protected readonly List<Dictionary<object, object>> Published = new List<Dictionary<object, object>>();
        private readonly Subscriber _subscriber = Subscriber.Create();

        protected TelemetryTestBase()
        {
            // Runs once per test, because xUnit builds a new test class instance for each test.
            // Passing Log makes library errors visible to the assertions.
            Collector.Initialize(AppId, "ingress-id", "valve-id", "desktop", "app", null, "Tests", Log);
            // The handler casts eventData to the dictionary form the helpers read. Dispose removes
            // the subscription so that a finished test's handler stops adding to its old list.
            _subscriber.Subscribe(JarvisDataCollectionEventName.CdmEvent, Collector.Publisher.id,
                eventInfo => Published.Add((Dictionary<object, object>)eventInfo.eventData));
        }

        public void Dispose() => _subscriber.Unsubscribe(JarvisDataCollectionEventName.CdmEvent, Collector.Publisher.id);

        /// <summary>
        /// "events" is enumerated as a plain IEnumerable and each item is cast, so any collection
        /// type works. An item that is not a Dictionary&lt;object, object&gt; makes Cast throw.
        /// </summary>
        protected static List<Dictionary<object, object>> Events(Dictionary<object, object> payload) =>
            ((IEnumerable)payload["events"]).Cast<Dictionary<object, object>>().ToList();

        /// <summary>
        /// Index 0, the default, reads the only event of a single-event payload.
        /// </summary>
        protected static Dictionary<object, object> Detail(Dictionary<object, object> payload, int index = 0) =>
            (Dictionary<object, object>)Events(payload)[index]["eventDetail"];

        protected static Dictionary<string, string> Metadata(Dictionary<object, object> payload) =>
            (Dictionary<string, string>)payload["valveControllerMetadata"];

        /// <summary>
        /// Takes a value out of the shared value store; null when it is not stored.
        /// </summary>
        protected static object TakeStored(object key) =>
            HP.Jarvis.ValueStore.ValueStore.Shared.Remove(new List<object> { key }).Single() is var result && result.IsSuccess
                ? result.GetSuccessValue()
                : null;
    }
}
