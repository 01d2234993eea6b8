/*
 * Checks that a PollNow issued during a running tick waits for that tick: both ticks run, and at
 * most one is ever running.
 */
using System;
using System.Threading;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class SOLNOTECPollingTests
    {
        [Fact]
        public void PollNowDuringATickWaitsForIt()
        {
            int running = 0, most = 0, ticks = 0;
            using (SOLNOTECPolling polling = new SOLNOTECPolling())
            {
                polling.onTimedout = () =>
                {
                    most = Math.Max(most, Interlocked.Increment(ref running));
                    Thread.Sleep(300);
                    Interlocked.Decrement(ref running);
                    Interlocked.Increment(ref ticks);
                };
                // A 60-second start keeps the timer from firing by itself, so only the PollNow
                // calls start ticks.
                polling.Start(60);

                polling.PollNow();
                Thread.Sleep(100);
                // At 100 ms the first 300 ms tick is still running.
                polling.PollNow();

                FroniusTests.waitFor(() => ticks == 2, 5);
                Assert.Equal(1, most);
            }
        }
    }
}
