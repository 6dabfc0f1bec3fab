// Stand-in for the SDK's storage types: the reserved value store keys and the value store service.
namespace HP.Jarvis.Storage
{
    public enum ReservedValueStoreKey
    {
        AppInstanceId,
        UserProgramLevel,
        UcdeCorrelationId,
        SelectedPrinterUuid,
        SelectedPrinterModelNumber
    }

    /// <summary>
    /// The value store's service; the library only creates it.
    /// </summary>
    public class ValueStoreService
    {
    }
}
