using System;
using System.Collections.Generic;
using System.Threading;
using CTE.Models;
using Xunit;

namespace CTM.Tests.Models
{
    public class TimeTests
    {
        [Fact]
        public void TimeRange_GivesAWindowOverMidnightToTheDayItStarts()
        {
            TimeWindow window = CteData.Window(22, 2, 1);
            window.WeekDays = WeekDays.Wed;
            var start = new DateTime(2024, 1, 10, 22, 0, 0);

            foreach (DateTime now in new[] { start.AddHours(1), start.AddHours(3) })
            {
                var range = new TimeRange(window, now);
                Assert.Equal(start, range.StartTime);
                Assert.Equal(start.AddHours(4), range.EndTime);
                Assert.Equal(TimeSpan.FromHours(1), range.AllowedTime);
            }
            Assert.Equal(TimeSpan.Zero, new TimeRange(window, start.AddDays(1)).AllowedTime);
        }

        [Fact]
        public void TimeMonitor_TicksAfterStartAndNotAfterStop()
        {
            using (var container = CteData.Compose(new TestClock()))
            using (var ticked = new ManualResetEventSlim())
            {
                var monitor = container.GetExportedValue<TimeMonitor>();
                var changes = new List<string>();
                monitor.PropertyChanged += (s, e) => changes.Add(e.PropertyName);
                monitor.Tick += (s, e) => ticked.Set();
                monitor.Interval = TimeSpan.FromMilliseconds(20);

                monitor.Start();
                Assert.True(ticked.Wait(5000));
                monitor.Stop();
                ticked.Reset();

                Assert.False(ticked.Wait(300));
                Assert.Equal(TimeMonitorState.Stopped, monitor.State);
                Assert.Equal(new[] { "Interval", "State", "State" }, changes);
            }
        }
    }
}
