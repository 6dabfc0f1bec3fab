// Stand-in for the SDK's data valve event types: the CDM event that wraps one event detail, and
// the error the valve answers for a tree it refuses.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace HP.Jarvis.DataCollection.platforms.shared.DataCollectionService.DataValve
{
    public class DataValveCDMEvent
    {
        private readonly Dictionary<object, object> _eventDetail;
        private readonly string _eventCategory;
        private readonly string _eventDetailType;
        private readonly DateTime _dateTime = DateTime.UtcNow;

        public DataValveCDMEvent(Dictionary<object, object> eventDetail, string eventCategory, string eventDetailType)
        {
            _eventDetail = eventDetail;
            _eventCategory = eventCategory;
            _eventDetailType = eventDetailType;
        }

        public Dictionary<object, object> ToEventData() => new Dictionary<object, object>
        {
            {"dateTime", _dateTime.ToString("o")},
            {"eventCategory", _eventCategory},
            {"eventDetailType", _eventDetailType},
            {"eventDetail", _eventDetail}
        };
    }

    public class ValveFilterError : Exception
    {
        public ValveFilterError(string errorType, string reason) : base(reason)
        {
            ErrorType = errorType;
            Reason = reason;
        }

        public string ErrorType { get; }
        public string Reason { get; }

        public string ToJson(bool indented) =>
            JsonConvert.SerializeObject(new { errorType = ErrorType, reason = Reason }, indented ? Formatting.Indented : Formatting.None);
    }
}
