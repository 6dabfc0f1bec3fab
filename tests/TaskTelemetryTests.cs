/*
 * Checks how task details are sent through the collector. Each call publishes one payload, and its
 * events carry the category name, a versioned detail type and a detail dictionary. That dictionary
 * holds the category's version, with property names turned into lower-camel keys and string and
 * enum values lower-cased. A category without a version publishes nothing and logs an error.
 */
using System.Collections.Generic;
using Xunit;

namespace CDMTelemetry.Tests
{
    public class TaskTelemetryTests : TelemetryTestBase
    {
        public enum ScanSide
        {
            Duplex
        }

        /// <summary>
        /// Detail object handed to the collector. Its Version is left unset in every call here, yet
        /// the published detail still carries a version, which comes from the category.
        /// </summary>
        public class TaskDetail
        {
            public string Version { get; set; }
            public string JobStatus { get; set; }
            public ScanSide Side { get; set; }
            public int Pages { get; set; }
        }

        [Fact]
        public void TaskDetails_ArePublishedWithTheCategorysVersionAndSchema()
        {
            // One object sent for scanAcquireTask is expected to come out as exactly one payload
            // holding a single event.
            Collector.SendCDMTelemetryEventDetails(new TaskDetail { JobStatus = "Done", Side = ScanSide.Duplex, Pages = 3 },
                CDMTelemetryEventCategory.scanAcquireTask);
            // A list of two details gives one payload with two events, not one payload per item,
            // so Published ends with two entries in all.
            Collector.SendCDMTelemetryEventDetails(new List<TaskDetail> { new TaskDetail(), new TaskDetail() },
                CDMTelemetryEventCategory.printBasicTask);

            Assert.Equal(2, Published.Count);
            var scan = Assert.Single(Events(Published[0]));
            Assert.Equal("scanAcquireTask", scan["eventCategory"]);
            Assert.Equal("com.hp.cdm.domain.telemetry.type.eventDetail.category.scanAcquireTask.version.1", scan["eventDetailType"]);
            // Pages stays the integer 3, while "Done" and ScanSide.Duplex become "done" and
            // "duplex". The version "1.0.0" appears even though the object's Version was null.
            Assert.Equal(new Dictionary<object, object> { { "version", "1.0.0" }, { "jobStatus", "done" }, { "side", "duplex" }, { "pages", 3 } },
                scan["eventDetail"]);
            Assert.Equal(2, Events(Published[1]).Count);
            // printBasicTask stamps its own version, "1.0.0-alpha.2", on every event in the list,
            // so the version follows the category and not the object.
            Assert.All(Events(Published[1]), e => Assert.Equal("1.0.0-alpha.2", ((Dictionary<object, object>)e["eventDetail"])["version"]));
        }

        [Fact]
        public void TaskDetails_OfACategoryWithoutVersion_AreNotSent()
        {
            // simpleUi has no task-detail version on this path, so the call ends with an entry in
            // Log.Errors instead of a payload.
            Collector.SendCDMTelemetryEventDetails(new TaskDetail(), CDMTelemetryEventCategory.simpleUi);

            Assert.Empty(Published);
            Assert.NotEmpty(Log.Errors);
        }
    }
}
