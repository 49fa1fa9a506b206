// The apply wrappers, run by the host's coroutine runner across nested enumerators.
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using Xunit;

namespace Eclipse.AdvancedSkins.Tests {
    public class ApplyWrapperTests {
        /// <summary>
        /// Logs once, yields a frame, then either throws or logs its end, giving a failure point in
        /// the middle of a nested run.
        /// </summary>
        static IEnumerator Inner(List<string> log, bool fail) {
            log.Add("inner"); yield return null;
            if (fail) throw new InvalidOperationException("apply failed");
            log.Add("inner-end");
        }
        /// <summary>
        /// Yields a nested enumerator, which the host runner steps through before resuming the
        /// outer one.
        /// </summary>
        static IEnumerator Outer(List<string> log, bool fail = false) {
            log.Add("outer"); yield return Inner(log, fail);
            yield return null; log.Add("outer-end");
        }
        /// <summary>
        /// Any MonoBehaviour can host a coroutine; a ModelLocator on a fresh object serves as the
        /// runner.
        /// </summary>
        static MonoBehaviour Runner() { return new GameObject("runner").AddComponent<ModelLocator>(); }

        [Fact]
        public void CompletionReportsOnceOnlyAfterWholeNestedRun() {
            using (new Host()) {
                var log = new List<string>(); int completed = 0;
                Runner().StartCoroutine(SkinApplyCompletion.Observe(Outer(log), () => completed++));
                Frame.Step();
                // After one frame the nested run is still partway, so no completion may have fired
                // yet.
                Assert.Equal(0, completed);
                Frame.Steps(3);
                Assert.Equal(1, completed);
                Assert.Equal(new[] { "outer", "inner", "inner-end", "outer-end" }, log);

                // The inner enumerator throws partway, and the count stays 1, so a failed run
                // reports no completion.
                Runner().StartCoroutine(SkinApplyCompletion.Observe(Outer(log, true), () => completed++));
                Frame.Steps(3);
                // Stepped once by hand and disposed before its end; the count still stays 1, so an
                // abandoned run reports nothing.
                var early = SkinApplyCompletion.Observe(Outer(log), () => completed++);
                early.MoveNext();
                ((IDisposable)early).Dispose();
                Assert.Equal(1, completed);
            }
        }

        [Fact]
        public void ObservationReportsAfterEachStepAndAtTheEnd() {
            using (new Host()) {
                var log = new List<string>(); var seen = new List<int>(); var failures = new List<Exception>();
                // The first observer call throws; the test checks that the exception goes to the
                // failure callback and the run keeps going.
                Runner().StartCoroutine(SkinApplyObservation.Observe(Outer(log), () => {
                    seen.Add(log.Count);
                    if (seen.Count == 1) throw new InvalidOperationException("observer");
                }, failures.Add));
                Frame.Steps(3);
                // Each entry is the log length at one report: 1 after "outer", 2 after "inner", 3
                // after "inner-end", 3 again after the outer's bare yield, and 4 after
                // "outer-end".
                Assert.Equal(new[] { 1, 2, 3, 3, 4 }, seen);
                Assert.Single(failures);
            }
        }
    }
}
