using System;

namespace Galtetec.NorbenorLibrary
{
    /// <summary>
    /// The arguments to a stoppable event.
    /// <remarks>It is important to <c>Dispose</c> of this instance,
    /// or strange behavior might happen when attempting future stops.</remarks>
    /// </summary>
    public sealed class StoppableEventArgs<TArgs> : IDisposable where TArgs : EventArgs
    {
        /// <summary>
        /// Set to null on Dispose, after which StopEvent throws InvalidOperationException.
        /// </summary>
        private StoppableEvent<TArgs> _event; 

        internal StoppableEventArgs(TArgs args, StoppableEvent<TArgs> stopper)
        {
            _event = stopper;
            Args = args;
        }

        /// <summary>
        /// The actual event arguments
        /// </summary>
        public TArgs Args { get; private set; }

        /// <summary>
        /// An event handler can call this to prevent any further event handlers from being called.
        /// </summary>
        public void StopEvent()
        {
            var evt = _event;
            if(evt == null) throw new InvalidOperationException();
            evt.StopEvent();
        }

        /// <summary>
        /// Implemented explicitly, so it is only callable through IDisposable. StoppableEvent calls
        /// it after the handlers return.
        /// </summary>
        void IDisposable.Dispose()
        {
            Args = default(TArgs);
            _event = null;
        }
    }
}
