// Stand-in for the SDK's device services types: a printer's data, the device manager the
// application hands in, and the CDM event notifications a printer sends.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace HP.Jarvis.DeviceSvcs
{
    public class DeviceDataContract
    {
        public string Uuid { get; set; }
        public string CountryAndRegionName { get; set; }
        public string ProductNumber { get; set; }
        public string FirmwareVersion { get; set; }
    }

    public interface IConnectedService
    {
        Task<string> InitiateIdentityBootstraping(DeviceDataContract device, string postcard);
    }

    public interface IDeviceManager
    {
        IConnectedService ConnectedService { get; }
    }
}

namespace HP.Jarvis.DeviceSvcs.CdmBaseTypes
{
    public class Event
    {
        public string EventCategory { get; set; }
        public int SequenceNumber { get; set; }
        public object Filter { get; set; }
    }

    public class EventNotification
    {
        public string SubscriptionId { get; set; }
        public List<Event> Events { get; set; }
    }
}
