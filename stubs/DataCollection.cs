// Stand-in for the SDK's data collection types: event names, the provider and valve client
// interfaces, the service configuration and the valve controller metadata sent with each event.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace HP.Jarvis.DataCollection
{
    public static class JarvisDataCollectionEventName
    {
        public const string CdmEvent = "CdmEvent";
        public const string CdmEventStatus = "CdmEventStatus";
    }

    public interface IDataCollectionServiceConfigurationProvider
    {
        Configuration DataCollectionServiceConfiguration { get; }
        string DataCollectionServiceAccountId();
    }

    public interface IDeviceDataValveClient
    {
        Task<Dictionary<string, string>> FilterCDMTrees(Dictionary<string, string> cdmObjects, string deviceId);
        Task<Dictionary<string, string>> FilterLEDMTrees(Dictionary<string, string> ledmObjects, string deviceId);
        Task<Dictionary<string, string>> FilterPrinterTreeAsync(string hrefValue, string httpRequestMethodValue, string treeValue, string contentTypeValue,
            string makeAndModelValue, string productNumberValue, string skuIdentifier, string firmwareVersionValue, string cdmDiscoveryTreeValue, object metadata);
    }

    public class Configuration
    {
        public enum Stack
        {
            DEV,
            PERFDEV,
            STAGE,
            PROJ,
            PROD
        }

        /// <summary>
        /// Where one service is reached: its stack and the client id it knows the caller by.
        /// </summary>
        public class Service
        {
            public Service(Stack stack, string clientId)
            {
                this.stack = stack;
                this.clientId = clientId;
            }

            public Stack stack { get; }
            public string clientId { get; }
        }

        public Configuration(Stack dataIngressStack, Stack valveStack, string dataIngressClientId, string valveClientId)
        {
            dataIngress = new Service(dataIngressStack, dataIngressClientId);
            valve = new Service(valveStack, valveClientId);
        }

        public Service dataIngress { get; }
        public Service valve { get; }
        public bool IsVerboseLoggingEnabled { get; set; }
        public bool AllowQueue { get; set; }
        public bool AllowBatching { get; set; }
        public int BatchingMaximumEventPerNotification { get; set; }
        public int BatchingMinimumEventPerNotification { get; set; }
        public int BatchingMaximumEventAge { get; set; }
        public int BatchingEvaluationFrequency { get; set; }
        public bool UseCustomBatchingValues { get; set; }
    }

    public class ValveControllerMetaData
    {
        private readonly string _assetUnit;
        private readonly string _appInstanceId;
        private readonly string _modelNumber;
        private readonly string _assetType;
        private readonly string _accountLoginId;
        private readonly string _stratusUserId;

        public ValveControllerMetaData(string assetUnit, string deviceId, string appInstanceId, string modelNumber, string assetType,
            string accountLoginId = null, string stratusUserId = null)
        {
            _assetUnit = assetUnit;
            DeviceId = deviceId;
            _appInstanceId = appInstanceId;
            _modelNumber = modelNumber;
            _assetType = assetType;
            _accountLoginId = accountLoginId;
            _stratusUserId = stratusUserId;
        }

        public string DeviceId { get; set; }

        /// <summary>
        /// The values this metadata holds; those not set are left out.
        /// </summary>
        public Dictionary<string, string> ToDictionary()
        {
            var values = new Dictionary<string, string>
            {
                {"assetUnit", _assetUnit},
                {"deviceId", DeviceId},
                {"appInstanceId", _appInstanceId},
                {"modelNumber", _modelNumber},
                {"assetType", _assetType},
                {"accountLoginId", _accountLoginId},
                {"stratusUserId", _stratusUserId}
            };
            return values.Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => kv.Value);
        }
    }
}
