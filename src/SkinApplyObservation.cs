/*
 * Wraps an enumerator, such as a coroutine, so that a callback runs after each step the source
 * advances and once more when it ends. Failures of that callback go to a second callback instead
 * of stopping iteration. Nested enumerators the source yields are wrapped too, and a wrapper
 * disposes the child it handed out before taking its next step.
 */
using System;
using System.Collections;

namespace Eclipse.AdvancedSkins {
    public static class SkinApplyObservation {
        public static IEnumerator Observe(IEnumerator source, Action after,
                                          Action<Exception> failed) {
            return new Observed(source, after, failed);
        }

        sealed class Observed : IEnumerator, IDisposable {
            readonly IEnumerator source;
            readonly Action after;
            readonly Action<Exception> failed;
            Observed nested;
            object current;
            bool disposed;

            public Observed(IEnumerator source, Action after, Action<Exception> failed) {
                this.source = source; this.after = after; this.failed = failed;
            }

            /// <summary>
            /// Exceptions thrown by the failure callback itself are discarded.
            /// </summary>
            void Report(Exception ex) { try { failed?.Invoke(ex); } catch { } }
            void Notify() {
                try { after?.Invoke(); }
                catch (Exception ex) { Report(ex); }
            }

            public object Current { get { return current; } }
            public bool MoveNext() {
                if (disposed) return false;
                try {
                    if (nested != null) { nested.Dispose(); nested = null; }
                    // A null or exhausted source disposes the wrapper, which runs the after
                    // callback one final time.
                    if (source == null || !source.MoveNext()) { Dispose(); return false; }
                    Notify();
                    current = source.Current;
                    if (current is IEnumerator child) {
                        nested = new Observed(child, after, failed);
                        current = nested;
                    }
                    return true;
                } catch {
                    // The wrapper is disposed and the exception rethrown; a failure during that
                    // disposal is reported instead of thrown, so the original exception is kept.
                    try { Dispose(); } catch (Exception disposeFailure) { Report(disposeFailure); }
                    throw;
                }
            }
            public void Reset() { throw new NotSupportedException(); }
            public void Dispose() {
                if (disposed) return;
                disposed = true;
                try {
                    var child = nested;
                    if (child != null) child.Dispose();
                }
                finally {
                    nested = null;
                    try { (source as IDisposable)?.Dispose(); }
                    finally { current = null; Notify(); }
                }
            }
        }
    }
}
