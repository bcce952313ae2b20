/*
 * Drives PortalConnectionState with fixed timestamps, so the timing rules are checked without
 * waiting. It then wires a Network to a LogBook under settings.Root to confirm that portal sync
 * successes and failures add no extra log rows. Every assertion goes through the supplied check
 * callback as a label and a boolean.
 */
using System;
using System.Linq;

namespace Bravato.Controller {
    internal static class PortalConnectionTests {
        public static void Run(Action<string, bool> check, Settings settings) {
            var t0 = new DateTime(2026, 10, 30, 0, 0, 0, DateTimeKind.Utc);
            var state = new PortalConnectionState();
            check("new portal connection stays offline", !state.IsOnline(t0));
            state.Succeeded(t0);
            check("full sync marks portal online", state.IsOnline(t0));
            check("short disconnect is silent and offline", !state.Failed(t0.AddSeconds(1)) && !state.IsOnline(t0.AddSeconds(1)));
            state.Succeeded(t0.AddSeconds(2));
            check("recovery resets consecutive failures", state.Failures == 0 && state.IsOnline(t0.AddSeconds(2)));

            // After the success at 2s, failures land at 10, 30, 50 and 70s; the first one anchors
            // the outage at 10s, and four stays below the count of five.
            for (var i = 0; i < 4; i++) check("first four failures stay silent " + i, !state.Failed(t0.AddSeconds(10 + i * 20)));
            // At 90s the count reaches five, 80s have passed since 10s, and there is no earlier
            // reminder, so Failed returns true.
            check("fifth sustained failure reminds once", state.Failed(t0.AddSeconds(90)));
            check("long outage does not repeatedly remind", !state.Failed(t0.AddHours(1)));
            state.Succeeded(t0.AddHours(1));
            check("successful sync restores online", state.IsOnline(t0.AddHours(1)));
            // Online needs the last success within 45 seconds: 30s passes and 46s does not.
            check("negotiated long poll stays online", state.IsOnline(t0.AddHours(1).AddSeconds(30)));
            check("stale sync no longer claims online", !state.IsOnline(t0.AddHours(1).AddSeconds(46)));

            var rapid = new PortalConnectionState();
            // Rapid failures are not sustained; the first failure anchors the
            // grace period.
            for (var i = 0; i < 8; i++) check("rapid failures wait for one minute " + i, !rapid.Failed(t0.AddSeconds(i)));
            // The earlier loop reached eight failures between 0 and 7s but stayed under 60s from
            // the first; at 61s the delay is met, so this call reminds and records 61s as
            // lastReminder.
            check("sustained rapid outage reminds after grace", rapid.Failed(t0.AddSeconds(61)));
            rapid.Succeeded(t0.AddSeconds(62));
            // Succeeded clears reminded but not lastReminder. These six failures from 63 to 138s
            // reach five at 123s, exactly 60s into the new streak, yet only 62s after the last
            // reminder, so the cooldown holds.
            for (var i = 0; i < 6; i++) rapid.Failed(t0.AddSeconds(63 + i * 15));
            check("flapping connection respects reminder cooldown", !rapid.Failed(t0.AddSeconds(200)));
            // 662 minus 61 is 601 seconds, past the ten-minute cooldown, so this failure reminds.
            check("new sustained outage reminds after cooldown", rapid.Failed(t0.AddSeconds(662)));

            // Exercise the desktop wiring too: ordinary recovery must not append
            // another login-success row, and a silent outage must add no error row.
            var root = System.IO.Path.Combine(settings.Root, "portal-connection-tests");
            System.IO.Directory.CreateDirectory(root);
            var log = new LogBook(root);
            var fleet = new Fleet(settings);
            using (var network = new Network(settings, fleet, log, new Catalog(settings, false))) {
                network.PortalSyncSucceeded(t0, settings.Snapshot());
                for (var i = 0; i < 10; i++) {
                    network.PortalSyncFailed(t0.AddSeconds(i + 1));
                    network.PortalSyncSucceeded(t0.AddSeconds(i + 2), settings.Snapshot());
                }
                // The single expected row comes from the first success; the ten
                // failure-and-success pairs must add nothing.
                check("brief disconnects do not spam login or error logs", log.Snapshot().Count == 1);
                for (var i = 0; i < 6; i++) network.PortalSyncFailed(t0.AddSeconds(20 + i * 20));
                check("persistent connection failures stay silent", log.Snapshot().Count == 1 && log.Snapshot().All(row => J.I(row,"kind",0)==2));
                network.PortalSyncFailed(t0.AddHours(1));
                check("long outage adds no reminder", log.Snapshot().Count == 1);
                network.PortalSyncSucceeded(t0.AddHours(2), settings.Snapshot());
                check("recovery does not append another login row", log.Snapshot().Count == 1);
            }
        }
    }
}
