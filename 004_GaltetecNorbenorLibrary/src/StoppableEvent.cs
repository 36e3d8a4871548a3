using System;

namespace Galtetec.NorbenorLibrary
{
    /// <summary>
    /// Allows an event handler to stop an event from propagating if desired.
    /// </summary>
    public static class StoppableEvent
    {
        public static EventHandler<TArgs> Create<TArgs>(EventHandler<StoppableEventArgs<TArgs>> @event) where TArgs : EventArgs
        {
            // The returned delegate can be subscribed to an ordinary EventHandler<TArgs> event.
            return new StoppableEvent<TArgs>(@event).Event;
        }
    }

    internal sealed class StoppableEvent<TArgs> where TArgs : EventArgs
    {
        private EventHandler<StoppableEventArgs<TArgs>> _event; 

        public StoppableEvent(EventHandler<StoppableEventArgs<TArgs>> @event)
        {
            _event = @event;
        }

        /// <summary>
        /// Stops the event handler from calling any other suscribed event handlers.
        /// </summary>
        public void StopEvent()
        {
            // Once cleared it stays cleared. Every later raise is skipped for the life of this
            // instance, not just the current one.
            _event = null;
        }

        /// <summary>
        /// The stoppable event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public void Event(object sender, TArgs args)
        {
            // A local copy is taken so that StopEvent during the call cannot null the delegate
            // being invoked.
            var evt = _event;
            if(evt == null) return;
            // Dispose clears the args and the back-reference, so handlers must not keep the args
            // after they return.
            using (var stoppableArgs = new StoppableEventArgs<TArgs>(args, this))
            {
                evt(sender, stoppableArgs);
            }
        }
    }
}
