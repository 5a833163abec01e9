/*
 * Checks the conveyor's schedule rules without waiting for real time. The Session helper builds a
 * ConveyorSession whose clock began some time ago. Each test then sets CurrentSlotId or Retired
 * and asks the session for due interrupts, the home slot, remaining work and the next periodic
 * wait. The last test covers the clamping helpers that turn hour and minute fields into spans and
 * labels.
 */
using EvvoVio.Core;

namespace EvvoVio.Core.Tests;

/// <summary>Правила расписания конвейера. Часы сессии всегда стартуют в прошлом: тесты не ждут времени.</summary>
public class ConveyorRulesTests
{
    /// <summary>
    /// Backdating the SessionClock start by elapsed makes the session look as if it has already run
    /// that long. Each slot is wrapped in a live slot with its own blank Scenario.
    /// </summary>
    private static ConveyorSession Session(TimeSpan elapsed, params ConveyorSlot[] slots) => new()
    {
        State = new ConveyorRunState(new SessionClock(DateTime.UtcNow - elapsed)),
        Slots = slots.Select(slot => new ConveyorLiveSlot { Slot = slot, Scenario = new Scenario { Name = "" } }).ToList()
    };

    [Fact]
    public void PeriodicSlot_NotDueBeforeFirstIntervalAndRetiredAfterWindow()
    {
        // An hourly slot checked 30 minutes in is not due and has not run yet. Its remaining wait
        // is 60 − 30 = 30 minutes, less the few moments the test itself takes, hence the 29–30
        // range.
        var hourly = new ConveyorSlot { Id = "hourly", IntervalHours = 1 };
        var early = Session(TimeSpan.FromMinutes(30), hourly);
        Assert.Empty(early.DueInterrupts());
        Assert.False(early.State.HasRun("hourly"));
        Assert.InRange(early.NextPeriodicWait()!.Value, TimeSpan.FromMinutes(29), TimeSpan.FromMinutes(30));

        // At 90 minutes both one-hour windows (60 minutes) have closed. The windowed slot is no
        // longer due, the home slot is gone, and nothing is left to run or wait for.
        var windowed = new ConveyorSlot { Id = "windowed", IntervalMinutes = 10, DurationHours = 1 };
        var late = Session(TimeSpan.FromMinutes(90), windowed, new ConveyorSlot { Id = "home", DurationHours = 1 });
        Assert.Empty(late.DueInterrupts());
        Assert.Null(late.Home());
        Assert.False(late.HasRemainingWork());
        Assert.Null(late.NextPeriodicWait());
        Assert.True(late.Slots[0].IsDurationExpired(late.State.Clock));
    }

    [Fact]
    public void Session_CurrentSlotDoesNotInterruptItselfAndRetiredSlotsAreSkipped()
    {
        // Three hours in, both hourly slots a and b are overdue; home and home2 have no interval.
        var session = Session(TimeSpan.FromHours(3),
            new ConveyorSlot { Id = "a", ScenarioFile = "a.json", IntervalHours = 1 },
            new ConveyorSlot { Id = "b", IntervalHours = 1 },
            new ConveyorSlot { Id = "home" },
            new ConveyorSlot { Id = "home2" });
        // The slot that is running now is left out of the interrupt list, so only b is returned.
        session.CurrentSlotId = "a";
        // With the first home slot retired, Home falls through to home2.
        session.Slots[2].Retired = true;

        Assert.Equal(["b"], session.DueInterrupts().Select(live => live.Slot.Id));
        Assert.Equal("home2", session.Home()!.Slot.Id);
        // The scenario name is empty, so the title comes from the slot's ScenarioFile.
        Assert.Equal("a.json", session.Current!.Title);
        // An overdue slot makes the wait zero rather than negative.
        Assert.Equal(TimeSpan.Zero, session.NextPeriodicWait());
        // A run whose SlotId matches no slot shows the id itself as its title.
        Assert.Equal("gone", new ConveyorSlotRun { Session = session, SlotId = "gone" }.Title);
    }

    [Fact]
    public void ConveyorTime_ClampsClockFields()
    {
        // Minutes are clamped to 59, so 2 h 75 min becomes 2·60 + 59 = 179 minutes.
        Assert.Equal(TimeSpan.FromMinutes(179), ConveyorTime.FromClock(2, 75));
        // Negative hours are clamped to 0, giving 00:05.
        Assert.Equal("00:05", ConveyorTime.Label(-3, 5));
        // A negative interval counts as no interval, so the slot is continuous.
        Assert.True(new ConveyorSlot { IntervalHours = -1 }.IsContinuous);
        // A negative span is formatted as zero.
        Assert.Equal("0:00:00", SessionClock.Format(TimeSpan.FromSeconds(-5)));
    }
}
