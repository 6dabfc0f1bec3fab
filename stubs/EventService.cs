// Stand-in for the SDK's event service: an in-process event bus. A published event is handed at
// once to every subscription for its event name and the publisher's id.
using System;
using System.Collections.Generic;
using System.Linq;

namespace HP.Jarvis.EventService
{
    public class EventData : Dictionary<object, object>
    {
    }

    public class EventInfo
    {
        public EventInfo(string eventName, object eventData)
        {
            this.eventName = eventName;
            this.eventData = eventData;
        }

        public string eventName { get; }
        public object eventData { get; }
    }

    public class Publisher
    {
        private Publisher(string id)
        {
            this.id = id;
        }

        public string id { get; }

        /// <summary>
        /// Each publisher gets a unique id made from its name.
        /// </summary>
        public static Publisher Create(string name) => new Publisher($"{name}-{Guid.NewGuid()}");

        public void Publish(string eventName, object eventData) => Subscriber.Deliver(id, new EventInfo(eventName, eventData));
    }

    public class Subscriber
    {
        private static readonly List<(Subscriber Owner, string EventName, string PublisherId, Action<EventInfo> Handler)> _subscriptions =
            new List<(Subscriber, string, string, Action<EventInfo>)>();

        public static Subscriber Create() => new Subscriber();

        public void Subscribe(string eventName, string publisherId, Action<EventInfo> handler)
        {
            lock (_subscriptions)
            {
                _subscriptions.Add((this, eventName, publisherId, handler));
            }
        }

        public void Unsubscribe(string eventName, string publisherId)
        {
            lock (_subscriptions)
            {
                _subscriptions.RemoveAll(s => s.Owner == this && s.EventName == eventName && s.PublisherId == publisherId);
            }
        }

        internal static void Deliver(string publisherId, EventInfo eventInfo)
        {
            List<Action<EventInfo>> handlers;
            lock (_subscriptions)
            {
                handlers = _subscriptions
                    .Where(s => s.EventName == eventInfo.eventName && s.PublisherId == publisherId)
                    .Select(s => s.Handler)
                    .ToList();
            }
            handlers.ForEach(handler => handler(eventInfo));
        }
    }
}
