/*
 * Memoises one configuration load per key, so callers asking for the same key await the same task
 * instead of starting another load. A refresh always starts a new load and overwrites the entry,
 * and a failed load is dropped so the next call starts fresh.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZentaTra
{
    /// <summary>
    /// Gateway-independent cache of server-rendered AWG configurations. Concurrent callers share one
    /// request, while explicit refresh replaces the record for the next caller.
    /// </summary>
    internal sealed class AwgConfigurationCache
    {
        private readonly Dictionary<string, Task<string>> entries = new Dictionary<string, Task<string>>();

        public async Task<string> Get(string key, Func<Task<string>> load, bool refresh)
        {
            Task<string> task;
            // Example: the first Get for a key runs load, and a second Get made before it finishes
            // finds that task and awaits it, so load runs once.
            if (refresh || !entries.TryGetValue(key, out task))
            {
                task = load();
                entries[key] = task;
            }
            try
            {
                return await task;
            }
            catch
            {
                // Never memoise failures. A later retry must reach the server.
                if (entries.TryGetValue(key, out Task<string> active) && ReferenceEquals(active, task))
                    entries.Remove(key);
                throw;
            }
        }

        public bool TryGetValue(string key, out Task<string> task) => entries.TryGetValue(key, out task);

        public void Clear() => entries.Clear();
    }
}
