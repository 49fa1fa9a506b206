// The owned voice ledger.
using System;
using Xunit;

namespace Eclipse.AdvancedSkins.Tests {
    public class OwnedNativeVoicesTests {
        [Fact]
        public void ReserveCommitStopAndCompleteFreeTheSlot() {
            var voices = new OwnedNativeVoices(2);
            var emitter = new object();
            var ticket = voices.Reserve("hiss", 2, emitter);
            // A reserved ticket has no playing id yet, so asking it to stop is expected to throw
            // InvalidOperationException rather than be remembered for later.
            Assert.Throws<InvalidOperationException>(() => voices.MarkStopRequested(ticket));
            voices.Commit(ticket, 7);
            // A ticket takes one playing id; a second Commit with a different id is rejected with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => voices.Commit(ticket, 8));
            voices.MarkStopRequested(ticket);
            Assert.True(ticket.StopRequested);
            // Marking a stop does not drop the voice: it stays in Active with its committed id 7
            // until the ticket is completed.
            Assert.Equal(7u, voices.Active()[0].PlayingId);
            ticket.Complete();
            Assert.Equal(0, voices.Count);
            // Once Complete has freed the slot the ticket is spent, so a late Commit is rejected
            // as well.
            Assert.Throws<ArgumentException>(() => voices.Commit(ticket, 9));
        }

        [Fact]
        public void CapsOverallAndPerCueAndAbortFreesTheSlot() {
            // The constructor argument is the overall voice cap; the second argument to Reserve
            // acts as the per-cue cap.
            var voices = new OwnedNativeVoices(3);
            var emitter = new object();
            var first = voices.Reserve("step", 2, emitter);
            Assert.NotNull(voices.Reserve("step", 2, emitter));
            // The third "step" exceeds its per-cue cap of 2, and refusal is signalled by null, not
            // by an exception.
            Assert.Null(voices.Reserve("step", 2, emitter));
            Assert.NotNull(voices.Reserve("hiss", 4, emitter));
            // The overall cap of 3 is now full (two steps and one hiss), so roar is refused even
            // though its own cap of 4 has room.
            Assert.Null(voices.Reserve("roar", 4, emitter));
            voices.Abort(first);
            // Abort releases the uncommitted first ticket, which leaves exactly one free slot for
            // roar.
            Assert.NotNull(voices.Reserve("roar", 4, emitter));
            voices.EngineStopped();
            Assert.Equal(0, voices.Count);
            // Even after EngineStopped has emptied the ledger, a per-cue cap of 5 is expected to
            // throw ArgumentException.
            Assert.Throws<ArgumentException>(() => voices.Reserve("step", 5, emitter));
        }
    }
}
