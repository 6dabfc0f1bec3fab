/*
 * Turns app UI actions and task summaries into CDM telemetry event dictionaries and publishes them
 * through an event-service Publisher under the CdmEvent name. Each payload pairs a list of events
 * with the current valve controller metadata. The class also serves as the data collection
 * service's configuration provider, and it wraps that service's callback-based filter,
 * filter-fetch and printer-registration calls as awaitable methods. Initialize creates the
 * Publisher, and only an accepted appId builds the metadata and releases any queued app-launch
 * events, so earlier events either go nowhere or carry null metadata. Login changes rebuild the
 * metadata with account and stratus ids, while entitlement, app instance, correlation and
 * selected-printer changes are written to the shared ValueStore. Click events come from fixed
 * templates keyed by ClickEvent, copied and adjusted per click, and category schemas and versions
 * come from two lookup maps that throw for categories they lack.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using HP.Jarvis.DataCollection;
using HP.Jarvis.DataCollection.DataCollectionService;
using HP.Jarvis.DeviceSvcs;
using HP.Jarvis.EventService;
using HP.Jarvis.DevSettings;
using HP.Jarvis.Logger;
using HP.Jarvis.ValueStore;
using HP.Jarvis.DeviceSvcs.CdmBaseTypes;
using HP.Jarvis.Http;
using HP.Jarvis.Auth;
using HP.Jarvis.DataCollection.platforms.shared.DataCollectionService.DataValve;
using HP.Jarvis.HpSysUtils;
using HP.Jarvis.Storage;
using HP.Jarvis.SwaggerSvcs.Portal;
using ControlledData = HP.Jarvis.DataCollection.DataCollectionService.ControlledData;

namespace CDMTelemetry
{
    /// <summary>
    /// The constructor registers this object as the configuration provider of the shared data
    /// collection service, which then reads DataCollectionServiceConfiguration and
    /// DataCollectionServiceAccountId from it. The ids and metadata held by one instance back every
    /// event that instance sends.
    /// </summary>
    public class DataCollection : IDataCollectionServiceConfigurationProvider,IDeviceDataValveClient
    {
        /// <summary>
        /// This private enum is not used.
        /// </summary>
        private enum SimpleUiEventCategory
        {
            simpleUi = 0,
            scanAcquireTask = 1,
            printBasicTask = 2,
            imageAcquireTask = 3,
            printerDiscoveryList = 4,
            hpcLoginSummary = 5,
            printQueueInfo = 6,
            smartTaskSummary = 7,
            deviceSetupSummary = 8
        }

        /// <summary>
        /// Log levels handed to the log helper. The first tags publish counts and sent events. The
        /// second tags detail messages from filter fetching, printer registration, printer
        /// deselection and error-screen parsing. The third tags the filter methods' input and
        /// output dumps and the tracking identifiers of published notifications.
        /// </summary>
        private const LogLevel InfoLogLevel = (LogLevel)3;
        private const LogLevel DetailLogLevel = (LogLevel)4;
        private const LogLevel DataLogLevel = (LogLevel)10;

        /// <summary>
        /// Built lazily by DataCollectionServiceConfiguration and kept once its ingress client id
        /// is non-empty; it stays null until both client ids are known.
        /// </summary>
        private Configuration _configuration;
        private IDeveloperSettings _developerSettings;
        private ILogHelper _logHelper;
        private string _appId;
        private string _ingressClientId;
        private string _valveClientId;
        private string _assetUnit;
        private string _assetType;
        /// <summary>
        /// Server stack chosen by GetStack. Initialize takes it after storing the developer
        /// settings, because GetStack reads those settings for the custom dev-stack flags.
        /// </summary>
        private Configuration.Stack _stack;
        /// <summary>
        /// Metadata attached to every published payload. Initialize, SetupLoginHandler and
        /// LoginChangedHandler replace it with a new object, while SendSimpleUiEventAction writes
        /// DeviceId into the current one. A replacement therefore starts without the device id
        /// until the next simple UI send sets it again. It is null until one of those builders
        /// runs.
        /// </summary>
        private ValveControllerMetaData _valveControllerMetaData;
        private ValueStoreService _valueStoreService;
        /// <summary>
        /// The shared ValueStore, into which the app instance id, user program level, correlation
        /// id and selected printer are written.
        /// </summary>
        private HP.Jarvis.ValueStore.ValueStore _valueStore;
        private string _acctIdDefault;
        /// <summary>
        /// Account id from the logon service. It is null before any login is read and again after a
        /// logout, and DataCollectionServiceAccountId hands it to the data collection service.
        /// </summary>
        private string _acctId;
        /// <summary>
        /// Set only when Initialize accepts the appId, and never cleared afterwards.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Value of the access token's stratus_id claim, refreshed together with _acctId on login
        /// and cleared on logout.
        /// </summary>
        private string _stratusId;
        /// <summary>
        /// Device id that SendSimpleUiEventAction copies into the metadata's DeviceId on each run;
        /// CollectDeviceUuid only stores it here.
        /// </summary>
        public string Deviceuuid;
        private string _postcard;
        private string _entityConfig;
        
        /// <summary>
        /// Maps analytics labels to click events for TrackForDataCollection. Both full page paths
        /// and short labels appear, and several labels share one event: "/Print/PrintPhotos",
        /// "/Print/PrintPhotosIppPreview" and "PrintPhotos" all give PrintPhotosTile. Lookups use
        /// the default string comparer, so a label must match exactly, case included. The map is
        /// static, so every instance shares it.
        /// </summary>
        private static Dictionary<string, ClickEvent> _clickEventAnalyticsDataMap = new Dictionary<string, ClickEvent>
        {
            { "/DevicePicker/DeviceSelectionAndDiscovery", ClickEvent.AddPrinter},
            { "/Print/PrintPhotos", ClickEvent.PrintPhotosTile},
            { "/Print/PrintPhotosIppPreview", ClickEvent.PrintPhotosTile},
            { "/Print/PrintDocument", ClickEvent.PrintDocumentsTile},
            { "/Print/PrintDocumentIppPreview", ClickEvent.PrintDocumentsTile},
            { "/ScanCapture/ScanCapture", ClickEvent.ScanTile},
            { "/Printer/PrinterInformation", ClickEvent.SettingsTile},
            { "/HpConnected/MnsInstantInk", ClickEvent.InstantInkTile},
            { "/HpConnected/HpMnsPrintPlans", ClickEvent.InstantInkTile},
            { "/HpConnected/MnsGetSupplies", ClickEvent.SuppliesTile},
            { "/Support/FunTile", ClickEvent.PrintablesTile},
            { "/Support/OnlineProductSupport4", ClickEvent.HelpTile},
            { "/SmartTasks/SmartTasks", ClickEvent.ShortcutsTile},
            { "/SoftFax/SoftFax", ClickEvent.SoftFaxTile},
            { "/SmartClick/SmartClickPrint", ClickEvent.SmartClickTile},
            { "/CloudScan/CloudScan", ClickEvent.CloudScansTile},
            { "PrintPhotos", ClickEvent.PrintPhotosTile},
            { "PrintDoc", ClickEvent.PrintDocumentsTile},
            { "ScanCapture", ClickEvent.ScanTile},
            { "PrinterInfo", ClickEvent.SettingsTile},
            { "SmartTasks", ClickEvent.ShortcutsTile},
            { "SoftFax", ClickEvent.SoftFaxTile}
        };

        /// <summary>
        /// AlpacaId and AppId read and write the same _appId field, so setting one changes the
        /// other.
        /// </summary>
        public string AlpacaId
        {
            get => _appId;
            set => _appId = value;
        }

        public string CurrentScreen
        {
            get => _currentScreen;
            set => _currentScreen = value;
        }

        public string CurrentFlow
        {
            get => _currentFlow;
            set => _currentFlow = value;
        }

        public string AppId
        {
            get => _appId;
            set => _appId = value;
        }

        /// <summary>
        /// Both client ids must be non-null before DataCollectionServiceConfiguration will build a
        /// configuration. These properties write the same fields that Initialize sets.
        /// </summary>
        public string DataIngressClientId
        {
            get => _ingressClientId;
            set => _ingressClientId = value;
        }

        public string ValveClientId
        {
            get => _valveClientId;
            set => _valveClientId = value;
        }

        // Returns the last error message
        public string LastError() => _lastError;
        /// <summary>
        /// True only after Initialize has accepted a non-blank appId that differs from the text of
        /// the default Guid.
        /// </summary>
        public bool Initialized() => _initialized;

        // Returns the EventService Publisher instance
        public Publisher Publisher { get; private set; }
        /// <summary>
        /// Reads and writes the same field that Initialize sets. GetStack consults it, so a change
        /// here affects only stacks computed afterwards.
        /// </summary>
        public IDeveloperSettings DeveloperSettings
        {
            get => _developerSettings;
            set => _developerSettings = value;
        }
        /// <summary>
        /// Supplies ConnectedService to PerformRegistrationStep1; while it is null, that step
        /// returns null.
        /// </summary>
        public IDeviceManager DeviceManager { set; get; }
        public IAppSettings AppSettings { set; get; }
        public string VersionString { set; get; }
        /// <summary>
        /// Number of queued app-launch events. Initialize publishes and clears them only when this
        /// is above zero.
        /// </summary>
        public int AppLaunchEventDataCount => _appLaunchEventData.Count();

        /// <summary>
        /// Templates for each click event; ClickEventAction edits a copy, so the templates stay
        /// as they are.
        /// </summary>
        private readonly Dictionary<ClickEvent, SimpleUiEvent> _clickEventDataMap = new Dictionary<ClickEvent, SimpleUiEvent>
        {
            {
                ClickEvent.AddPrinter,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ControlButtonClicked}",
                    "Home",
                    "AddPrinter-v01",
                    "/",
                    null,
                    "AddPrinter",
                    null,
                    null)
            },
            {
                ClickEvent.InstantInkTile,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ControlTileClicked}",
                    "Home",
                    "InstantInk-v01",
                    "/",
                    null,
                    "InstantInkTile",
                    null,
                    null)
            },
            {
                ClickEvent.SuppliesTile,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ControlTileClicked}",
                    "Home",
                    "GetSupplies-v01",
                    "/",
                    null,
                    "GetSuppliesTile",
                    null,
                    null)
            },
            {
                ClickEvent.PrintablesTile,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ControlTileClicked}",
                    "Home",
                    "Printables-v01",
                    "/",
                    null,
                    "PrintablesTile",
                    null,
                    null)
            },
            {
                ClickEvent.ShortcutsTile,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ControlTileClicked}",
                    "Home",
                    "Shortcuts-v01",
                    "/",
                    null,
                    "ShortcutsTile",
                    null,
                    null)
            },
            {
                ClickEvent.SoftFaxTile,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ControlTileClicked}",
                    "Home",
                    "MobileFax-v01",
                    "/",
                    null,
                    "MobileFaxTile",
                    null,
                    null)
            },
            {
                ClickEvent.PrintPhotosTile,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ControlTileClicked}",
                    "Home",
                    "Print-v01",
                    "/",
                    null,
                    "PrintPhotosTile",
                    null,
                    null)
            },
            {
                ClickEvent.PrintDocumentsTile,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ControlTileClicked}",
                    "Home",
                    "Print-v01",
                    "/",
                    null,
                    "PrintDocumentsTile",
                    null,
                    null)
            },
            {
                ClickEvent.ScanTile,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ControlTileClicked}",
                    "Home",
                    "Scan-v01",
                    "/",
                    null,
                    "ScanTile",
                    null,
                    null)
            },
            {
                ClickEvent.HelpTile,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ControlTileClicked}",
                    "Home",
                    "HelpCenter-v01",
                    "/",
                    null,
                    "HelpAndSupportTile",
                    null,
                    null)
            },
            {
                ClickEvent.SettingsTile,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ControlTileClicked}",
                    "Home",
                    "PrinterSettings-v01",
                    "/",
                    null,
                    "PrinterSettingsTile",
                    null,
                    null)
            },
            {
                ClickEvent.SmartClickTile,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ControlTileClicked}",
                    "Home",
                    "Print-v01",
                    "/",
                    null,
                    "PrintTile",
                    "SmartClick",
                    null)
            },
            {
                ClickEvent.ScanPrintButton,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ControlTileClicked}",
                    "Preview",
                    "Print-v01",
                    "/",
                    null,
                    "PrintButton",
                    null,
                    null)
            },
            {
                ClickEvent.PrintButton,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ControlTileClicked}",
                    "PrintPreview",
                    "Print-v01",
                    "/",
                    null,
                    "PrintButton",
                    null,
                    null)
            },
            {
                ClickEvent.PaasCard,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ModuleDisplayed}",
                    "Carousel",
                    "PaasOrderTracking-v01",
                    "/Home/",
                    "OrderPlaced",
                    null,
                    null,
                    null)
            },
            {
                ClickEvent.OrderDetails,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ControlHyperLinkClicked}",
                    "Carousel",
                    "PaasOrderTracking-v01",
                    "/Home/",
                    "",
                    "",
                    null,
                    null)
            },
            {
                ClickEvent.CompleteSetup,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ControlHyperLinkClicked}",
                    "Carousel",
                    "PaasOrderTracking-v01",
                    "/Home/",
                    "",
                    "",
                    null,
                    null)
            },
            {
                ClickEvent.FeatureUnavailable,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ModalWindowDisplayed}",
                    "FeatureNotAvailable",
                    "PaasOrderTracking-v01",
                    "/Home/",
                    "",
                    null,
                    null,
                    null)
            },
            {
                ClickEvent.FeatureUnavailableOk,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ControlButtonClicked}",
                    "FeatureNotAvailable",
                    "PaasOrderTracking-v01",
                    "/Home/",
                    "",
                    "Done",
                    null,
                    null)
            },
            {
                ClickEvent.DynamicSupplyTile,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ControlTileClicked}",
                    "Home",
                    "DynamicSupplies-v01",
                    "/",
                    "",
                    "DynamicSuppliesTile",
                    null,
                    null)
            },
            {
                ClickEvent.DynamicSupplyTileDisplayed,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ControlDisplayed}",
                    "Home",
                    "DynamicSupplies-v01",
                    "/",
                    "",
                    "DynamicSuppliesTile",
                    null,
                    null)
            },
            {
                ClickEvent.GetSupportButton,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ControlButtonClicked}",
                    "Carousel",
                    "GetSupport-v01",
                    "/Home/",
                    "",
                    "",
                    null,
                    null)
            },
            {
                ClickEvent.GetSupportDiagnoseAndFix,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ControlHyperLinkClicked}",
                    "GetSupportPage",
                    "DiagnoseAndFix-v01",
                    "/",
                    "",
                    null,
                    null,
                    null)
            },
            {
                ClickEvent.GetSupportMorehelp,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ControlHyperLinkClicked}",
                    "GetSupportPage",
                    "GetMoreHelpLink-v01",
                    "/",
                    "",
                    "",
                    null,
                    null)
            },
            {
                ClickEvent.CloudScansTile,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ControlTileClicked}",
                    "Home",
                    "HpCloudScans-v01",
                    "/",
                    "",
                    "",
                    null,
                    null)
            },
            {
                ClickEvent.ODErrorScreen,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ScreenDisplayed}",
                    "GenericError",
                    "HardwareSetup-v01",
                    "/",
                    null,
                    null,
                    null,
                    null)
            },
            {
                ClickEvent.ODErrorExitSetupButton,
                new SimpleUiEvent(
                    $"{SimpleUiAction.ControlButtonClicked}",
                    "GenericError",
                    "HardwareSetup-v01",
                    "/",
                    null,
                    "ExitSetupButton",
                    null,
                    null)
            }
        };
        /// <summary>
        /// ScreenDisplayed templates keyed by page name, giving the screen name and activity each
        /// page reports. Unlike the click templates, its keys are plain strings.
        /// </summary>
        private readonly Dictionary<string, SimpleUiEvent> _screenDisplayedEventDataMap = new Dictionary<string, SimpleUiEvent>
        {
            { "MainPage",
                new SimpleUiEvent(
                    $"{SimpleUiAction.ScreenDisplayed}",
                    "Home",
                    null,
                    "/",
                    null,
                    null,
                    null,
                    null)
            },
            { "ScanResultsMain",
                new SimpleUiEvent(
                    $"{SimpleUiAction.ScreenDisplayed}",
                    "Preview",
                    "Scan-v01",
                    "/",
                    null,
                    null,
                    null,
                    null)
            },
            {
                "FilePickerIppPreview",
                new SimpleUiEvent(
                    $"{SimpleUiAction.ScreenDisplayed}",
                    "PrintPreview",
                    "Print-v01",
                    "/",
                    null,
                    null,
                    null,
                    null)
            },
            { "DevicePickerPage",
                new SimpleUiEvent(
                    $"{SimpleUiAction.ScreenDisplayed}",
                    "DevicePicker",
                    null,
                    "/",
                    null,
                    null,
                    null,
                    null)
            }
        };
        /// <summary>
        /// Schema identifier per event category, read through GetTelemetrySchemas by both event
        /// builders. A category missing here makes that lookup throw ArgumentException.
        /// </summary>
        private readonly Dictionary<CDMTelemetryEventCategory, string> _telemetrySchemasMap = new Dictionary<CDMTelemetryEventCategory, string>
        {
            {
                CDMTelemetryEventCategory.simpleUi,
                "com.hp.cdm.domain.telemetry.type.eventDetail.category.simpleUi.version.1"
            },
            {
                CDMTelemetryEventCategory.scanAcquireTask,
                "com.hp.cdm.domain.telemetry.type.eventDetail.category.scanAcquireTask.version.1"
            },
            {
                CDMTelemetryEventCategory.classicLedm,
                "com.hp.cdm.domain.telemetry.type.eventDetail.category.classicLedm.version.1"
            },
            {
                CDMTelemetryEventCategory.printBasicTask,
                "com.hp.cdm.domain.telemetry.type.eventDetail.category.printBasicTask.version.1"
            },
            {
                CDMTelemetryEventCategory.imageAcquireTask,
                "com.hp.cdm.domain.telemetry.type.eventDetail.category.imageAcquireTask.version.1"
            },
            {
                CDMTelemetryEventCategory.printerDiscoveryList,
                "com.hp.cdm.domain.telemetry.type.eventDetail.category.printerDiscoveryList.version.1"
            },
            {
                CDMTelemetryEventCategory.hpcLoginSummary,
                "com.hp.cdm.domain.telemetry.type.eventDetail.category.hpcLoginSummary.version.1"
            },
            {
                CDMTelemetryEventCategory.printQueueInfo,
                "com.hp.cdm.domain.telemetry.type.eventDetail.category.printQueueInfo.version.1"
            },
            {
                CDMTelemetryEventCategory.smartTaskSummary,
                "com.hp.cdm.domain.telemetry.type.eventDetail.category.smartTaskSummary.version.1"
            },
            {
                CDMTelemetryEventCategory.simpleTask,
                "com.hp.cdm.domain.telemetry.type.eventDetail.category.simpleTask.version.1"
            },
            {
                CDMTelemetryEventCategory.deviceSetupSummary,
                "com.hp.cdm.domain.telemetry.type.eventDetail.category.deviceSetupSummary.version.1"
            }
        };
        /// <summary>
        /// Event-detail version per category, which SendCDMTelemetryEventDetails sets on each
        /// object it sends. simpleUi has no entry because CreateSimpleUiCDMEventData writes its own
        /// fixed version. Sending simpleUi through SendCDMTelemetryEventDetails therefore throws in
        /// the lookup; that method catches and logs the error and publishes nothing.
        /// </summary>
        private readonly Dictionary<CDMTelemetryEventCategory, string> _telemetrySchemasVersionMap = new Dictionary<CDMTelemetryEventCategory, string>
        {
            {
                CDMTelemetryEventCategory.scanAcquireTask,
                "1.0.0"
            },
            {
                CDMTelemetryEventCategory.classicLedm,
                "1.0.0"
            },
            {
                CDMTelemetryEventCategory.printBasicTask,
                "1.0.0-alpha.2"
            },
            {
                CDMTelemetryEventCategory.imageAcquireTask,
                "1.0.0-alpha.1"
            },
            {
                CDMTelemetryEventCategory.printerDiscoveryList,
                "1.0.0-alpha.2"
            },
            {
                CDMTelemetryEventCategory.hpcLoginSummary,
                "1.0.0-alpha.3"
            },
            {
                CDMTelemetryEventCategory.printQueueInfo,
                "1.0.0-alpha.3"
            },
            {
                CDMTelemetryEventCategory.smartTaskSummary,
                "1.0.0-alpha.1"
            },
            {
                CDMTelemetryEventCategory.simpleTask,
                "1.0.0-alpha.1"
            },
            {
                CDMTelemetryEventCategory.deviceSetupSummary,
                "1.0.0-alpha.2"
            }
        };
        private string _currentScreen = "Unknown";
        private string _currentFlow = string.Empty;
        private string _lastError = string.Empty;
        public List<Dictionary<object, object>> SimpleUiEventDataArray = new List<Dictionary<object, object>>();
        public List<Dictionary<object, object>> PerformanceEventDataArray = new List<Dictionary<object, object>>();
        /// <summary>
        /// App-launch events held until Initialize accepts the appId, publishes them in one payload
        /// and clears the list.
        /// </summary>
        private List<Dictionary<object, object>> _appLaunchEventData = new List<Dictionary<object, object>>();

        /// <summary>
        /// Subscriber that PublishPrebuiltCdmNotifications uses to listen for CdmEventStatus events
        /// from this object's Publisher; it is created with the instance.
        /// </summary>
        private Subscriber _subscriber = Subscriber.Create();
        private List<string> _subscriptionIds = new List<string>();

        /// <summary>
        /// Registers with the shared data collection service first, so the service can ask for
        /// configuration even before Initialize. The configuration getter returns null until both
        /// client ids are set.
        /// </summary>
        public DataCollection()
        {
            DataCollectionService.DataCollectionService.Shared.ConfigurationProvider = this;
            _valueStoreService = new ValueStoreService();
            // Uses the shared ValueStore instance, so every other user of ValueStore.Shared sees
            // the keys written here.
            _valueStore = HP.Jarvis.ValueStore.ValueStore.Shared;
        }

        /// <summary>
        /// Must run before anything can be published, because it creates the Publisher. Order
        /// matters: developer settings are stored before GetStack reads them, _logHelper is set
        /// before UpdateAppInstanceId logs, and the metadata is built before queued launch events
        /// go out so they carry it. A second call keeps the existing Publisher but rebuilds the
        /// metadata.
        /// </summary>
        public void Initialize(string appId, string ingressClientId, string valveClientId, string assetUnit, string assetType, IDeveloperSettings devSettings, string appName, ILogHelper logHelper = null)
        {
            // AppId is assigned before validation, so even a rejected appId ends up in _appId.
            AppId = appId;
            logHelper?.LogEnter(() => $"appId: {appId}, ingressClientId: {ingressClientId}, valveClientId: {valveClientId}");
            // An existing Publisher is kept, so a repeated Initialize publishes through the same
            // one, and the name passed here matters only on the first call.
            Publisher = Publisher ?? Publisher.Create("FenleVia");
            _ingressClientId = ingressClientId;
            _developerSettings = devSettings;
            _stack = GetStack();

            _valveClientId = valveClientId;
            _assetUnit = assetUnit;
            _assetType = assetType;
            _logHelper = logHelper;
            // Rejects null, empty or whitespace ids and the text of the default Guid. A rejected
            // id leaves _initialized false, the metadata unbuilt and any queued launch events
            // still queued.
            if (!string.IsNullOrWhiteSpace(appId) && new Guid().ToString() != appId)
            {
                _appId = appId;
                // Writes the id to the ValueStore as AppInstanceId before building the metadata
                // that carries it.
                UpdateAppInstanceId(_appId);
                // Built without account ids; SetupLoginHandler or a later login event replaces it
                // with one that has them.
                _valveControllerMetaData = new ValveControllerMetaData(_assetUnit, null, _appId, null, _assetType);
                _initialized = true;
                // Publishes before clearing; both steps act only when the list is non-empty.
                PublishAppLaunchEventData();
                ClearAppLaunchEventData();
            }
            else
            {
                logHelper?.LogError("***AlpacaId is all zeros***", true);
            }
            logHelper?.LogExit();
        }

        /// <summary>
        /// Only stores the id. It reaches events through SendSimpleUiEventAction, while
        /// ClickEventAction and the batch publishers send the metadata as it already stands.
        /// </summary>
        public void CollectDeviceUuid(string deviceUuid)
        {
            Deviceuuid = deviceUuid;
        }

        public void PublishAppLaunchEventData()
        {
            if(AppLaunchEventDataCount > 0)
            {
                PublishCachedCdmEventData(_appLaunchEventData);
            }
        }

        public void ClearAppLaunchEventData()
        {
            if(AppLaunchEventDataCount > 0)
            {
                _appLaunchEventData.Clear();
            }
        }

        /// <summary>
        /// Sends the whole list as one payload with the current metadata. The metadata is null if
        /// Initialize has not accepted an appId and no login handler has built it. Nothing goes out
        /// while Publisher is null, and publish errors are logged, not rethrown.
        /// </summary>
        public void PublishCachedCdmEventData(List<Dictionary<object, object>> eventDataArray)
        {
            _logHelper?.LogInfo(InfoLogLevel, () => $"Total events count to Publish: {eventDataArray.Count}");
            try
            {
                EventData dict = new EventData
                {
                    {"valveControllerMetadata", _valveControllerMetaData?.ToDictionary()},
                    {"events", eventDataArray}
                };
                Publisher?.Publish(JarvisDataCollectionEventName.CdmEvent, dict);
            }
            catch (Exception e)
            {
                _logHelper?.LogException("", e);
            }
            finally
            {
                _logHelper?.LogExit();
            }
        }

        /// <summary>
        /// Reads the current user from the logon service and subscribes to its login changes.
        /// Removing the handler before adding it keeps one subscription across repeated calls.
        /// While the logon service is not up, nothing changes, and account ids are picked up only
        /// by a later call.
        /// </summary>
        public void SetupLoginHandler()
        {
            _logHelper?.LogEnter();
            if(LogonServiceActive.Instance != null)
            {
                _acctId = LogonServiceActive.Instance.UserId;
                _stratusId = LogonServiceActive.Instance.GetAccessTokenClaim("stratus_id");
                LogonServiceActive.Instance.LoginChangedMessage -= LoginChangedHandler;
                LogonServiceActive.Instance.LoginChangedMessage += LoginChangedHandler;
                // Rebuilds the metadata with the same unit, app id and type plus the account and
                // stratus ids. The DeviceId set by earlier sends is not carried over.
                _valveControllerMetaData = new ValveControllerMetaData(_assetUnit, null, _appId, null, _assetType, _acctId, _stratusId);
            }
            else
            {
                _logHelper?.LogInfo(InfoLogLevel, "LogonServiceActive.Instance is still null");
            }
            _logHelper?.LogExit(() => $"accountLoginId: {_acctId}, stratusUserId: {_stratusId}");
        }

        /// <summary>
        /// Static, so the login handlers of all instances run one at a time.
        /// </summary>
        static readonly AsyncLock _loginLock = new AsyncLock();

        /// <summary>
        /// This is an async void event handler, so whoever raises the event cannot await it or
        /// observe its exceptions. It returns at once while the logon service is absent. Only
        /// userLogin and userLogout change state: a login re-reads the user id and the stratus_id
        /// claim, a logout clears both, and any other type leaves the ids and metadata as they
        /// were.
        /// </summary>
        public async void LoginChangedHandler(object sender, LoginChangedEventArgs e)
        {
            if (LogonServiceActive.Instance == null)
            {
                return;
            }

            _logHelper?.LogEnter(() => $"|Thr:{System.Environment.CurrentManagedThreadId}| type:{e?.Type}");
            // Starts from the current ids, so an unchanged value is written back as it was.
            string acctId = _acctId;
            string stratusId = _stratusId;
            bool logChng = false;
            // The lock serializes overlapping login and logout events, so _acctId, _stratusId and
            // the rebuilt metadata all come from the same event.
            using (await _loginLock.LockAsync())
            {
                if (e.Type == LoginChangedEventArgs.LoginChangeType.userLogin)
                {
                    acctId = LogonServiceActive.Instance.UserId;
                    stratusId = LogonServiceActive.Instance.GetAccessTokenClaim("stratus_id");
                    logChng = true;
                }
                else if (e.Type == LoginChangedEventArgs.LoginChangeType.userLogout)
                {
                    acctId = null;
                    stratusId = null;
                    logChng = true;
                }

                if (logChng)
                {
                    _acctId = acctId;
                    if (stratusId != _stratusId)
                    {
                        _stratusId = stratusId;
                    }

                    // Builds a new metadata object from the updated ids instead of changing the
                    // old one.
                    _valveControllerMetaData = new ValveControllerMetaData(_assetUnit, null, _appId, null, _assetType, _acctId, _stratusId);
                }
            }
            _logHelper?.LogExit(() => $"|Thr:{System.Environment.CurrentManagedThreadId}| valveControllerMetaData: {JsonConvert.SerializeObject(_valveControllerMetaData)} loginChanged:{logChng}");
        }

        /// <summary>
        /// Stores the entitlement level lowercased with the invariant culture, so "Premium" becomes
        /// "premium". A null programLevel throws from ToLowerInvariant before anything is written,
        /// and nothing here catches it.
        /// </summary>
        public void UpdateOnEntitlementChange(String programLevel)
        {
            _logHelper?.LogEnter(() => $"Set UserProgramLevel to ValueStore programLevel: {programLevel}");
            IReadOnlyList<PutKeyValueOption> keyValues = new List<PutKeyValueOption>
            {
                new PutKeyValueOption(ReservedValueStoreKey.UserProgramLevel, programLevel.ToLowerInvariant())
            };

            _valueStore.Put(keyValues);
            _logHelper?.LogExit();
        }

        /// <summary>
        /// Initialize calls this with the accepted app id. It does no validation of its own, so any
        /// caller can overwrite AppInstanceId through it.
        /// </summary>
        public void UpdateAppInstanceId(string appInstanceId)
        {
            _logHelper?.LogEnter(() => $"Set AppInstanceId to ValueStore AppInstanceId: {appInstanceId}");
            IReadOnlyList<PutKeyValueOption> keyValues = new List<PutKeyValueOption>
            {
                new PutKeyValueOption(ReservedValueStoreKey.AppInstanceId, appInstanceId)
            };

            _valueStore.Put(keyValues);
            _logHelper?.LogExit();
        }

        /// <summary>
        /// ClickEventAction calls this with the appSessionId of an error-screen event, before that
        /// event is published.
        /// </summary>
        public void UpdateUcdeCorrelationId(string ucdeCorrelationId)
        {
            _logHelper?.LogEnter(() => $"Set ValueStore UcdeCorrelationId to: {ucdeCorrelationId}");
            IReadOnlyList<PutKeyValueOption> keyValues = new List<PutKeyValueOption>
            {
                new PutKeyValueOption(ReservedValueStoreKey.UcdeCorrelationId, ucdeCorrelationId)
            };

            _valueStore.Put(keyValues);
            _logHelper?.LogExit();
        }
        /// <summary>
        /// Both values must be non-empty to be stored. If either is null or empty, both keys are
        /// removed instead: uuid "u1" with no product number clears the selected printer entirely.
        /// ValueStore errors are logged, not rethrown.
        /// </summary>
        public void UpdateOnSelectedPrinterChange(string productNumber = null, string uuid = null)
        {
            _logHelper?.LogEnter(() => $"Set selected uuid and modelnumber to ValueStore uuid: {uuid} modelNumber:{productNumber}");
            try
            {
                if (!string.IsNullOrEmpty(productNumber) && !string.IsNullOrEmpty(uuid))
                {
                    IReadOnlyList<PutKeyValueOption> keyValues = new List<PutKeyValueOption>
                    {
                        new PutKeyValueOption(ReservedValueStoreKey.SelectedPrinterUuid, uuid),
                        new PutKeyValueOption(ReservedValueStoreKey.SelectedPrinterModelNumber, productNumber)
                    };
                    _valueStore.Put(keyValues);
                    _logHelper?.LogInfo(InfoLogLevel, "data added to valueStore");
                }
                else
                {
                    var removedUuidItems = _valueStore.Remove(new List<object>() {ReservedValueStoreKey.SelectedPrinterUuid});
                    // Select runs lazily and is enumerated only when the log message counts it.
                    // Failures map to null rather than being dropped, so the logged count is the
                    // number of results returned, not the number of successful removals.
                    var removedUuidItemsList = removedUuidItems.Select(x => x.IsSuccess ? x.GetSuccessValue() : null);
                    var removedProductNumberItems = _valueStore.Remove(new List<object>() {ReservedValueStoreKey.SelectedPrinterModelNumber});
                    var removedProductNumberItemsList = removedProductNumberItems.Select(x =>
                        x.IsSuccess ? x.GetSuccessValue() : null);
                    _logHelper?.LogInfo(DetailLogLevel, () =>
                        $"ValueStore removed printer selected. uuid removed:{removedUuidItemsList?.Count()} productnumber removed:{removedProductNumberItemsList?.Count()}");
                }
            }
            catch (Exception e)
            {
                _logHelper?.LogException("", e);
            }
            _logHelper?.LogExit();
        }

        /// <summary>
        /// Click event actions - GUI main screen
        /// </summary>
        public void ClickEventAction(ClickEvent clickEvent, CardType cardType = CardType.Unknown, Object optionalArg = null)
        {
            // Events not in _clickEventDataMap, ClickEvent.Unknown among them, publish nothing.
            // Every exception inside is logged and swallowed, so callers never see a failure.
            _logHelper?.LogEnter(() => $"ClickEvent: {clickEvent}, cardType: {cardType} optArg: {(optionalArg != null ? "not null" : "null")}");
            try
            {
                if (_clickEventDataMap.ContainsKey(clickEvent))
                {
                    // Stays empty unless a PaaS order or an error-screen reason supplies
                    // parameters; an empty value is left out of the event.
                    string actionAuxParameters = "";
                    // A copy of the template from the map (SimpleUiEvent is a struct), so
                    // ScreenMode, ControlName and ControlDetail set here stay with this click.
                    SimpleUiEvent uiInfo = _clickEventDataMap[clickEvent];
                    // Only the Paas card type touches ScreenMode here, setting it to "Paas"; a
                    // PaaS order argument below overwrites it with the order stage.
                    if (cardType == CardType.Paas)
                    {
                        uiInfo.ScreenMode = cardType.ToString();
                    }
                    // A PaaSObject argument takes this branch whatever clickEvent is, so the
                    // error-screen branch below is not reached for it.
                    if (optionalArg is PaaSObject)
                    {
                        PaaSObject paasOrder = optionalArg as PaaSObject;
                        if (paasOrder != null)
                        {
                            // ScreenMode comes from the order stage. ORDER_PLACED gives
                            // "OrderPlaced", ORDER_ARRIVED gives "OrderArrived", and any other
                            // stage gives "Order" followed by the stage's ToString text.
                            if (paasOrder.Stage == PaaSObjectStage.ORDER_PLACED)
                            {
                                uiInfo.ScreenMode = "OrderPlaced";
                            }
                            else if (paasOrder.Stage == PaaSObjectStage.ORDER_ARRIVED)
                            {
                                uiInfo.ScreenMode = "OrderArrived";
                            }
                            else
                            {
                                uiInfo.ScreenMode = $"Order{paasOrder.Stage}";
                            }

                            // CompleteSetup gets a control name only once the order has arrived.
                            // At any other stage the error is logged and the template's empty
                            // ControlName stays, which CreateSimpleUiCDMEventData then leaves out.
                            if (clickEvent == ClickEvent.CompleteSetup)
                            {
                                if (paasOrder.Stage == PaaSObjectStage.ORDER_ARRIVED)
                                {
                                    uiInfo.ControlName = "CompleteSetup";
                                }
                                else
                                {
                                    _logHelper?.LogError(() => $"Invalid Stage: {paasOrder.Stage} for clickEvent: {clickEvent}");
                                }
                            }
                            else if (clickEvent == ClickEvent.OrderDetails)
                            {
                                foreach (var linkNames in paasOrder.Link_names)
                                {
                                }
                            }
                            // Joins the order fields that are present as key=value pairs separated
                            // by "&", the first without a leading "&". For example, Uuid "u1", no
                            // product number, purchase date "d1" and shipping date "d2" give
                            // "associatedDeviceUuid=u1&orderPlacedDate=d1&orderShippedDate=d2".
                            actionAuxParameters = "";
                            if (!string.IsNullOrEmpty(paasOrder.Uuid))
                            {
                                actionAuxParameters += $"associatedDeviceUuid={paasOrder.Uuid}";
                            }
                            if (!string.IsNullOrEmpty(paasOrder.Product_number))
                            {
                                actionAuxParameters += string.IsNullOrEmpty(actionAuxParameters) ? $"associatedDeviceProductNumber={paasOrder.Product_number}" : $"&associatedDeviceProductNumber={paasOrder.Product_number}";
                            }
                            if (!string.IsNullOrEmpty(paasOrder.Date_of_purchase))
                            {
                                actionAuxParameters += string.IsNullOrEmpty(actionAuxParameters) ? $"orderPlacedDate={paasOrder.Date_of_purchase}" : $"&orderPlacedDate={paasOrder.Date_of_purchase}";
                            }
                            if (!string.IsNullOrEmpty(paasOrder.Shipping_date))
                            {
                                actionAuxParameters += string.IsNullOrEmpty(actionAuxParameters) ? $"orderShippedDate={paasOrder.Shipping_date}" : $"&orderShippedDate={paasOrder.Shipping_date}";
                            }
                        }
                        else if (!string.IsNullOrEmpty(uiInfo.Activity) && uiInfo.Activity.Contains("PaasOrderTracking"))
                        {
                            _logHelper?.LogError(() => $"A PaaS order was not provided for for clickEvent: {clickEvent}");
                        }
                    }
                    else if (clickEvent == ClickEvent.ODErrorScreen || clickEvent == ClickEvent.ODErrorExitSetupButton)
                    {
                        if (optionalArg != null && optionalArg is Newtonsoft.Json.Linq.JObject)
                        {
                            var arg = optionalArg as Newtonsoft.Json.Linq.JObject;
                            String reason = null;
                            String sessionId = null;
                            String fwVers = null;
                            if ((arg != null) && arg.HasValues)
                            {
                                foreach (var data in arg)
                                {
                                    if (data.Key == "reason")
                                    {
                                        reason = data.Value.ToString();
                                    }
                                    else if (data.Key == "appSessionId")
                                    {
                                        sessionId = data.Value.ToString();
                                    }
                                    else if (data.Key == "fwVersion")
                                    {
                                        fwVers = data.Value.ToString();
                                    }
                                }
                            }
                            else
                            {
                                _logHelper?.LogInfo(DetailLogLevel, "no data");
                            }
                            if (!string.IsNullOrWhiteSpace(reason))
                            {
                                // Parameters are written only when a reason is present, and
                                // fwVersion is included even when missing: reason "E1" without
                                // fwVersion gives "errorCode=E1&fwVersion=". A fwVersion without a
                                // reason adds nothing.
                                actionAuxParameters = $"errorCode={reason}&fwVersion={fwVers}";
                            }
                            if (!string.IsNullOrWhiteSpace(sessionId))
                            {
                                // The session id becomes the ValueStore's UcdeCorrelationId before
                                // this event is published.
                                UpdateUcdeCorrelationId(sessionId);
                            }
                            else
                            {
                                _logHelper?.LogInfo(DetailLogLevel, "no appSessionId");
                            }
                        }
                    }
                    // Runs after the branches above, whichever was taken. A non-string argument
                    // becomes a null ControlDetail through the as-cast, and the detail is then
                    // left out of the event.
                    if (clickEvent == ClickEvent.DynamicSupplyTile || clickEvent == ClickEvent.DynamicSupplyTileDisplayed)
                    {
                        if (optionalArg != null)
                        {
                            uiInfo.ControlDetail = optionalArg as string;
                        }
                    }
                    // Template actions are built from SimpleUiAction names, so parsing normally
                    // succeeds. If it fails, action keeps the enum's default value and the event
                    // is still published with it.
                    if (!Enum.TryParse<SimpleUiAction>(uiInfo.Action, out var action))
                    {
                        _logHelper?.LogError(() => $"Failed to parse {uiInfo.Action}");
                    }

                    // Unlike SendSimpleUiEventAction, this path does not copy Deviceuuid into the
                    // metadata, so the payload carries whatever DeviceId the metadata already
                    // holds.
                    var jsonEvent = new EventData
                    {
                        { 
                            "valveControllerMetadata", _valveControllerMetaData?.ToDictionary()
                        },
                        {
                            "events", 
                            new[]
                            {
                                CreateSimpleUiCDMEventData(
                                    action: action, 
                                    screenName: uiInfo.ScreenName, 
                                    activity: uiInfo.Activity, 
                                    screenPath: uiInfo.ScreenPath,
                                    screenMode: uiInfo.ScreenMode, 
                                    controlName: uiInfo.ControlName, 
                                    controlDetail: uiInfo.ControlDetail, 
                                    actionAuxParameters: actionAuxParameters)
                            }
                        }
                    };
                    _logHelper?.LogInfo(InfoLogLevel, () => $"SendUiEvent action:{uiInfo.Action}, screen:{uiInfo.ScreenName}, activity:{uiInfo.Activity}, Path:{uiInfo.ScreenPath}, mode:{uiInfo.ScreenMode}, control:{uiInfo.ControlName}, detail:{uiInfo.ControlDetail}, actionAuxParameters: {actionAuxParameters} ");
                    // Publishes nothing while Initialize has not yet created the Publisher.
                    Publisher?.Publish(JarvisDataCollectionEventName.CdmEvent, jsonEvent);
                }
            }
            catch (Exception e)
            {
                _logHelper?.LogException("", e);
            }
            finally
            {
                _logHelper?.LogExit();
            }
        }
        /// <summary>
        /// Creates simpleUi events.
        /// </summary>
        public Dictionary<Object, Object> CreateSimpleUiCDMEventData(
            SimpleUiAction action,
            String screenName,
            String activity = null,
            String screenPath = null,
            String screenMode = null,
            String controlName = null,
            String controlDetail = null,
            String actionAuxParameters = null)
        {
            // Every event has version, action and screenName, and screenName is written even when
            // null. Each optional field is added only when non-empty, so an empty string and null
            // produce the same event. The aux parameters go under the key "actionAuxParams".
            Dictionary<Object, Object> eventDetail = new Dictionary<Object, Object>
            {
                {"version", "1.5.0"},
                {"action", action.ToString()},
                {"screenName", screenName}
            };

            if (!String.IsNullOrEmpty(activity))
            {
                eventDetail.Add("activity", activity);
            }
            if (!String.IsNullOrEmpty(screenPath))
            {
                eventDetail.Add("screenPath", screenPath);
            }
            if (!String.IsNullOrEmpty(screenMode))
            {
                eventDetail.Add("screenMode", screenMode);
            }
            if (!String.IsNullOrEmpty(controlName))
            {
                eventDetail.Add("controlName", controlName);
            }
            if (!String.IsNullOrEmpty(controlDetail))
            {
                eventDetail.Add("controlDetail", controlDetail);
            }
            if (!String.IsNullOrEmpty(actionAuxParameters))
            {
                eventDetail.Add("actionAuxParams", actionAuxParameters);
            }

            // Wraps the details with the simpleUi category name and its schema from
            // _telemetrySchemasMap. ToEventData turns the result into the dictionary that goes
            // into a payload's events list.
            var valveEvent = new DataValveCDMEvent(
                eventDetail,
                $"{CDMTelemetryEventCategory.simpleUi}",
                GetTelemetrySchemas(CDMTelemetryEventCategory.simpleUi));

            return valveEvent.ToEventData();
        }
        
        /// <summary>
        /// Does not add to SimpleUiEventDataArray: the event is sent at once through
        /// SendSimpleUiEventAction, with screenPath defaulting to "/".
        /// </summary>
        public void AddToSimpleUiEventDataArray(SimpleUiAction action, string screenName, string activity = null, string screenPath = "/", string screenMode = null, string controlName = null, string controlDetail = null, string actionAuxParameters = null, bool performanceTracking = true, bool addAndSend = false)
        {
            SendSimpleUiEventAction(action, screenName, activity, screenPath, screenMode, controlName, controlDetail, actionAuxParameters);
        }

        /// <summary>
        /// Same payload shape as PublishCachedCdmEventData: all events go in one message with the
        /// current metadata, and errors are logged, not rethrown.
        /// </summary>
        public void BatchSendSimpleUiEventAction(List<Dictionary<Object, Object>> eventDataArray)
        {
            _logHelper?.LogInfo(InfoLogLevel, () => $"Total events count to Publish: {eventDataArray.Count}");
            try
            {
                EventData dict = new EventData
                {
                    {"valveControllerMetadata", _valveControllerMetaData?.ToDictionary()},
                    {"events", eventDataArray}
                };
                Publisher?.Publish(JarvisDataCollectionEventName.CdmEvent, dict);
            }
            catch (Exception e)
            {
                _logHelper?.LogException("", e);
            }
            finally
            {
                _logHelper?.LogExit();
            }
        }

        /// <summary>
        /// this method link data in this object to data collection
        /// </summary>
        public void TrackForDataCollection(string commandAnalyticsLabel, CardType cardType = CardType.Unknown)
        {
            // Blank labels do nothing. Otherwise the label is mapped to a click event; AddPrinter
            // always gets CardType.AddPrinter whatever the caller passed, and labels mapped to
            // Unknown are only logged. The event is sent through DataCollector.Instance, not
            // through this object.
            _logHelper?.LogEnter(() => $"label: {commandAnalyticsLabel} ");
            if (!string.IsNullOrEmpty(commandAnalyticsLabel))
            {
                ClickEvent clickEvent = MapAnalyticsLabelToClickEvent(commandAnalyticsLabel);
                if (clickEvent == ClickEvent.AddPrinter)
                {
                    cardType = CardType.AddPrinter;
                }
                if (clickEvent != ClickEvent.Unknown)
                {
                    DataCollector.Instance.ClickEventAction(clickEvent, cardType, null);
                }
                _logHelper?.LogInfo(InfoLogLevel, () => $"ClickEventAction {commandAnalyticsLabel} mapped to {clickEvent}");
            }
            _logHelper?.LogExit();
        }

        /// <summary>
        /// Publishes one simpleUi event in its own payload; failures are logged, not rethrown.
        /// </summary>
        public void SendSimpleUiEventAction(
            SimpleUiAction action,
            String screenName,
            String activity = null,
            String screenPath = "/",
            String screenMode = null,
            String controlName = null,
            String controlDetail = null,
            String actionAuxParameters = null)
        {
            try
            {
                // Writes the stored device id into the shared metadata object itself. Later
                // payloads from other paths therefore carry it until the metadata is replaced, and
                // a null Deviceuuid clears any earlier id.
                if (_valveControllerMetaData != null)
                {
                    _valveControllerMetaData.DeviceId = Deviceuuid;
                }
                var jsonEvent = new EventData
                {
                    { 
                        "valveControllerMetadata", _valveControllerMetaData?.ToDictionary()
                    },
                    {
                        "events", 
                        new[]
                        {
                            CreateSimpleUiCDMEventData(
                                action, 
                                screenName, 
                                activity, 
                                screenPath, 
                                screenMode,
                                controlName, 
                                controlDetail, 
                                actionAuxParameters)
                        }
                    }
                };
                _logHelper?.LogInfo(InfoLogLevel, () => $"SendUiEvent action:{action}, screen:{screenName}, activity:{activity}, " +
                                          $"Path:{screenPath}, mode:{screenMode}, control:{controlName}, detail:{controlDetail}, " +
                                          $"actionAuxParameters: {actionAuxParameters} ");

                Publisher?.Publish(JarvisDataCollectionEventName.CdmEvent, jsonEvent);
            }
            catch (Exception e)
            {
                _logHelper?.LogException("", e);
            }
            finally
            {
                _logHelper?.LogExit();
            }
        }
        
        /// <summary>
        /// Accepts one event object or a list of them. Each object gets the category's version
        /// assigned through dynamic binding, which changes the caller's objects, and is then
        /// converted by reflection. An object without a settable Version, or a category missing
        /// from either map, throws inside the try, so nothing is published and the error is only
        /// logged.
        /// </summary>
        public void SendCDMTelemetryEventDetails(dynamic eventDetails, CDMTelemetryEventCategory category)
        {
            try
            {
                List<Dictionary<object, object>> valveEventArray = new List<Dictionary<object, object>>();
                // Only an IList takes the per-item path; any other value, an enumerable that is
                // not a list included, is treated as a single event object.
                if (eventDetails is IEnumerable && eventDetails is IList)
                {
                    foreach (dynamic schemaObject in eventDetails)
                    {
                        schemaObject.Version = GetTelemetrySchemasVersion(category);
                        valveEventArray.Add(CreateCDMTelemetryEventDetails(schemaObject, category));
                    }
                }
                else
                {
                    eventDetails.Version = GetTelemetrySchemasVersion(category);
                    valveEventArray.Add(CreateCDMTelemetryEventDetails(eventDetails, category));
                }
                // All the events go out in one payload, as in the other Send methods.
                Dictionary<Object, Object> eventData = new EventData
                {
                    {"valveControllerMetadata", _valveControllerMetaData?.ToDictionary()},
                    {"events", valveEventArray}
                };
                Publisher?.Publish(JarvisDataCollectionEventName.CdmEvent, eventData);
                _logHelper?.LogInfo(InfoLogLevel, () => $"SendCDMTelemetryEventDetails values:{eventDetails}");
            }
            catch (Exception e)
            {
                _logHelper?.LogException("", e);
            }
            finally
            {
                _logHelper?.LogExit();
            }
        }
        
        /// <summary>
        /// Builds the detail dictionary from every public property by reflection, keying each by
        /// the property name passed through FirstCharToLower. Enum values become their names, and
        /// every string value, enum names included, is then lowercased with the current culture, so
        /// an enum property holding Completed is stored as "completed". A null string fails the
        /// is-check and is stored as null.
        /// </summary>
        private Dictionary<Object, Object> CreateCDMTelemetryEventDetails(dynamic schemaObject, CDMTelemetryEventCategory eventCategory)
        {
            Dictionary<Object, Object> eventDetail = new Dictionary<Object, Object>();
            foreach (System.Reflection.PropertyInfo property in schemaObject.GetType().GetProperties())
            {
                object value = property.GetValue(schemaObject, null);
                if (property.PropertyType.IsEnum)
                {
                    value = value.ToString();
                }

                if (value is string)
                {
                    eventDetail[property.Name.FirstCharToLower()] = value.ToString().ToLower();
                }
                else
                {
                    eventDetail[property.Name.FirstCharToLower()] = value;
                }
            }
            var valveEvent = new DataValveCDMEvent(
                eventDetail,
                $"{eventCategory}",
                GetTelemetrySchemas(eventCategory));

            return valveEvent.ToEventData();
        }

        #region IDataCollectionServiceConfigurationProvider

        /// <summary>
        /// Built on the first read once both client ids are set, and rebuilt on any read while the
        /// cached configuration's ingress client id is empty; otherwise the cached object is
        /// returned. Until both ids are set this returns null, or whatever configuration was built
        /// earlier.
        /// </summary>
        public Configuration DataCollectionServiceConfiguration
        {
            get
            {
                // The null-conditional makes a missing configuration count as an empty client id,
                // so the first read goes into the build step.
                if (string.IsNullOrEmpty(_configuration?.dataIngress.clientId))
                {
                    if (_ingressClientId == null)
                    {
                        _stack = GetStack();
                    }
                    
                    if (DataIngressClientId != null && ValveClientId != null)
                    {
                        // The same stack goes in for both stack arguments. Batching is turned off
                        // while custom batching values are still supplied: at most 250 and at
                        // least 10 events per notification, a maximum event age of 300 and an
                        // evaluation frequency of 60.
                        _configuration = new Configuration(_stack, _stack, DataIngressClientId, ValveClientId)
                        {
                            IsVerboseLoggingEnabled = true,
                            AllowQueue = true,
                            AllowBatching = false,
                            BatchingMaximumEventPerNotification = 250,
                            BatchingMinimumEventPerNotification = 10,
                            BatchingMaximumEventAge = 300,
                            BatchingEvaluationFrequency = 60,
                            UseCustomBatchingValues = true
                        };
                    }
                }
                return _configuration;
            }
        }

        /// <summary>
        /// Null until a login has been read, and again after a logout.
        /// </summary>
        public string DataCollectionServiceAccountId()
        {
            return _acctId;
        }
        #endregion
        
        public async Task<Dictionary<string, string>> FilterCDMTrees(Dictionary<string, string> cdmObjects, string deviceId)
        {
            // Starts at 0, so the wait below blocks until the callback releases it once; a maximum
            // of 2 leaves room for the release in finally as well.
            SemaphoreSlim filterCdmDone = new SemaphoreSlim(0, 2);
            // Returned unchanged, as an empty dictionary, when the callback does not arrive within
            // the wait. A callback with no results replaces it with null.
            Dictionary<string, string> result = new Dictionary<string, string>();
            try
            {
                _logHelper?.LogInfo(DataLogLevel, () => "Input: " + JsonConvert.SerializeObject(cdmObjects));
                // CDM tree key-value pairs go to the service as TreeGun/Tree objects and come back
                // in the same shape. A failure result becomes an "ErrorDataValve" entry through
                // ConvertResultToDictionary.
                await DataCollectionService.DataCollectionService.Shared.FilterCDMTrees(
                    cdmObjects.Select((kv) => new CDMObject {TreeGun = kv.Key, Tree = kv.Value}).ToArray(),
                    _valveControllerMetaData, (filtered => {

                        _logHelper?.LogInfo(DataLogLevel, () => $"filtered :{filtered?.Any()}");
                        // Replaces the captured result. A callback that arrives after the wait has
                        // timed out no longer changes what was returned.
                        result = this.ConvertResultToDictionary(filtered,
                            (val) => val.TreeGun,
                            (val) => val.Tree);
                        filterCdmDone.Release();
                    }));
                // Whether the wait timed out is not checked; a timeout and a completed callback
                // reach the same logging and return.
                await filterCdmDone.WaitAsync(5000);
                _logHelper?.LogInfo(DataLogLevel, () => "Output: " + JsonConvert.SerializeObject(result));
                _logHelper?.LogInfo(DataLogLevel, () => "valveControllerMetaData: " + JsonConvert.SerializeObject(_valveControllerMetaData));
            }
            catch (Exception ex)
            {
                _logHelper?.LogException("", ex);
            }
            finally
            {
                // This release runs whether or not the callback has released; the maximum of 2
                // lets a callback that arrives after the timeout still release without throwing.
                filterCdmDone.Release();
            }
            // Exceptions from the service call were logged above; whatever result holds at this
            // point is returned.
            return result;
        }

        /// <summary>
        /// Same pattern as FilterCDMTrees for LEDM trees, keyed by ResourceUri both ways, with the
        /// same 5000 ms wait and the same empty, null and error-entry outcomes.
        /// </summary>
        public async Task<Dictionary<string, string>> FilterLEDMTrees(Dictionary<string, string> ledmObjects, string deviceId)
        {
            SemaphoreSlim filterDone = new SemaphoreSlim(0, 2);
            Dictionary<string, string> result = new Dictionary<string, string>();
            try
            {
                _logHelper?.LogInfo(DataLogLevel, () => "Input: " + JsonConvert.SerializeObject(ledmObjects));
                await DataCollectionService.DataCollectionService.Shared.FilterLEDMTrees(
                    ledmObjects.Select((kv) => new LEDMObject {ResourceUri = kv.Key, Tree = kv.Value}).ToArray(), _valveControllerMetaData,
                    (filtered => {

                        _logHelper?.LogInfo(DataLogLevel, () => $"filtered :{filtered?.Any()}");
                        result = this.ConvertResultToDictionary(filtered,
                            (val) => val.ResourceUri,
                            (val) => val.Tree);
                        filterDone.Release();
                    }));
                await filterDone.WaitAsync(5000);
                _logHelper?.LogInfo(DataLogLevel, () => "Output: " + JsonConvert.SerializeObject(result));
                _logHelper?.LogInfo(DataLogLevel, () => "valveControllerMetaData: " + JsonConvert.SerializeObject(_valveControllerMetaData));
            }
            catch (Exception ex)
            {
                _logHelper?.LogException("", ex);
            }
            finally
            {
                // Releases once more besides the callback's release; the maximum of 2 leaves
                // room for both.
                filterDone.Release();
            }
            return result;
        }
        
        /// <summary>
        /// Filters a single printer response tree and returns the results keyed by ResourceId. A
        /// blank href or tree returns null before the service is called, unlike the empty
        /// dictionary returned on a timeout.
        /// </summary>
        public async Task<Dictionary<string, string>> FilterPrinterTreeAsync(
            string hrefValue,
            string httpRequestMethodValue,
            string treeValue,
            string contentTypeValue,
            string makeAndModelValue,
            string productNumberValue,
            string skuIdentifier,
            string firmwareVersionValue,
            string cdmDiscoveryTreeValue,
            Object metadata)
        {
            if (string.IsNullOrWhiteSpace(hrefValue))
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(treeValue))
            {
                return null;
            }

            // A null metadata argument falls back to the instance metadata. A non-null argument
            // that is not a ValveControllerMetaData reaches the service as null through the
            // as-cast.
            if (metadata == null && _valveControllerMetaData != null)
            {
                metadata = _valveControllerMetaData;
            }
            SemaphoreSlim filterDone = new SemaphoreSlim(0, 2);
            Dictionary<string, string> result = new Dictionary<string, string>();
            try
            {
                _logHelper?.LogInfo(DataLogLevel, () => "Input: " + httpRequestMethodValue + " " + hrefValue + " " + contentTypeValue + " Tree:" + treeValue);
                await DataCollectionService.DataCollectionService.Shared.FilterPrinterTree(
                    new PrinterRequest
                    {
                        Href = hrefValue,
                        HttpRequestMethod = httpRequestMethodValue
                    },
                    new PrinterResponse
                    {
                        Tree = treeValue,
                        ContentType = contentTypeValue
                    },
                    new PrinterInfo()
                    {
                        MakeAndModel = makeAndModelValue,
                        ProductNumber = productNumberValue,
                        SkuIdentifier = skuIdentifier,
                        FirmwareVersion = firmwareVersionValue,
                        CdmDiscoveryTree = cdmDiscoveryTreeValue
                    },
                    metadata as ValveControllerMetaData, filtered => {
    
                        _logHelper?.LogInfo(DataLogLevel, () => $"filtered :{filtered?.Any()}");
                        result = this.ConvertResultToDictionary(filtered,
                            (val) => val.ResourceId,
                            (val) => val.Tree);
                        filterDone.Release();
                    }
                );

                await filterDone.WaitAsync(5000);
                _logHelper?.LogInfo(DataLogLevel, () => "Output: " + JsonConvert.SerializeObject(result));
                _logHelper?.LogInfo(DataLogLevel, () => "valveControllerMetaData: " + JsonConvert.SerializeObject(metadata));
            }
            catch(Exception ex)
            {
                _logHelper?.LogException("", ex);
            }
            finally
            {
                // Same double release as the other filter methods, within the maximum of 2.
                filterDone.Release();
            }
            return result;
        }
        
        /// <summary>
        /// Forwards to the shared service and logs any exception instead of throwing it.
        /// </summary>
        public void InvalidateCache()
        {
            try
            {
                DataCollectionService.DataCollectionService.Shared.InvalidateCache();
            }
            catch(Exception ex)
            {
                _logHelper?.LogException("", ex);
            }
        }

        /// <summary>
        /// Returns false at once for a null device. Otherwise it returns what the callback had set
        /// by the time the awaited service call finished, which is true only for a Success result.
        /// setResult receives the raw result first; setJsonData then receives the filter JSON, or
        /// null for a failed or empty response.
        /// </summary>
        public async Task<bool> FetchFilters(DeviceDataContract device, Action<string> setJsonData, Action<object> setResult)
        {
            bool succeeded = false;
            if (device == null)
            {
                return false;
            }
            _logHelper?.LogEnter();
            try
            {
                string jsonData = null;
                IHttpResponseMessage resp = null;
                
                await DataCollectionService.DataCollectionService.Shared.GetPrinterFilters(device.Uuid, async result =>
                {
                    setResult?.Invoke(result);
                    if (result is ControlledData.ResultType<object>.Success)
                    {
                        var success = result.GetSuccessValue();
                        _logHelper?.LogInfo(DetailLogLevel, "GetPrinterFilters is success");
                        succeeded = true;
                        // A Success may wrap a further Success, which is unwrapped once. The inner
                        // value is taken as an HTTP response or as a JSON string; any other type
                        // is ignored.
                        if(success.GetType() == typeof(ControlledData.ResultType<object>.Success))
                        {
                            var val = ((ControlledData.ResultType<object>.Success)success).GetSuccessValue();
                            if(val is IHttpResponseMessage)
                            {
                                resp = (IHttpResponseMessage)val;
                            }
                            else if(val.GetType() == typeof(string))
                            {
                                jsonData = (String)val;
                                _logHelper?.LogInfo(DetailLogLevel, () => $"GetPrinterFilters jsonData:{val}");
                            }
                        }
                        else if(success is IHttpResponseMessage)
                        {
                            resp = (IHttpResponseMessage)success;
                            _logHelper?.LogInfo(DetailLogLevel, () => $"GetPrinterFilters resp:{resp}");
                        }
                        else if(success.GetType() == typeof(string))
                        {
                            jsonData = (String)success;
                            _logHelper?.LogInfo(DetailLogLevel, () => $"GetPrinterFilters success:{success}");
                        }
                        else
                        {
                            _logHelper?.LogInfo(DetailLogLevel, () => $"GetPrinterFilters is success but result is of type {success.GetType()}");
                        }
                    }
                    else if (result is ControlledData.ResultType<object>.Failure)
                    {
                        // A failure becomes a response facade built from the exception, so it goes
                        // through the response branch below, where setJsonData receives the body
                        // or null depending on the facade's status.
                        System.Exception exp = result.GetErrorValue();
                        _logHelper?.LogException("GetPrinterFilters is failure", exp);
                        resp = new HPHttpResponseMessageFacade(exp);
                    }
                    else
                    {
                        _logHelper?.LogInfo(DetailLogLevel, () => $"GetPrinterFilters is of tyep {result.GetType()}");
                    }

                    // An HTTP response takes precedence over jsonData. Its body is read only when
                    // the status is successful and content exists; any other response reports
                    // null, and a null body reports nothing at all.
                    if (resp != null)
                    {
                        if (resp.IsSuccessStatusCode && resp.Content != null)
                        {
                            jsonData = (await resp.Content.ReadAsStringAsync());
                            if(jsonData != null)
                            {
                                setJsonData?.Invoke(jsonData);
                                _logHelper?.LogInfo(DetailLogLevel, () => $"2 jsonData:{jsonData}");
                            }
                        }
                        else
                        {
                            setJsonData?.Invoke(null);
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(jsonData))
                    {
                        setJsonData?.Invoke(jsonData);
                        _logHelper?.LogInfo(DetailLogLevel, () => $"3 jsonData:{jsonData}");
                    }
                    else
                    {
                        setJsonData?.Invoke(null);
                    }
                });
            }
            catch (Exception e)
            {
                succeeded = false;
                _logHelper?.LogException(" exception ", e);
            }
            _logHelper?.LogExit();
            return succeeded;
        }

        /// <summary>
        /// Registers the printer with the service. Returns true only when the callback sees a
        /// Success with non-null data before the awaited call finishes. A missing uuid, country or
        /// product number is logged, but registration is still attempted.
        /// </summary>
        public async Task<bool> GenerateFilters(DeviceDataContract device, Action<string> setJsonData, Action<Object> setResult)
        {
            bool succeeded = false;
            if (device == null)
            {
                return false;
            }
            _logHelper?.LogEnter();
            try
            {
                if (string.IsNullOrWhiteSpace(device.Uuid) || string.IsNullOrWhiteSpace(device.CountryAndRegionName) || string.IsNullOrWhiteSpace(device.ProductNumber) )
                {
                    _logHelper?.LogError("please run Get Product Info first ");
                }
                await DataCollectionService.DataCollectionService.Shared.RegisterPrinter(
                    new Printer(device.Uuid, device.CountryAndRegionName, device.ProductNumber, device.FirmwareVersion), async (cb) =>
                    {
                        if (cb is ControlledData.ResultType<object>.Success)
                        {
                            var data = cb.GetSuccessValue();
                            _logHelper?.LogInfo(DetailLogLevel, () => "RegisterPrinterCallback is success " + data.ToString());

                            if (data != null)
                            {
                                succeeded = true;
                            }
                            // setResult is called here without a null check, so callers must pass
                            // one.
                            setResult.Invoke(data);
                        }
                        else
                        {
                            setResult.Invoke(null);
                            _logHelper?.LogInfo(DetailLogLevel, "RegisterPrinterCallback is Failure");
                        }
                    });
            }
            catch (Exception e)
            {
                succeeded = false;
                _logHelper?.LogException(" exception ", e);
            }

            _logHelper?.LogExit();
            return succeeded;
        }

        /// <summary>
        /// Publishes each notification separately, and only those with at least one event that has
        /// a filter; returns true if any was published. Publisher.id is read at the start with no
        /// try block, so a missing Publisher throws to the caller.
        /// </summary>
        public async Task<bool> PublishPrebuiltCdmNotifications(DeviceDataContract device, List<EventNotification> eventNotifications)
        {
            _logHelper?.LogEnter("CDMOverUsb: ");
            // The CdmEventStatus subscription for this publisher id is removed before being added
            // again with handleEventData.
            _subscriber.Unsubscribe(JarvisDataCollectionEventName.CdmEventStatus, Publisher.id);
            _subscriber.Subscribe(JarvisDataCollectionEventName.CdmEventStatus, Publisher.id, handleEventData);
            
            bool succeeded = false;
            // Counts every notification, published or not, so tracking numbers are 1-based
            // positions in the input list: the third notification with subscription id "s1" is
            // tracked as "ev_s1_3".
            int j = 0;
            foreach(var eventNotification in eventNotifications)
            {
                j++;

                List<EventNotification> notificationList = new List<EventNotification> { eventNotification };
                // Only a notification with at least one filtered event is published; the log
                // lists the events that have no filter.
                bool hasFilteredEvent = eventNotification.Events.Any(evt => evt.Filter != null);
                // Logged at error level for every notification; when all of its events have
                // filters, the message is just the "CDMOverUsb: " prefix.
                _logHelper?.LogError(() =>
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (Event evt in eventNotification.Events)
                    {
                        if (evt.Filter == null)
                        {
                            sb.Append(
                                $"no filter found for {evt.EventCategory} {evt.SequenceNumber}" + Environment.NewLine);
                        }
                    }

                    string returnVal = "CDMOverUsb: " + sb.ToString();
                    if (string.IsNullOrWhiteSpace(returnVal))
                    {
                        returnVal = "Filter found, no error (ignore)";
                    }

                    return returnVal;
                });

                if (hasFilteredEvent)
                {
                    succeeded = true;
                    string trackingIdentifier = $"ev_{eventNotification.SubscriptionId}_{j}";
                    // Each payload carries a single notification serialized to JSON, together with
                    // its tracking identifier.
                    Publisher.Publish(JarvisDataCollectionEventName.CdmEvent, new EventData()
                    {
                        {
                            "notifications", notificationList.Select(r => JsonConvert.SerializeObject(r))
                        },
                        {
                            "trackingIdentifier", trackingIdentifier
                        }
                    });

                    _logHelper?.LogInfo(DataLogLevel, ()=> "CDMOverUsb: trackingIdentifier :" + trackingIdentifier);
                }
            }

            _logHelper?.LogExit("CDMOverUsb: ");
            return succeeded;
        }

        /// <summary>
        /// Logs CdmEventStatus events received through _subscriber. The event data must be a
        /// Dictionary&lt;object, object&gt; with a "data" key, or building the log message throws.
        /// </summary>
        void handleEventData(EventInfo eventInfo)
        {
            if (eventInfo.eventName.Equals(JarvisDataCollectionEventName.CdmEvent))
            {
                _logHelper?.LogInfo(InfoLogLevel, () => $"CDMOverUsb: event info :{((Dictionary<object, object>)eventInfo.eventData)["data"]}");
            }
            else
            {
                _logHelper?.LogInfo(InfoLogLevel, () => $"CDMOverUsb: event info :{eventInfo.eventName} : {((Dictionary<object, object>)eventInfo.eventData)["data"]}");
            }
            
        }

        /// <summary>
        /// Hands a device and postcard to the connected service for identity bootstrapping and
        /// returns its string result. A null device, a blank postcard, a missing DeviceManager or a
        /// missing ConnectedService all give null.
        /// </summary>
        private async Task<string> PerformRegistrationStep1(DeviceDataContract device, string postcard)
        {
            string result = null;
            if (device == null || string.IsNullOrWhiteSpace(postcard))
            {
                return result;
            }

            if (DeviceManager == null)
            {
                return null;
            }

            var cs = DeviceManager.ConnectedService;
            if (cs != null)
            {
                result = await cs.InitiateIdentityBootstraping(device, postcard);
            }
            else
            {
                _logHelper?.LogError($"CDMOverUsb: DeviceManager.ConnectedService is null");
            }
            return result;
        }
        
        /// <summary>
        /// Defaults to PROD, which also covers a missing server setting and the prod setting; stage
        /// and proj map directly. Any other server type falls to the developer flags, checked in
        /// order: "UseBranotroDevStack" gives PERFDEV, otherwise "UseBranotroLocalDevStack" gives
        /// DEV, otherwise PROD stays. Without developer settings both checks are false.
        /// </summary>
        private Configuration.Stack GetStack()
        {
            Configuration.Stack defStack = Configuration.Stack.PROD;
            switch (CommonConventionsPerServer.Singleton?.UseServer)
            {
                case null:
                    break;
                case stackTypes.stage:
                    defStack = Configuration.Stack.STAGE;
                    break;
                case stackTypes.proj:
                    defStack = Configuration.Stack.PROJ;
                    break;
                case stackTypes.prod:
                    defStack = Configuration.Stack.PROD;
                    break;
                default:
                    if (_developerSettings?.IsCustomFeatureEnabled("UseBranotroDevStack") ?? false)
                    {
                        defStack = Configuration.Stack.PERFDEV;
                    }
                    else if (_developerSettings?.IsCustomFeatureEnabled("UseBranotroLocalDevStack") ?? false)
                    {
                        defStack = Configuration.Stack.DEV;
                    }
                    break;
            }

            return defStack;
        }

        /// <summary>
        /// Returns null, not an empty dictionary, for a null or empty result array. Successes
        /// become pairs through the caller's key and value functions, and failures become
        /// "ErrorDataValve" entries. Pairs with null values are dropped, and a repeated key keeps
        /// its first pair. For example, Success(A, t1), Failure(e1), Failure(e2) give {A: t1,
        /// ErrorDataValve: e1's text}.
        /// </summary>
        Dictionary<string, string> ConvertResultToDictionary<T>(
            ControlledData.ResultType<T>[] result,
            Func<T, string> keyFunc,
            Func<T, string> valFunc)
        {
            if (result == null || !result.Any())
            {
                return null;
            }

            var mapped = result
                .Select<ControlledData.ResultType<T>, KeyValuePair<string, string>>(r =>
                {
                    _logHelper?.LogInfo(InfoLogLevel, () => $"result has value {r}");

                    // The checks use the concrete object types rather than T; a Success whose T is
                    // none of these three goes to the error branch.
                    if (r is ControlledData.ResultType<CDMObject>.Success)
                    {
                        var success = r.GetSuccessValue();
                        return new KeyValuePair<string, string>(keyFunc(success), valFunc(success));
                    }
                    else if (r is ControlledData.ResultType<LEDMObject>.Success)
                    {
                        var success = r.GetSuccessValue();
                        return new KeyValuePair<string, string>(keyFunc(success), valFunc( success));
                    }
                    else if (r is ControlledData.ResultType<FilteredObject>.Success)
                    {
                        var success = r.GetSuccessValue();
                        return new KeyValuePair<string, string>(keyFunc(success), valFunc(success));
                    }
                    else
                    {
                        _logHelper?.LogError(() => $"r : {r}");
                        // A ValveFilterError is stored as its JSON; any other exception is stored
                        // as its ToString text.
                        var exp = r.GetErrorValue();
                        var verr = exp as ValveFilterError;
                        if (verr != null)
                        {
                            _logHelper?.LogException(
                                () =>
                                    $"verr : {verr.ToJson(false)}  data:{verr.Data} errType:{verr.ErrorType} reason:{verr.Reason}",
                                exp);
                            // Every failure uses the same key "ErrorDataValve"; below, only the
                            // first entry for each key is kept.
                            return new KeyValuePair<string, string>("ErrorDataValve", verr.ToJson(false));
                        }
                        else
                        {
                            _logHelper?.LogException("some other error ", exp);
                            return new KeyValuePair<string, string>("ErrorDataValve", exp.ToString());
                        }
                    }
                })
                .Where(r => r.Value != null)
                .GroupBy(kv => kv.Key).Select(g => g.First())
                .ToDictionary(kv => kv.Key, kv => kv.Value);
            return mapped;
        }

        /// <summary>
        /// Returns ClickEvent.Unknown for any label not in the map, and TrackForDataCollection then
        /// skips it.
        /// </summary>
        private ClickEvent MapAnalyticsLabelToClickEvent(string analyticsLabel)
        {
            if (_clickEventAnalyticsDataMap.ContainsKey(analyticsLabel))
            {
                return _clickEventAnalyticsDataMap[analyticsLabel];
            }
            return ClickEvent.Unknown;
        }

        /// <summary>
       /// Gets the schemas for the telemetry
       /// </summary>
       /// <param name="key"></param>
       /// <returns>schemas in the form of string</returns>
       private string GetTelemetrySchemas(CDMTelemetryEventCategory key)
       {
           // Throws ArgumentException for a category with no schema. When this is reached from the
           // send methods, their try blocks catch the throw and log it.
           if(_telemetrySchemasMap.ContainsKey(key))
           {
               return _telemetrySchemasMap[key];
           }
           throw new ArgumentException("Schema not found.");
       }
       
       /// <summary>
       /// Gets the version for each schema
       /// </summary>
       /// <param name="key"></param>
       /// <returns>schemas version in the form of string</returns>
       private string GetTelemetrySchemasVersion(CDMTelemetryEventCategory key)
       {
           // Called only by SendCDMTelemetryEventDetails; simpleUi, like any other category
           // missing from the version map, throws here.
           if(_telemetrySchemasVersionMap.ContainsKey(key))
           {
               return _telemetrySchemasVersionMap[key];
           }
           throw new ArgumentException("Schema not found.");
       }

        /// <summary>
        /// Reports a consent choice as a button click on the AppWelcome screen. The given action
        /// text becomes the control name, so "Accept" is sent as controlName "Accept".
        /// </summary>
        public void SendConsentForTelemetry(string action)
        {
            SendSimpleUiEventAction(
                action: SimpleUiAction.ControlButtonClicked,
                screenName: "AppWelcome",
                activity: "Privacy-v01",
                screenPath: "/",
                screenMode: null,
                controlName: action,
                controlDetail: null,
                actionAuxParameters: null);
        }
    }
}
