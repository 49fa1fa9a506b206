/*
 * Makes cleanup repeatable. TrackedDisposal clears its value only after a successful Dispose, so a
 * throwing value is retried next time. ResourceRetirement runs its destroy action once every lease
 * has disposed. RetryDisposalQueue retries failing disposals with exponential backoff.
 */
using System;
using System.Collections.Generic;

namespace Eclipse.AdvancedSkins {
    internal sealed class TrackedDisposal : IDisposable { private IDisposable value; internal TrackedDisposal(IDisposable value) { this.value=value; } public void Dispose() { if(value==null) return; value.Dispose(); value=null; } }
    /// <summary>
    /// Every lease is attempted even after one throws, and the last failure is wrapped and
    /// rethrown. destroy then waits for a later call in which all leases succeed.
    /// </summary>
    internal sealed class ResourceRetirement : IDisposable { private readonly IList<TrackedDisposal> leases; private Action destroy; internal ResourceRetirement(IList<TrackedDisposal> leases,Action destroy) { this.leases=leases; this.destroy=destroy; } public void Dispose() { Exception failure=null; foreach(var lease in leases) { try { lease.Dispose(); } catch(Exception e) { failure=e; } } if(failure!=null) throw new InvalidOperationException("Resource retirement waiting for leases",failure); if(destroy!=null) destroy(); destroy=null; } }
    /// <summary>Best-effort cleanup queue. Failures back off.</summary>
    public sealed class RetryDisposalQueue {
        private sealed class Entry { public IDisposable Value; public double Next; public int Attempts; }
        private readonly List<Entry> entries=new List<Entry>(); private bool draining;
        public int Count { get { return entries.Count; } }
        /// <summary>
        /// The same object added twice, compared by reference, is queued once.
        /// </summary>
        public void Add(IDisposable value) { if(value==null) return; foreach(var e in entries) if(ReferenceEquals(e.Value,value)) return; entries.Add(new Entry{Value=value}); }
        public void Tick(double now,Action<Exception> failed=null) {
            // The draining flag makes a Tick reached from inside a Dispose return at once.
            if(draining || double.IsNaN(now) || double.IsInfinity(now)) return; draining=true;
            try {
                foreach(var e in entries.ToArray()) {
                    // Delay is 2 to the power of min(5, attempts), capped at 30 s: attempt 1 waits
                    // 2 s, attempt 2 waits 4 s, and attempt 5 onward waits 30 s.
                    if(now<e.Next) continue; e.Attempts++; e.Next=now+Math.Min(Math.Pow(2.0,Math.Min(5,e.Attempts)),30.0);
                    try { e.Value.Dispose(); entries.Remove(e); } catch(Exception ex) { if(failed!=null) { try { failed(ex); } catch {} } }
                }
            } finally { draining=false; }
        }
    }
}
