namespace CDMTelemetry
{
    /// <summary>
    /// The fields of one simpleUi event, as kept in the click and screen templates. The templates
    /// give no action parameters; ClickEventAction works those out for each click. A struct, so
    /// each lookup of a template gives its own copy.
    /// </summary>
    public struct SimpleUiEvent
    {
        public SimpleUiEvent(string action, string screenName, string activity, string screenPath, string screenMode, string controlName, string controlDetail, string actionAuxParameters)
        {
            Action = action;
            ScreenName = screenName;
            Activity = activity;
            ScreenPath = screenPath;
            ScreenMode = screenMode;
            ControlName = controlName;
            ControlDetail = controlDetail;
        }

        public string Action { get; }
        public string ScreenName { get; }
        public string Activity { get; }
        public string ScreenPath { get; }
        public string ScreenMode { get; set; }
        public string ControlName { get; set; }
        public string ControlDetail { get; set; }
    }
}
