/*
 * Carries a policy verdict: whether play is allowed, a reason code, when an allowed session ends
 * and why, when play may next start, and the seconds left, with nested string codes for the two
 * reason fields.
 */
namespace Cydetra.Core.Policy;

public sealed record Decision(
    bool Allowed,
    string Reason,
    DateTime? EndsAt,
    string? EndsReason,
    DateTime? NextAllowedAt,
    long RemainingSec)
{
    public static class Reasons
    {
        public const string Ok = "ok";
        public const string ParentBlock = "parent_block";
        public const string ParentStop = "parent_stop";
        public const string NoPlayToday = "no_play_today";
        public const string BeforeWindow = "before_window";
        public const string AfterWindow = "after_window";
        public const string LimitReached = "limit_reached";
    }

    public static class EndsReasons
    {
        public const string Limit = "limit";
        public const string Window = "window";
        public const string ParentStop = "parent_stop";
        public const string Grant = "grant";   // a timed-grant override ran out
    }

    /// <summary>
    /// A refusal has no end time or end reason and zero remaining seconds; next may be null.
    /// </summary>
    internal static Decision Blocked(string reason, DateTime? next) =>
        new(false, reason, null, null, next, 0);
}
