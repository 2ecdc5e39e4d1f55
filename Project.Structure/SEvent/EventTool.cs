using System;
using System.Collections.Generic;

namespace Project.Structure.SEvent
{
    /// <summary>An event without payload: Publish calls every subscribed handler.</summary>
    public class PubSubEvent
    {
        private readonly List<Action> _handlers = new List<Action>();

        public void Subscribe(Action handler)
        {
            lock (_handlers) _handlers.Add(handler);
        }

        public void Publish()
        {
            Action[] handlers;
            lock (_handlers) handlers = _handlers.ToArray();
            foreach (Action handler in handlers)
            {
                handler();
            }
        }
    }

    /// <summary>One instance of each event type for the whole program.</summary>
    public static class EventTool
    {
        private static readonly Dictionary<Type, PubSubEvent> Events = new Dictionary<Type, PubSubEvent>();

        public static T GetEvent<T>() where T : PubSubEvent, new()
        {
            lock (Events)
            {
                if (!Events.TryGetValue(typeof(T), out PubSubEvent found))
                {
                    found = new T();
                    Events[typeof(T)] = found;
                }
                return (T)found;
            }
        }
    }
}

namespace Project.Structure.SEvent.Events
{
    /// <summary>The licence codes or the orders the features use changed.</summary>
    public class EventActivationInfoChanged : PubSubEvent
    {
    }
}
