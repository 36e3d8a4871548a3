using System;
using Galtetec.NorbenorLibrary;
using Xunit;

namespace Norbenor.Tests.NorbenorLibrary
{
    public class RateTrackerAndStoppableEventTests
    {
        [Fact]
        public void TrackerKeepsTheRunningAverageAndTheMaximum()
        {
            var tracker = new TransferRateTracker();
            tracker.NotifyRate(10);
            tracker.NotifyRate(20);
            tracker.NotifyRate(5);
            Assert.Equal(11, tracker.AverageRate);
            Assert.Equal(20, tracker.MaxRate);
        }

        [Fact]
        public void StoppedEventSkipsLaterRaisesAndDisposedArgsRefuseToStop()
        {
            var calls = 0;
            StoppableEventArgs<EventArgs> kept = null;
            var handler = StoppableEvent.Create<EventArgs>((o, e) =>
            {
                calls++;
                kept = e;
                e.StopEvent();
            });

            handler(this, EventArgs.Empty);
            handler(this, EventArgs.Empty);

            Assert.Equal(1, calls);
            Assert.Throws<InvalidOperationException>(() => kept.StopEvent());
        }
    }
}
