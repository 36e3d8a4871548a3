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
        private bool _isStopped;

        public StoppableEvent(EventHandler<StoppableEventArgs<TArgs>> @event)
        {
            _event = @event;
        }

        /// <summary>
        /// Stops the event handler from calling any other suscribed event handlers.
        /// </summary>
        public void StopEvent()
        {
            // Only the raise in progress is stopped; the next raise calls every handler again.
            _isStopped = true;
        }

        /// <summary>
        /// The stoppable event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public void Event(object sender, TArgs args)
        {
            var evt = _event;
            if(evt == null) return;
            _isStopped = false;
            // Dispose clears the args and the back-reference, so handlers must not keep the args
            // after they return.
            using (var stoppableArgs = new StoppableEventArgs<TArgs>(args, this))
            {
                // The handlers are called one by one, so a StopEvent skips the ones after it.
                foreach (EventHandler<StoppableEventArgs<TArgs>> handler in evt.GetInvocationList())
                {
                    if (_isStopped) break;
                    handler(sender, stoppableArgs);
                }
            }
        }
    }
}
