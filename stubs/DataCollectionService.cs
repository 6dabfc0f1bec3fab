// Stand-in for the SDK's data collection service and its data valve. A tree that is not blank
// passes the valve unchanged; a blank one is refused. A registered printer's filter JSON is kept
// until the cache is invalidated, and is fetched as the content of an HTTP response. Each
// callback has run when the returned Task completes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using HP.Jarvis.Http;
using Newtonsoft.Json;
using HP.Jarvis.DataCollection.platforms.shared.DataCollectionService.DataValve;

namespace HP.Jarvis.DataCollection.DataCollectionService
{
    public static class ControlledData
    {
        public abstract class ResultType<T>
        {
            private readonly T _value;
            private readonly Exception _error;

            private ResultType(T value, Exception error)
            {
                _value = value;
                _error = error;
            }

            public bool IsSuccess => this is Success;
            public T GetSuccessValue() => _value;
            public Exception GetErrorValue() => _error;

            public sealed class Success : ResultType<T>
            {
                public Success(T value) : base(value, null)
                {
                }
            }

            public sealed class Failure : ResultType<T>
            {
                public Failure(Exception error) : base(default, error)
                {
                }
            }
        }
    }

    public class CDMObject
    {
        public string TreeGun { get; set; }
        public string Tree { get; set; }
    }

    public class LEDMObject
    {
        public string ResourceUri { get; set; }
        public string Tree { get; set; }
    }

    public class FilteredObject
    {
        public string ResourceId { get; set; }
        public string Tree { get; set; }
    }

    public class PrinterRequest
    {
        public string Href { get; set; }
        public string HttpRequestMethod { get; set; }
    }

    public class PrinterResponse
    {
        public string Tree { get; set; }
        public string ContentType { get; set; }
    }

    public class PrinterInfo
    {
        public string MakeAndModel { get; set; }
        public string ProductNumber { get; set; }
        public string SkuIdentifier { get; set; }
        public string FirmwareVersion { get; set; }
        public string CdmDiscoveryTree { get; set; }
    }

    public class Printer
    {
        public Printer(string uuid, string countryAndRegionName, string productNumber, string firmwareVersion)
        {
            Uuid = uuid;
            CountryAndRegionName = countryAndRegionName;
            ProductNumber = productNumber;
            FirmwareVersion = firmwareVersion;
        }

        public string Uuid { get; }
        public string CountryAndRegionName { get; }
        public string ProductNumber { get; }
        public string FirmwareVersion { get; }
    }

    public class DataCollectionService
    {
        private readonly Dictionary<string, string> _printerFilters = new Dictionary<string, string>();

        public static DataCollectionService Shared { get; } = new DataCollectionService();

        public IDataCollectionServiceConfigurationProvider ConfigurationProvider { get; set; }

        public Task FilterCDMTrees(CDMObject[] cdmObjects, ValveControllerMetaData metadata, Action<ControlledData.ResultType<CDMObject>[]> callback)
        {
            callback(cdmObjects.Select(o => Filter(o, o.TreeGun, o.Tree)).ToArray());
            return Task.CompletedTask;
        }

        public Task FilterLEDMTrees(LEDMObject[] ledmObjects, ValveControllerMetaData metadata, Action<ControlledData.ResultType<LEDMObject>[]> callback)
        {
            callback(ledmObjects.Select(o => Filter(o, o.ResourceUri, o.Tree)).ToArray());
            return Task.CompletedTask;
        }

        public Task FilterPrinterTree(PrinterRequest request, PrinterResponse response, PrinterInfo printerInfo, ValveControllerMetaData metadata,
            Action<ControlledData.ResultType<FilteredObject>[]> callback)
        {
            var filtered = new FilteredObject { ResourceId = request.Href, Tree = response.Tree };
            callback(new[] { Filter(filtered, request.Href, response.Tree) });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Keeps the printer's filter JSON under its uuid and answers it.
        /// </summary>
        public async Task RegisterPrinter(Printer printer, Func<ControlledData.ResultType<object>, Task> callback)
        {
            string filters = JsonConvert.SerializeObject(printer);
            lock (_printerFilters)
            {
                _printerFilters[printer.Uuid] = filters;
            }
            await callback(new ControlledData.ResultType<object>.Success(filters));
        }

        public async Task GetPrinterFilters(string uuid, Func<ControlledData.ResultType<object>, Task> callback)
        {
            string filters = null;
            lock (_printerFilters)
            {
                _printerFilters.TryGetValue(uuid ?? "", out filters);
            }
            await callback(filters != null
                ? new ControlledData.ResultType<object>.Success(new HPHttpResponseMessage(new HttpResponseMessage { Content = new StringContent(filters) }))
                : new ControlledData.ResultType<object>.Failure(new KeyNotFoundException($"No filters registered for printer {uuid}")));
        }

        public void InvalidateCache()
        {
            lock (_printerFilters)
            {
                _printerFilters.Clear();
            }
        }

        private static ControlledData.ResultType<T> Filter<T>(T data, string key, string tree) =>
            string.IsNullOrWhiteSpace(tree)
                ? new ControlledData.ResultType<T>.Failure(new ValveFilterError("EmptyTree", $"The tree {key} is blank"))
                : new ControlledData.ResultType<T>.Success(data);
    }
}
