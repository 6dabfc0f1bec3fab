namespace CDMTelemetry
{
    /// <summary>
    /// The clicks and displays that ClickEventAction sends; Unknown has no template.
    /// </summary>
    public enum ClickEvent
    {
        Unknown,
        AddPrinter,
        InstantInkTile,
        SuppliesTile,
        PrintablesTile,
        ShortcutsTile,
        SoftFaxTile,
        PrintPhotosTile,
        PrintDocumentsTile,
        ScanTile,
        HelpTile,
        SettingsTile,
        SmartClickTile,
        ScanPrintButton,
        PrintButton,
        PaasCard,
        OrderDetails,
        CompleteSetup,
        FeatureUnavailable,
        FeatureUnavailableOk,
        DynamicSupplyTile,
        DynamicSupplyTileDisplayed,
        GetSupportButton,
        GetSupportDiagnoseAndFix,
        GetSupportMorehelp,
        CloudScansTile,
        ODErrorScreen,
        ODErrorExitSetupButton
    }

    public enum CardType
    {
        Unknown,
        Paas,
        AddPrinter
    }

    public enum SimpleUiAction
    {
        /// <summary>
        /// The UI tests compare the sent action with these names as text ("ModuleDisplayed",
        /// "ControlTileClicked").
        /// </summary>
        ControlButtonClicked,
        ControlTileClicked,
        ControlHyperLinkClicked,
        ControlDisplayed,
        ModuleDisplayed,
        ModalWindowDisplayed,
        ScreenDisplayed
    }

    /// <summary>
    /// The telemetry categories, each with its own schema.
    /// </summary>
    public enum CDMTelemetryEventCategory
    {
        /// <summary>
        /// These names are sent as text: the scan tests expect "scanAcquireTask" as the
        /// eventCategory and inside the eventDetailType, so a renamed member changes what is sent.
        /// simpleUi has no task-detail version, so task details under it are not sent.
        /// </summary>
        simpleUi,
        scanAcquireTask,
        classicLedm,
        printBasicTask,
        imageAcquireTask,
        printerDiscoveryList,
        hpcLoginSummary,
        printQueueInfo,
        smartTaskSummary,
        simpleTask,
        deviceSetupSummary
    }
}
