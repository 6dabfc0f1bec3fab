/*
 * Exercises the collector's UI event paths. These cover click events that fill a stored template
 * with the clicked object's data, route labels mapped to tile clicks, simple UI events with their
 * device metadata, and batch and cached publishing. Each call is checked through the payloads the
 * base class captured, reading an event's detail and, in one test, the order of its keys. One test
 * also checks that an error click puts the session id into the shared value store.
 */
using System.Collections.Generic;
using HP.Jarvis.Storage;
using HP.Jarvis.SwaggerSvcs.Portal;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CDMTelemetry.Tests
{
    public class UiEventTests : TelemetryTestBase
    {
        [Fact]
        public void PaasCardClick_SendsTheOrderStageAndItsDevice()
        {
            // Stage becomes screenMode, and Uuid and Product_number become actionAuxParams in the
            // detail below.
            var order = new PaaSObject { Stage = PaaSObjectStage.ORDER_SHIPPED, Uuid = "u1", Product_number = "p2" };

            Collector.ClickEventAction(ClickEvent.PaasCard, CardType.Paas, order);

            var detail = Detail(Assert.Single(Published));
            Assert.Equal("ModuleDisplayed", detail["action"]);
            Assert.Equal("Carousel", detail["screenName"]);
            // screenMode is "Order" followed by the stage's enum name, here ORDER_SHIPPED.
            Assert.Equal("OrderORDER_SHIPPED", detail["screenMode"]);
            // The device fields are joined as key=value pairs with "&", uuid first.
            Assert.Equal("associatedDeviceUuid=u1&associatedDeviceProductNumber=p2", detail["actionAuxParams"]);
        }

        [Fact]
        public void SecondClickOfAnEvent_SendsTheTemplatesOwnValues()
        {
            // The first click, with an order, fills the first payload, and only the second payload
            // is checked.
            Collector.ClickEventAction(ClickEvent.PaasCard, CardType.Paas, new PaaSObject { Stage = PaaSObjectStage.ORDER_SHIPPED });

            // With no card type or object, the second click sends the template's own screenMode
            // "OrderPlaced", so the first click's stage is not carried over.
            Collector.ClickEventAction(ClickEvent.PaasCard);

            Assert.Equal("OrderPlaced", Detail(Published[1])["screenMode"]);
        }

        [Fact]
        public void ODErrorClick_SendsTheErrorAndStoresTheSessionAsCorrelationId()
        {
            // reason is sent as errorCode and fwVersion keeps its name. appSessionId is not in
            // actionAuxParams and goes to the value store instead.
            var error = JObject.Parse("{\"reason\":\"E42\",\"fwVersion\":\"1.2\",\"appSessionId\":\"session-7\"}");

            Collector.ClickEventAction(ClickEvent.ODErrorScreen, CardType.Unknown, error);

            var detail = Detail(Assert.Single(Published));
            Assert.Equal("errorCode=E42&fwVersion=1.2", detail["actionAuxParams"]);
            // TakeStored removes the value, so the shared store does not keep it for later tests.
            Assert.Equal("session-7", TakeStored(ReservedValueStoreKey.UcdeCorrelationId));
        }

        [Fact]
        public void DynamicSupplyTileClick_TakesItsDetail()
        {
            // A plain string passed as the object is copied into controlDetail.
            Collector.ClickEventAction(ClickEvent.DynamicSupplyTile, CardType.Unknown, "cyan");

            Assert.Equal("cyan", Detail(Assert.Single(Published))["controlDetail"]);
        }

        [Fact]
        public void ClickWithoutTemplate_PublishesNothing()
        {
            Collector.ClickEventAction(ClickEvent.Unknown);

            Assert.Empty(Published);
        }

        [Fact]
        public void TrackedLabel_SendsItsTileClick_AndAnUnknownLabelNothing()
        {
            // Only the mapped label publishes. "/Nowhere" adds nothing, which Assert.Single below
            // confirms.
            Collector.TrackForDataCollection("/Print/PrintPhotosIppPreview");
            Collector.TrackForDataCollection("/Nowhere");

            var detail = Detail(Assert.Single(Published));
            Assert.Equal("ControlTileClicked", detail["action"]);
            Assert.Equal("PrintPhotosTile", detail["controlName"]);
        }

        [Fact]
        public void UiEvent_CarriesTheDeviceUuid_AndLeavesOutEmptyFields()
        {
            // Stored once and then sent as deviceId in the valveControllerMetadata of later
            // payloads.
            Collector.CollectDeviceUuid("device-9");

            Collector.SendConsentForTelemetry("Decline");
            Collector.AddToSimpleUiEventDataArray(SimpleUiAction.ScreenDisplayed, "Home", "", "/", "");

            Assert.Equal(2, Published.Count);
            Assert.Equal("device-9", Metadata(Published[0])["deviceId"]);
            var consent = Detail(Published[0]);
            // Key order is asserted as well as the keys, so the detail's insertion order matters
            // here.
            Assert.Equal(new object[] { "version", "action", "screenName", "activity", "screenPath", "controlName" }, consent.Keys);
            Assert.Equal("Decline", consent["controlName"]);
            // The empty-string arguments are left out of the screen event, leaving four keys.
            Assert.Equal(new object[] { "version", "action", "screenName", "screenPath" }, Detail(Published[1]).Keys);
        }

        [Fact]
        public void Batch_PublishesAllEventsInOnePayload()
        {
            var events = new List<Dictionary<object, object>>
            {
                Collector.CreateSimpleUiCDMEventData(SimpleUiAction.ScreenDisplayed, "Home"),
                Collector.CreateSimpleUiCDMEventData(SimpleUiAction.ControlButtonClicked, "Home", controlName: "Ok")
            };

            // The batch send and the cached publish each produce one payload holding both events
            // in their original order.
            Collector.BatchSendSimpleUiEventAction(events);
            Collector.PublishCachedCdmEventData(events);

            Assert.Equal(2, Published.Count);
            // xUnit compares the lists item by item and the dictionaries by content, so the events
            // must match in order and value.
            Assert.All(Published, payload => Assert.Equal(events, Events(payload)));
        }

        [Fact]
        public void AppLaunchEvents_WithEmptyQueue_PublishNothing()
        {
            // With nothing queued for app launch, no payload is published.
            Collector.PublishAppLaunchEventData();

            Assert.Empty(Published);
        }
    }
}
