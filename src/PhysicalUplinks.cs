/*
 * Finds IPv4 uplinks on physical adapters and checks each against the Windows route table.
 * UplinkSnapshotCache shares one load of the adapter list among all callers and drops results made
 * stale by Invalidate. PhysicalUplinks builds that list with ReadFromSystem and then picks an entry
 * with CurrentRoute, which keeps only candidates that GetBestRoute confirms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ZentaTra {
    /// <summary>
    /// Callers share one background load at a time, and its result is reused until the lifetime
    /// passes. Every field is read and written only while holding gate.
    /// </summary>
    internal sealed class UplinkSnapshotCache {
        private readonly object gate = new object();
        private readonly Func<PhysicalUplink[]> load;
        private readonly Func<DateTime> now;
        private readonly TimeSpan lifetime;

        private PhysicalUplink[] cached;
        private DateTime expires;
        private Task<PhysicalUplink[]> pending;
        /// <summary>
        /// Invalidate increments this counter. A load started under an older value is thrown away
        /// when it finishes.
        /// </summary>
        private int generation;
        /// <summary>
        /// The generation that was current when pending started, so each waiter can tell whether
        /// its result is still valid.
        /// </summary>
        private int pendingGeneration;

        public UplinkSnapshotCache(Func<PhysicalUplink[]> loader, Func<DateTime> clock, TimeSpan ttl) {
            load = loader;
            now = clock;
            lifetime = ttl;
        }

        /// <summary>
        /// Forgets both the cached array and any running load. Waiters on the old task see the
        /// changed generation and start again.
        /// </summary>
        public void Invalidate() {
            lock (gate) {
                generation++;
                cached = null;
                pending = null;
            }
        }

        /// <summary>
        /// Loops until it gets a result whose generation still matches. Concurrent callers that
        /// arrive while a load is running await the same pending task.
        /// </summary>
        public async Task<PhysicalUplink[]> GetAsync(CancellationToken cancellation) {
            while (true) {
                cancellation.ThrowIfCancellationRequested();
                Task<PhysicalUplink[]> task;
                int requestGeneration;

                lock (gate) {
                    // A non-null cached array is returned until the clock reaches expires, even if
                    // the array is empty.
                    if (cached != null && now() < expires) return cached;
                    if (pending == null) {
                        pendingGeneration = generation;
                        pending = Task.Run(load);
                    }

                    task = pending;
                    requestGeneration = pendingGeneration;
                }

                PhysicalUplink[] snapshot;
                try {
                    snapshot = await AwaitSnapshot(task, cancellation).ConfigureAwait(false);
                } catch {
                    // A failed or cancelled load is cleared so the next call retries it. A failure
                    // is never cached. If only this caller's token fired, the task stays pending
                    // for the other waiters.
                    if (task.IsFaulted || task.IsCanceled) {
                        lock (gate) if (ReferenceEquals(pending, task)) pending = null;
                    }

                    throw;
                }

                cancellation.ThrowIfCancellationRequested();

                lock (gate) {
                    // An interface event can invalidate while the read is in flight. Never store
                    // that now-stale snapshot; restart instead so the caller receives current state.
                    if (requestGeneration != generation) continue;

                    // Only the waiter whose task is still pending stores the result. Later waiters
                    // on that same task find pending already cleared.
                    if (ReferenceEquals(pending, task)) {
                        cached = snapshot;
                        expires = now().Add(lifetime);
                        pending = null;
                    }

                    // Returns the array a fellow waiter has already stored, so all callers of one
                    // load receive the same instance.
                    return cached ?? snapshot;
                }
            }
        }

        /// <summary>
        /// Waits for the task, but stops early if the token fires. The load itself keeps running in
        /// the background.
        /// </summary>
        private static async Task<T> AwaitSnapshot<T>(Task<T> task, CancellationToken cancellation) {
            // .NET Framework has no Task.WaitAsync(token); observe both outcomes and an explicitly
            // cancelled caller without ever waiting for the deliberately blocking OS read.
            if (task.IsCompleted || !cancellation.CanBeCanceled) return await task.ConfigureAwait(false);

            // RunContinuationsAsynchronously stops the code after WhenAny from running inline
            // inside the token's callback.
            var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var registration = cancellation.Register(() => cancelled.TrySetResult(true));
            try {
                var winner = await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false);
                if (!ReferenceEquals(winner, task)) {
                    // The abandoned task may still fail later, so its exception is observed.
                    ObserveFailure(task);
                    cancellation.ThrowIfCancellationRequested();
                }
            } finally { registration.Dispose(); }

            // This covers the case where the load finished but the token was cancelled at about
            // the same time. Cancellation wins.
            cancellation.ThrowIfCancellationRequested();
            return await task.ConfigureAwait(false);
        }

        private static void ObserveFailure(Task task) {
            // Never let an abandoned faulted task become an unobserved background failure.
            _ = task.ContinueWith(t => { var ignored = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    // Physical uplink discovery. An adapter is usable only when its choice is
    // witnessed by the OS route table.
    internal static class PhysicalUplinks {
        // One current, valid snapshot is kept briefly and shared by all callers. A failing
        // read is never cached.
        private static readonly UplinkSnapshotCache cache = new UplinkSnapshotCache(
            ReadFromSystem,
            () => DateTime.UtcNow,
            TimeSpan.FromSeconds(30));

        /// <summary>
        /// Returns the shared snapshot, which may be up to 30 seconds old.
        /// </summary>
        internal static Task<PhysicalUplink[]> GetAsync(CancellationToken cancellation) {
            return cache.GetAsync(cancellation);
        }

        /// <summary>
        /// Makes the next GetAsync read the system again.
        /// </summary>
        internal static void Invalidate() { cache.Invalidate(); }

        // Collect every eligible gateway-bearing adapter.
        internal static PhysicalUplink[] ReadFromSystem() {
            var uplinks = new List<PhysicalUplink>();
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces()) {
                // Adapters rejected by DirectTcpLatency.Physical are skipped.
                if (!DirectTcpLatency.Physical(adapter)) continue;
                var properties = adapter.GetIPProperties();
                var ipv4 = properties.GetIPv4Properties();
                if (ipv4 == null) continue;
                // An adapter needs at least one IPv4 gateway that is not 0.0.0.0.
                if (!properties.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork
                        && !g.Address.Equals(IPAddress.Any))) continue;
                // Adds one uplink for each IPv4 unicast address, so an adapter with two addresses
                // gives two entries with the same index.
                foreach (var address in properties.UnicastAddresses)
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                        uplinks.Add(new PhysicalUplink(address.Address, ipv4.Index));
            }

            return uplinks.ToArray();
        }

        // Select only a route-table witness. Absent or unsuccessful GetBestRoute observations
        // are not a valid interface choice.
        internal static PhysicalUplink SelectVerified(IEnumerable<PhysicalUplink> candidates,
            Func<PhysicalUplink, long> currentMetric) {
            // Keeps the smallest non-negative metric. Negative values mean no route was found.
            // Example: metrics −1, 25, 10 select the third candidate. On a tie the earlier
            // candidate stays, and the result is null if none qualify.
            PhysicalUplink selected = null;
            var selectedMetric = long.MaxValue;
            foreach (var candidate in candidates) {
                var metric = currentMetric(candidate);
                if (metric >= 0 && metric < selectedMetric) {
                    selected = candidate;
                    selectedMetric = metric;
                }
            }

            return selected;
        }

        // Ask Windows for its real route from each candidate source address.
        internal static PhysicalUplink CurrentRoute(IPAddress destination, PhysicalUplink[] candidates) {
            // The four address bytes are reinterpreted in their stored order, so the value stays
            // in network byte order as GetBestRoute expects. This relies on the destination being
            // IPv4.
            var target = BitConverter.ToUInt32(destination.GetAddressBytes(), 0);
            return SelectVerified(candidates, candidate => {
                Route route;
                var source = BitConverter.ToUInt32(candidate.Address.GetAddressBytes(), 0);
                // A candidate counts only when the route succeeds and leaves through that
                // candidate's own interface. Its Metric1 then becomes the ranking key.
                return GetBestRoute(target, source, out route) == 0 &&
                    route.InterfaceIndex == (uint)candidate.Index ? (long)route.Metric1 : -1;
            });
        }

        [DllImport("iphlpapi.dll")]
        private static extern uint GetBestRoute(uint destination, uint source, out Route route);

        [StructLayout(LayoutKind.Sequential)]
        private struct Route {
            public uint Destination;
            public uint Mask;
            public uint Policy;
            public uint NextHop;
            public uint InterfaceIndex;
            public uint Type;
            public uint Protocol;
            public uint Age;
            public uint NextHopAS;
            public uint Metric1;
            public uint Metric2;
            public uint Metric3;
            public uint Metric4;
            public uint Metric5;
        }
    }
}
