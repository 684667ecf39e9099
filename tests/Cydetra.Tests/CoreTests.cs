/*
 * Unit tests for Cydetra.Core parts that need no process and no network. They cover six-digit
 * offline codes tied to a counter and a minute value, and seconds-precision local and UTC time
 * text. They also cover a clock that follows server time through a monotonic source, and the
 * parser that maps server JSON to message records. The clock tests pass closures to TrustedClock,
 * so assigning new values to the test's local variables moves its time sources.
 */
using System.Text;
using Cydetra.Core;
using Cydetra.Core.Protocol;

namespace Cydetra.Tests;

/// <summary>OfflineCodes, LocalTime, TrustedClock and MessageParser.</summary>
public class CoreTests
{
    /// <summary>
    /// Key shared by Compute and Find; the first test's last check shows a code made with it fails
    /// under any other key.
    /// </summary>
    private static readonly byte[] Secret = Encoding.ASCII.GetBytes("offline-secret-for-tests");

    [Fact]
    public void Offline_code_works_once_within_the_window()
    {
        // With stored counter 0, Find returns both the counter 3 and the 30 minutes built into the
        // code. With 3 stored it returns null, so only counters above the stored one are accepted.
        var code = OfflineCodes.Compute(Secret, 3, 30);
        Assert.Equal((3L, 30), OfflineCodes.Find(Secret, code, 0));
        // Once its counter is stored, the same code is spent.
        Assert.Null(OfflineCodes.Find(Secret, code, 3));
        // Step 21 lies beyond a window of 20 after 0, and inside it after 1.
        var far = OfflineCodes.Compute(Secret, 21, 15);
        Assert.Null(OfflineCodes.Find(Secret, far, 0));
        Assert.Equal((21L, 15), OfflineCodes.Find(Secret, far, 1));
        // A different key matches no counter, so the same code is rejected.
        Assert.Null(OfflineCodes.Find(Encoding.ASCII.GetBytes("another"), code, 0));
    }

    [Fact]
    public void Offline_code_carries_its_minutes_and_ignores_separators()
    {
        // Counter 1 with each allowed minute value gives three different codes, so the minutes are
        // part of the code. Index 2 is the 60-minute one, as the assertions below show.
        var codes = OfflineCodes.AllowedMinutes.Select(m => OfflineCodes.Compute(Secret, 1, m)).ToList();
        Assert.Equal(3, codes.Distinct().Count());
        Assert.All(codes, c => Assert.Matches("^[0-9]{6}$", c));
        var c60 = codes[2];
        // A hyphen or spaces between the halves are ignored. Five digits or null yield null rather
        // than an exception.
        Assert.Equal((1L, 60), OfflineCodes.Find(Secret, c60[..3] + "-" + c60[3..], 0));
        Assert.Equal((1L, 60), OfflineCodes.Find(Secret, " " + c60[..3] + " " + c60[3..], 0));
        Assert.Null(OfflineCodes.Find(Secret, c60[..5], 0));
        Assert.Null(OfflineCodes.Find(Secret, null!, 0));
    }

    [Fact]
    public void Local_time_texts()
    {
        var d = new DateTime(2026, 10, 7, 17, 48, 5);
        // The text is local time to the second with no zone. TryParse rejects a trailing Z and
        // fractional seconds, so only that exact shape round-trips.
        Assert.Equal("2026-10-07T17:48:05", LocalTime.ToText(d));
        Assert.Equal(d, LocalTime.Parse("2026-10-07T17:48:05"));
        Assert.False(LocalTime.TryParse("2026-10-07T17:48:05Z", out _));
        Assert.False(LocalTime.TryParse("2026-10-07T17:48:05.5", out _));
        Assert.Null(LocalTime.ToText((DateTime?)null));
        // Truncation drops the 900 ms instead of rounding up to the next second.
        Assert.Equal(d, LocalTime.TruncateToSecond(d.AddMilliseconds(900)));
        Assert.Equal("2026-10-07T14:48:05Z", LocalTime.UtcText(new DateTime(2026, 10, 7, 14, 48, 5, DateTimeKind.Utc)));
        // An explicit +03:00 offset is converted, so 10:00 becomes 07:00 UTC. Text without an
        // offset is taken as UTC already, so its hour stays 10.
        Assert.True(LocalTime.TryParseUtc("2024-01-01T10:00:00+03:00", out var utc));
        Assert.Equal(new DateTime(2024, 1, 1, 7, 0, 0), utc);
        Assert.True(LocalTime.TryParseUtc("2024-01-01T10:00:00", out utc));
        Assert.Equal(10, utc.Hour);
        Assert.False(LocalTime.TryParseUtc("вчера", out _));
    }

    [Fact]
    public void Trusted_clock_follows_the_server_and_keeps_its_offset()
    {
        var mono = TimeSpan.Zero;
        var system = new DateTime(2026, 10, 7, 12, 0, 0, DateTimeKind.Utc);
        // The delegates supply monotonic elapsed time, system UTC and local time. Before any Sync,
        // LocalNow is just the third delegate's value.
        var clock = new TrustedClock(() => mono, () => system, () => new DateTime(2000, 1, 1));
        Assert.Equal(new DateTime(2000, 1, 1), clock.LocalNow);

        // Sync pins 14:00 UTC with a 10800-second offset. One monotonic minute later UtcNow is
        // 14:01 and LocalNow 17:01, and the system clock's one-hour jump has no effect.
        clock.Sync(new DateTime(2026, 10, 7, 14, 0, 0), 10800);
        mono = TimeSpan.FromMinutes(1);
        system = system.AddHours(1); // the system clock jumps; trusted time does not
        Assert.Equal(new DateTime(2026, 10, 7, 14, 1, 0), clock.UtcNow);
        Assert.Equal(new DateTime(2026, 10, 7, 17, 1, 0), clock.LocalNow);

        // A Sync without an offset keeps the earlier 10800, and SetKnownOffset(0) does not replace
        // the offset the server gave.
        clock.Sync(new DateTime(2026, 10, 7, 15, 0, 0), null);
        clock.SetKnownOffset(0);
        Assert.Equal(10800, clock.UtcOffsetSec);
    }

    [Fact]
    public void Trusted_clock_reports_drift_once_until_it_returns()
    {
        var system = new DateTime(2026, 10, 7, 12, 0, 0, DateTimeKind.Utc);
        // Monotonic time stays frozen, so only the system clock moves against the synced server
        // time.
        var clock = new TrustedClock(() => TimeSpan.Zero, () => system, () => system);
        Assert.False(clock.CheckDrift(out _));
        // A 10-minute gap is reported once. Shrinking it to 2 minutes re-arms the check, and
        // widening it back to 10 reports it again.
        clock.Sync(system.AddMinutes(-10), null);
        Assert.True(clock.CheckDrift(out var drift));
        Assert.Equal(TimeSpan.FromMinutes(10), drift);
        Assert.False(clock.CheckDrift(out _));
        system = system.AddMinutes(-8);
        Assert.False(clock.CheckDrift(out _));
        system = system.AddMinutes(8);
        Assert.True(clock.CheckDrift(out _));
    }

    [Fact]
    public void Message_parser_types()
    {
        // ReadType needs a JSON object whose type is a string. Other text, arrays and a numeric
        // type all give null.
        Assert.Null(MessageParser.ReadType("не json"));
        Assert.Null(MessageParser.ReadType("[1]"));
        Assert.Null(MessageParser.ReadType("""{"type":5}"""));
        Assert.IsType<PolicyMessage>(MessageParser.ParseServerMessage("""{"type":"policy","version":3}"""));
        Assert.IsType<ServerTextMessage>(MessageParser.ParseServerMessage("""{"type":"message","text":"hi"}"""));
        var answer = Assert.IsType<RequestAnswerMessage>(MessageParser.ParseServerMessage("""{"type":"request_answer","local_id":"a","status":"approved","minutes":30}"""));
        Assert.Equal(30, answer.Minutes);
        Assert.IsType<PongMessage>(MessageParser.ParseServerMessage("""{"type":"pong","server_time":"2026-10-07T12:00:00Z"}"""));
        Assert.IsType<TaskAnswerMessage>(MessageParser.ParseServerMessage("""{"type":"task_answer","task_id":"t1"}"""));
        // An unknown type string gives null instead of throwing.
        Assert.Null(MessageParser.ParseServerMessage("""{"type":"tick"}"""));
    }
}
