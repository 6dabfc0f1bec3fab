/*
 * Tests the collector's valve calls: filtering CDM and LEDM tree dictionaries, filtering a single
 * printer tree by href, generating and fetching per-printer filters, clearing the filter cache,
 * and publishing prebuilt notifications. Filter results come back as dictionaries keyed by tree
 * name, resource URI or href. Refused trees are reported under an "ErrorDataValve" entry whose
 * JSON holds a reason. Filters are fetched by printer uuid after they are generated, and each test
 * uses its own uuid so that registrations on the shared collector don't answer another test.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using HP.Jarvis.DeviceSvcs;
using HP.Jarvis.DeviceSvcs.CdmBaseTypes;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CDMTelemetry.Tests
{
    public class ValveTests : TelemetryTestBase
    {
        /// <summary>
        /// Fills in country, product number and firmware. The missing-product-info test builds its
        /// printer with only a uuid instead.
        /// </summary>
        private static DeviceDataContract NewPrinter(string uuid) =>
            new DeviceDataContract { Uuid = uuid, CountryAndRegionName = "US", ProductNumber = "P123", FirmwareVersion = "1.0" };

        [Fact]
        public async Task FilterCDMTrees_AnswersPassedTreesByGun_AndOneErrorForRefusedOnes()
        {
            // Three trees: one with content, one holding only whitespace and one empty.
            var trees = new Dictionary<string, string> { { "gun.identity", "{\"serial\":\"CN1\"}" }, { "gun.status", " " }, { "gun.alerts", "" } };

            var filtered = await Collector.FilterCDMTrees(trees, "device-1");

            // Two entries come back: the passing tree and one error entry. gun.alerts is refused
            // too, yet the reason names only gun.status.
            Assert.Equal(2, filtered.Count);
            Assert.Equal("{\"serial\":\"CN1\"}", filtered["gun.identity"]);
            Assert.Equal("The tree gun.status is blank", (string)JObject.Parse(filtered["ErrorDataValve"])["reason"]);
        }

        [Fact]
        public async Task FilterLEDMTrees_AnswersPassedTreesByResourceUri()
        {
            // The empty resource is refused, which adds "ErrorDataValve" next to the passing URI.
            var trees = new Dictionary<string, string> { { "/DevMgmt/ProductConfigDyn.xml", "<config/>" }, { "/DevMgmt/Empty.xml", "" } };

            var filtered = await Collector.FilterLEDMTrees(trees, "device-1");

            Assert.Equal("<config/>", filtered["/DevMgmt/ProductConfigDyn.xml"]);
            Assert.Contains("ErrorDataValve", filtered.Keys);
        }

        [Fact]
        public async Task FilterPrinterTree_AnswersTheTreeByHref_AndNullForABlankHrefOrTree()
        {
            var filtered = await Collector.FilterPrinterTreeAsync("/cdm/system/v1/identity", "GET", "{\"a\":1}", "application/json",
                "Printer 100", "P123", "sku", "1.0", null, null);

            // The tree comes back unchanged under its href, as the only entry.
            Assert.Equal("{\"a\":1}", Assert.Single(filtered).Value);
            Assert.Equal("/cdm/system/v1/identity", Assert.Single(filtered).Key);
            // A whitespace-only href or an empty tree gives null rather than an empty dictionary.
            Assert.Null(await Collector.FilterPrinterTreeAsync(" ", "GET", "{}", null, null, null, null, null, null, null));
            Assert.Null(await Collector.FilterPrinterTreeAsync("/cdm", "GET", "", null, null, null, null, null, null, null));
        }

        [Fact]
        public async Task GenerateThenFetchFilters_AnswersTheRegisteredFilters()
        {
            object registered = null;
            string fetched = null;

            // GenerateFilters hands its result to the callback, and FetchFilters for the same uuid
            // then returns an equal value. That JSON carries the printer's ProductNumber.
            Assert.True(await Collector.GenerateFilters(NewPrinter("printer-a"), null, result => registered = result));
            Assert.True(await Collector.FetchFilters(NewPrinter("printer-a"), json => fetched = json, null));

            Assert.NotNull(registered);
            Assert.Equal(registered, fetched);
            Assert.Equal("P123", (string)JObject.Parse(fetched)["ProductNumber"]);
        }

        [Fact]
        public async Task FetchFilters_ForAnUnknownOrNullPrinter_AnswersNothing()
        {
            // Starts non-null, so ending as null shows that the callback was invoked with null for
            // an unknown printer.
            string fetched = "not called";

            await Collector.FetchFilters(NewPrinter("printer-unknown"), json => fetched = json, null);

            Assert.Null(fetched);
            // A null printer makes FetchFilters return false.
            Assert.False(await Collector.FetchFilters(null, json => fetched = json, null));
        }

        [Fact]
        public async Task GenerateFilters_WithMissingProductInfo_LogsAndStillRegisters()
        {
            var printer = new DeviceDataContract { Uuid = "printer-b" };

            // Missing product info logs an error mentioning "Get Product Info", yet the call still
            // returns true and registers filters that can be fetched afterwards.
            Assert.True(await Collector.GenerateFilters(printer, null, result => { }));

            Assert.Contains(Log.Errors, e => e.Contains("Get Product Info"));
            string fetched = null;
            await Collector.FetchFilters(printer, json => fetched = json, null);
            Assert.NotNull(fetched);
        }

        [Fact]
        public async Task InvalidateCache_ForgetsTheFilters()
        {
            await Collector.GenerateFilters(NewPrinter("printer-c"), null, result => { });
            string fetched = "not called";

            // After InvalidateCache the same printer fetches null, so the filters generated above
            // are gone.
            Collector.InvalidateCache();
            await Collector.FetchFilters(NewPrinter("printer-c"), json => fetched = json, null);

            Assert.Null(fetched);
        }

        [Fact]
        public async Task PrebuiltNotifications_WithoutLogger_PublishOnlyThoseWithAFilteredEvent()
        {
            // Initialize is called again without the logger argument, so this publishing path runs
            // with no logger passed.
            Collector.Initialize(AppId, "ingress-id", "valve-id", "desktop", "app", null, "Tests");
            var notifications = new List<EventNotification>
            {
                new EventNotification { SubscriptionId = "abc", Events = new List<Event> { new Event { Filter = "{}" }, new Event() } },
                new EventNotification { SubscriptionId = "def", Events = new List<Event> { new Event() } }
            };

            // Of the two notifications, only "abc" has an event with a Filter, and only "abc" is
            // expected to be published.
            Assert.True(await Collector.PublishPrebuiltCdmNotifications(NewPrinter("printer-d"), notifications));

            // Its trackingIdentifier is expected to be "ev_abc_1", which contains the subscription
            // id.
            Assert.Equal("ev_abc_1", Assert.Single(Published)["trackingIdentifier"]);
        }
    }
}
