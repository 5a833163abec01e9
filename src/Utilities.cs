/*
 * Helpers for an event's color hint check and for running a conveyor of scenarios on a schedule.
 * ColorHintMatch checks a candidate pixel against a target color by hue and by per-channel
 * distance. Conveyor and ConveyorSlot hold the saved schedule: ConveyorTime turns hours and
 * minutes into TimeSpans and labels, and ConveyorJson reads and writes them with the shared
 * scenario options. At run time a ConveyorSession holds live slots and one ConveyorRunState, which
 * measures each slot's last pass against a single SessionClock. DueInterrupts, Home and
 * NextPeriodicWait all query that state; only MarkPassed records a pass, so without it a periodic
 * slot stays due once its first interval has passed.
 */
namespace EvvoVio.Core;

using System.Text.Json;

public static class ColorHintMatch
{
    /// <summary>
    /// Ограниченный фильтр для цветовой подсказки события. Он сужает кандидатов,
    /// но не заменяет сопоставление RGB изображения.
    /// </summary>
    public static bool Passes(byte targetR, byte targetG, byte targetB, int r, int g, int b, int hint)
    {
        // A hint of zero or less turns the filter off, so every pixel passes.
        if (hint <= 0) return true;
        var targetChroma = Chroma(targetR, targetG, targetB);
        var maxChannelDelta = Math.Max(Math.Abs(r - targetR), Math.Max(Math.Abs(g - targetG), Math.Abs(b - targetB)));
        // A near-gray target (chroma under 28) has no stable hue, so only channel distance counts:
        // target (100,100,100) and pixel (110,95,100) give a distance of 10, which passes with a
        // hint of 12.
        if (targetChroma < 28) return maxChannelDelta <= hint;
        // A colored target rejects near-gray pixels outright, because their hue would be
        // meaningless.
        if (Chroma(r, g, b) < 28) return false;
        var delta = HueDelta(Hue(targetR, targetG, targetB), Hue(r, g, b));
        // Example: target (255,0,0) has hue 0, and pixel (230,20,0) has hue 5 and a channel
        // distance of 25. With a hint of 10 the check fails (25 > 20); with a hint of 15 it passes
        // (5 ≤ 15, 25 ≤ 30).
        return delta <= hint && maxChannelDelta <= hint * 2;
    }

    private static int Chroma(int r, int g, int b) => Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b));
    private static int Hue(int r, int g, int b)
    {
        var max = Math.Max(r, Math.Max(g, b));
        var min = Math.Min(r, Math.Min(g, b));
        var c = max - min;
        if (c == 0) return 0;
        // When g < b, C# % keeps the negative sign, so red-dominant colors can come out negative
        // here. For (255,0,51) the result is -12, which the step below turns into 348.
        var hue = max == r ? 60d * (((g - b) / (double)c) % 6)
            : max == g ? 60d * (((b - r) / (double)c) + 2)
            : 60d * (((r - g) / (double)c) + 4);
        if (hue < 0) hue += 360;
        return (int)Math.Round(hue);
    }
    private static int HueDelta(int a, int b)
    {
        var d = Math.Abs(a - b);
        // The distance wraps around the circle, so hues 350 and 10 are 20 apart, not 340.
        return Math.Min(d, 360 - d);
    }
}

/// <summary>Конвейер сценариев с расписанием слотов.</summary>
public sealed class Conveyor
{
    /// <summary>
    /// The id is the first 10 hex characters of a GUID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public string Name { get; set; } = "Конвейер";
    public string Emoji { get; set; } = "🔁";
    public string TileColor { get; set; } = "#5B4B8A";
    public string TileCover { get; set; } = "dusk";
    public List<ConveyorSlot> Slots { get; set; } = [];
}

public sealed class ConveyorSlot
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public string ScenarioFile { get; set; } = string.Empty;
    public int IntervalHours { get; set; }
    public int IntervalMinutes { get; set; }
    public int DurationHours { get; set; }
    public int DurationMinutes { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public TimeSpan Every => ConveyorTime.FromClock(IntervalHours, IntervalMinutes);
    [System.Text.Json.Serialization.JsonIgnore]
    public TimeSpan Duration => ConveyorTime.FromClock(DurationHours, DurationMinutes);
    /// <summary>
    /// An interval of zero marks a continuous slot; such slots can be Home but are never returned
    /// as interrupts.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsContinuous => Every <= TimeSpan.Zero;

    [System.Text.Json.Serialization.JsonIgnore]
    public string EveryLabel => ConveyorTime.Label(IntervalHours, IntervalMinutes);
    [System.Text.Json.Serialization.JsonIgnore]
    public string DurationLabel => ConveyorTime.Label(DurationHours, DurationMinutes);
    [System.Text.Json.Serialization.JsonIgnore]
    public string ScheduleLabel
    {
        get
        {
            // A duration of zero or less is shown as unlimited, the same way StillInWindow treats
            // it.
            var window = Duration <= TimeSpan.Zero ? "∞" : DurationLabel;
            var mode = IsContinuous ? "непрерывно" : $"раз в {EveryLabel}";
            return $"{window} · {mode}";
        }
    }
}

/// <summary>Часы задаются привычным полем «12:30».</summary>
public static class ConveyorTime
{
    /// <summary>
    /// Negative hours become 0, and minutes are clamped to 0..59 rather than carried over, so
    /// FromClock(1, 90) gives 1:59.
    /// </summary>
    public static TimeSpan FromClock(int hours, int minutes) => TimeSpan.FromHours(Math.Max(0, hours)) + TimeSpan.FromMinutes(Math.Clamp(minutes, 0, 59));
    public static string Label(int hours, int minutes) => $"{Math.Max(0, hours):D2}:{Math.Clamp(minutes, 0, 59):D2}";
}

public static class ConveyorJson
{
    public static string Serialize(Conveyor conveyor) => JsonSerializer.Serialize(conveyor, ScenarioJson.Options);
    /// <summary>
    /// A JSON literal null yields a default conveyor instead of null.
    /// </summary>
    public static Conveyor Deserialize(string json) => JsonSerializer.Deserialize<Conveyor>(json, ScenarioJson.Options) ?? new Conveyor();
}

/// <summary>Часы сессии, отсчитываемые от момента старта по UTC.</summary>
public sealed class SessionClock
{
    public DateTime StartedAtUtc { get; }
    public SessionClock(DateTime? startedAtUtc = null) => StartedAtUtc = startedAtUtc ?? DateTime.UtcNow;
    public TimeSpan Elapsed => DateTime.UtcNow - StartedAtUtc;
    public static string Format(TimeSpan span)
    {
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        // Hours do not wrap at 24: 26 h 5 min 3 s prints as "26:05:03".
        return $"{(int)span.TotalHours}:{span.Minutes:D2}:{span.Seconds:D2}";
    }
}

public sealed class ConveyorRunState(SessionClock? clock = null)
{
    /// <summary>
    /// Maps a slot id to the clock's elapsed time at that slot's most recent MarkPassed.
    /// </summary>
    private readonly Dictionary<string, TimeSpan> _lastPass = new(StringComparer.Ordinal);
    public SessionClock Clock { get; } = clock ?? new SessionClock();

    public bool DurationExpired(TimeSpan duration) => duration > TimeSpan.Zero && Clock.Elapsed >= duration;
    public bool StillInWindow(TimeSpan duration) => duration <= TimeSpan.Zero || Clock.Elapsed < duration;

    /// <summary>Первая прогонка наступает только после первого интервала.</summary>
    public bool IsPeriodicDue(string slotId, TimeSpan every)
    {
        if (string.IsNullOrWhiteSpace(slotId) || every <= TimeSpan.Zero) return false;
        if (!_lastPass.TryGetValue(slotId, out var last)) return Clock.Elapsed >= every;
        // After a pass, the interval counts from that pass: with the last pass at 0:40 and an
        // interval of 0:30, the slot is due again at 1:10.
        return Clock.Elapsed - last >= every;
    }

    public bool HasRun(string slotId) => _lastPass.ContainsKey(slotId);
    public TimeSpan SinceLast(string slotId) => _lastPass.TryGetValue(slotId, out var last) ? Clock.Elapsed - last : Clock.Elapsed;
    public TimeSpan? LastPass(string slotId) => _lastPass.TryGetValue(slotId, out var last) ? last : null;

    public void MarkPassed(string slotId) => _lastPass[slotId] = Clock.Elapsed;

    public TimeSpan? TimeUntilPeriodic(string slotId, TimeSpan every)
    {
        if (every <= TimeSpan.Zero) return null;
        // Uses the same due point as IsPeriodicDue: with elapsed 0:50, last pass 0:40 and an
        // interval of 0:30, 0:20 remains. An overdue slot reports zero, never a negative value.
        var due = _lastPass.TryGetValue(slotId, out var last) ? last + every : every;
        var remaining = due - Clock.Elapsed;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }
}

/// <summary>Сценарий, выведенный на конвейер, с уже разрешёнными ссылками и лимитом.</summary>
public sealed class ConveyorLiveSlot
{
    public required ConveyorSlot Slot { get; init; }
    public required Scenario Scenario { get; init; }
    public bool Retired { get; set; }

    public string Title => string.IsNullOrWhiteSpace(Scenario.Name) ? Slot.ScenarioFile : Scenario.Name;
    /// <summary>
    /// Same test as ConveyorRunState.DurationExpired, but applied to this slot's own duration and a
    /// given clock.
    /// </summary>
    public bool IsDurationExpired(SessionClock clock) => Slot.Duration > TimeSpan.Zero && clock.Elapsed >= Slot.Duration;
    public bool IsEligible(ConveyorRunState state) => !Retired && state.StillInWindow(Slot.Duration);
}

/// <summary>Долгоживущий снимок конвейера.</summary>
public sealed class ConveyorSession
{
    public required ConveyorRunState State { get; init; }
    public required List<ConveyorLiveSlot> Slots { get; init; }
    public string CurrentSlotId { get; set; } = string.Empty;

    public int InterruptDepth { get; set; }

    /// <summary>Выполнить ровно один слот без сброса сессии.</summary>
    public Func<ConveyorLiveSlot, CancellationToken, Task>? RunSlotAsync { get; set; }

    /// <summary>
    /// Null when CurrentSlotId is empty or matches no slot.
    /// </summary>
    public ConveyorLiveSlot? Current => Slots.FirstOrDefault(item => item.Slot.Id == CurrentSlotId);

    /// <summary>
    /// Периодические слоты, срок которых наступил; каждый отсчитывается независимо.
    /// </summary>
    public IEnumerable<ConveyorLiveSlot> DueInterrupts()
    {
        foreach (var item in Slots)
        {
            // The running slot cannot interrupt itself, and continuous slots have no interval to
            // fall due.
            if (item.Slot.Id == CurrentSlotId || item.Slot.IsContinuous) continue;
            if (item.IsEligible(State) && State.IsPeriodicDue(item.Slot.Id, item.Slot.Every))
                yield return item;
        }
    }

    /// <summary>
    /// Takes the first eligible continuous slot in list order; any later continuous slots wait
    /// until it retires or its window closes.
    /// </summary>
    public ConveyorLiveSlot? Home() => Slots.FirstOrDefault(item => item.Slot.IsContinuous && item.IsEligible(State));
    public bool HasRemainingWork() => Slots.Any(item => item.IsEligible(State));

    public TimeSpan? NextPeriodicWait()
    {
        TimeSpan? best = null;
        // Finds the shortest wait among eligible periodic slots. Null means none remain, and zero
        // means one is already due.
        foreach (var item in Slots)
        {
            if (item.Slot.IsContinuous || !item.IsEligible(State)) continue;
            var wait = State.TimeUntilPeriodic(item.Slot.Id, item.Slot.Every);
            if (wait is null) continue;
            if (best is null || wait < best) best = wait;
        }
        return best;
    }
}

/// <summary>Прогонка одного слота в рамках сессии конвейера.</summary>
public sealed class ConveyorSlotRun
{
    public required ConveyorSession Session { get; init; }
    public required string SlotId { get; init; }

    public ConveyorRunState State => Session.State;
    /// <summary>
    /// Looked up by id on each access, so this becomes null if the slot leaves the session list.
    /// </summary>
    public ConveyorLiveSlot? Live => Session.Slots.FirstOrDefault(item => item.Slot.Id == SlotId);
    public string Title => Live?.Title ?? SlotId;
}
