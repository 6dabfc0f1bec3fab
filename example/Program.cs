// Plays the application's part: starts the library, sends a few UI events and prints each payload
// the event bus hands on, then filters a CDM tree and registers a printer with the data valve.
using System;
using System.Collections.Generic;
using CDMTelemetry;
using HP.Jarvis.DataCollection;
using HP.Jarvis.DeviceSvcs;
using HP.Jarvis.EventService;
using Newtonsoft.Json;

var dataCollection = DataCollector.Instance;
dataCollection.Initialize(Guid.NewGuid().ToString(), "ingress-client", "valve-client", "desktop", "app", null, "Example");

var subscriber = Subscriber.Create();
subscriber.Subscribe(JarvisDataCollectionEventName.CdmEvent, dataCollection.Publisher.id,
    eventInfo => Console.WriteLine($"published: {JsonConvert.SerializeObject(eventInfo.eventData)}\n"));

dataCollection.ClickEventAction(ClickEvent.ScanTile);
dataCollection.TrackForDataCollection("/Print/PrintPhotos");
dataCollection.SendConsentForTelemetry("Accept");

var trees = new Dictionary<string, string> { { "identity", "{\"serialNumber\":\"CN123\"}" }, { "status", "" } };
var filtered = await dataCollection.FilterCDMTrees(trees, "printer-1");
Console.WriteLine($"filtered trees: {JsonConvert.SerializeObject(filtered)}");

var printer = new DeviceDataContract { Uuid = "printer-1", CountryAndRegionName = "US", ProductNumber = "P123", FirmwareVersion = "1.0" };
bool generated = await dataCollection.GenerateFilters(printer, null, result => Console.WriteLine($"registered: {result}"));
bool fetched = await dataCollection.FetchFilters(printer, json => Console.WriteLine($"fetched filters: {json}"), null);
Console.WriteLine($"generated: {generated}, fetched: {fetched}");
