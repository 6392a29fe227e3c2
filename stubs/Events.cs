// Stand-in for the maker's framework (events and event router): a small working replacement that
// delivers events on the router's own thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IXVEVO.Imaging.Wjp.Core.Framework;

namespace IXVEVO.Imaging.Wjp.Sdk.Core.Framework
{
    /// <summary>
    /// The base of every event that travels through an event router.
    /// </summary>
    public abstract class Event
    {
    }

    /// <summary>
    /// Receives the events it subscribed to.
    /// </summary>
    public interface IEventListener
    {
        void OnEvent(Event theEvent);
    }

    /// <summary>
    /// Hands published events to the listeners subscribed to their type.
    /// </summary>
    public interface IEventRouter
    {
        void SubscribeEvent(IEventListener listener, Type eventType);
        void UnsubscribeEvent(IEventListener listener, Type eventType);
        void PublishEvent(Event theEvent);
    }

    /// <summary>
    /// An event router that delivers each published event, in order, on its own delivery thread to
    /// the listeners subscribed to the event's type. A listener's exception is traced and delivery
    /// goes on.
    /// </summary>
    public class EventRouter : IEventRouter
    {
        private static readonly ITracer Tracer = InstrumentationFactory.CreateTracer(typeof(EventRouter));

        private List<KeyValuePair<IEventListener, Type>> subscriptions = new List<KeyValuePair<IEventListener, Type>>();

        private Queue<Event> events = new Queue<Event>();

        public EventRouter()
        {
            Thread deliveryThread = new Thread(this.Deliver);
            deliveryThread.IsBackground = true;
            deliveryThread.Name = typeof(EventRouter).FullName;
            deliveryThread.Start();
        }

        public void SubscribeEvent(IEventListener listener, Type eventType)
        {
            lock (this.subscriptions)
                this.subscriptions.Add(new KeyValuePair<IEventListener, Type>(listener, eventType));
        }

        public void UnsubscribeEvent(IEventListener listener, Type eventType)
        {
            lock (this.subscriptions)
                this.subscriptions.Remove(new KeyValuePair<IEventListener, Type>(listener, eventType));
        }

        public void PublishEvent(Event theEvent)
        {
            lock (this.events)
            {
                this.events.Enqueue(theEvent);
                Monitor.Pulse(this.events);
            }
        }

        private void Deliver()
        {
            while (true)
            {
                Event theEvent;
                lock (this.events)
                {
                    while (this.events.Count == 0)
                        Monitor.Wait(this.events);
                    theEvent = this.events.Dequeue();
                }

                List<IEventListener> listeners;
                lock (this.subscriptions)
                    listeners = this.subscriptions.Where(s => s.Value.IsInstanceOfType(theEvent)).Select(s => s.Key).ToList();

                foreach (IEventListener listener in listeners)
                {
                    try
                    {
                        listener.OnEvent(theEvent);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Warning("Deliver() - listener failed on " + theEvent.GetType().Name, ex);
                    }
                }
            }
        }
    }
}
