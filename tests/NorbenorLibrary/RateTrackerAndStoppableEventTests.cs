/*
 * Unit tests for the rate tracker's integer running average and maximum, and for stoppable events,
 * where a handler can stop later handlers for one raise only and the args reject a stop once that
 * raise is over.
 */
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
            // 10, 20 and 5 sum to 35; divided by 3 this truncates to 11, while the maximum stays
            // 20.
            Assert.Equal(11, tracker.AverageRate);
            Assert.Equal(20, tracker.MaxRate);

            var rising = new TransferRateTracker();
            rising.NotifyRate(1);
            rising.NotifyRate(2);
            rising.NotifyRate(3);
            Assert.Equal(2, rising.AverageRate);

            var fast = new TransferRateTracker();
            // Two int.MaxValue samples would overflow a 32-bit sum, yet the average stays
            // int.MaxValue.
            fast.NotifyRate(int.MaxValue);
            fast.NotifyRate(int.MaxValue);
            Assert.Equal(int.MaxValue, fast.AverageRate);
        }

        [Fact]
        public void StopEventSkipsTheLaterHandlersOfThatRaiseOnlyAndDisposedArgsRefuseToStop()
        {
            var calls = 0;
            var skipped = 0;
            StoppableEventArgs<EventArgs> kept = null;
            EventHandler<StoppableEventArgs<EventArgs>> stopping = (o, e) =>
            {
                calls++;
                kept = e;
                e.StopEvent();
            };
            // The combined delegate runs the stopping handler first and the counting handler
            // second, so the counter shows whether stopping skipped it.
            var handler = StoppableEvent.Create<EventArgs>(stopping + ((o, e) => skipped++));

            handler(this, EventArgs.Empty);
            handler(this, EventArgs.Empty);

            // Both raises reach the first handler, so a stop affects only its own raise, and the
            // second handler never runs.
            Assert.Equal(2, calls);
            Assert.Equal(0, skipped);
            // Args kept from a finished raise throw InvalidOperationException when asked to stop
            // again.
            Assert.Throws<InvalidOperationException>(() => kept.StopEvent());
        }
    }
}
