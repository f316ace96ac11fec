using System.Globalization;

namespace DORDEDOR.Services
{
    /// <summary>
    /// App-side one-shot for the web-checkout return: records, per uid, when a checkout return
    /// happened, and lets the next consumption report whether it falls within <see cref="Window"/>.
    /// The value is the unix-seconds timestamp of the return. Injected read/write/remove for
    /// testability.
    /// </summary>
    public sealed class CheckoutReturnLedger
    {
        /// <summary>How long a recorded return stays eligible.</summary>
        public static readonly TimeSpan Window = TimeSpan.FromHours(24);

        private readonly Func<string, string?> _get;
        private readonly Action<string, string> _set;
        private readonly Action<string> _remove;

        public CheckoutReturnLedger(Func<string, string?> get, Action<string, string> set, Action<string> remove)
        {
            _get = get;
            _set = set;
            _remove = remove;
        }

        /// <summary>
        /// Each uid gets its own key, so one account's return never affects another's.
        /// </summary>
        private static string Key(string uid) => "checkout_return_at_" + uid;

        /// <summary>
        /// Invariant culture keeps the stored digits parseable by ConsumeOnActive on any locale.
        /// </summary>
        public void NoteReturn(string uid, DateTimeOffset now)
            => _set(Key(uid), now.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));

        /// <summary>ONE-shot consumption (returns within Window of now ⇒ true; expired or
        /// malformed ⇒ false; both branches clear the pending return).</summary>
        public bool ConsumeOnActive(string uid, DateTimeOffset now)
        {
            var raw = _get(Key(uid));
            // Nothing is pending, and there is nothing to remove.
            if (raw is null) return false;
            // The key is removed before parsing, so a malformed value is cleared rather than read
            // again on every consumption.
            _remove(Key(uid));
            if (!long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
                return false;
            // The comparison is strict. A return at t is still eligible at t+86399 s but not at
            // t+86400 s. A timestamp later than now gives a negative span, which counts as
            // eligible.
            return now - DateTimeOffset.FromUnixTimeSeconds(seconds) < Window;
        }
    }
}
