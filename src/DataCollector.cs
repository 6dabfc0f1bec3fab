namespace CDMTelemetry
{
    /// <summary>
    /// Holds the one shared DataCollection that the application and TrackForDataCollection use.
    /// </summary>
    public static class DataCollector
    {
        public static DataCollection Instance { get; } = new DataCollection();
    }
}
