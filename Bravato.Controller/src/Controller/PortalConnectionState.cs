using System;

namespace Bravato.Controller {
    /// <summary>
    /// Portal-only connection state. It deliberately stays independent of MainForm
    /// and Fleet so short HTTPS timeouts, proxy hiccups, and flaky networks do not
    /// stop LAN miner sessions, active jobs, or local recovery.
    /// </summary>
    public sealed class PortalConnectionState {
        /// <summary>
        /// A reminder needs both at least ReminderFailures failures and ReminderDelay since the
        /// first one.
        /// </summary>
        public static readonly TimeSpan ReminderDelay = TimeSpan.FromMinutes(1);
        public static readonly TimeSpan ReminderCooldown = TimeSpan.FromMinutes(10);
        public const int ReminderFailures = 5;

        public int Failures { get; private set; }
        public DateTime LastSuccess { get; private set; }
        DateTime firstFailure, lastReminder;
        bool reminded;

        public bool IsOnline(DateTime now) {
            // A new or Reset state has LastSuccess at MinValue and stays offline. Otherwise online
            // means no failures and a success within the last 45 seconds.
            return Failures == 0 && LastSuccess != DateTime.MinValue && now - LastSuccess < TimeSpan.FromSeconds(45);
        }

        /// <summary>Record a successful portal operation and clear the failure streak.</summary>
        public void Succeeded(DateTime now) {
            LastSuccess = now;
            Failures = 0;
            firstFailure = DateTime.MinValue;
            reminded = false;
        }

        /// <summary>Clear the failure streak and the last successful contact.</summary>
        public void Reset() {
            Failures = 0;
            LastSuccess = DateTime.MinValue;
            firstFailure = DateTime.MinValue;
            reminded = false;
        }

        /// <summary>
        /// Record a transient portal failure. The result is true only for the first
        /// sustained outage: at least five failures and at least one minute after the
        /// first failure. A ten-minute cooldown bounds reminders from flapping links.
        /// </summary>
        public bool Failed(DateTime now) {
            // Only the first failure after a success or Reset anchors the outage start.
            if (Failures == 0) firstFailure = now;
            // The cap keeps a very long outage from overflowing the counter.
            Failures = Math.Min(Failures + 1, 1000000);
            if (reminded || Failures < ReminderFailures || now - firstFailure < ReminderDelay ||
                (lastReminder != DateTime.MinValue && now - lastReminder < ReminderCooldown))
                return false;
            // reminded is cleared only by Succeeded or Reset, so one outage reminds once.
            // lastReminder is never cleared, so the cooldown spans recoveries.
            reminded = true;
            lastReminder = now;
            return true;
        }
    }
}
