/*
 * The contracts between the rig driver and its parts. A skin mod hands in its own sound backend
 * and cue-effect driver; the library's own classes implement the rest. Motion sources add
 * candidates beside the animator's, timings retime the composed samples and may own their cues,
 * and pose constraints adjust the mixed pose before it reaches the bones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Eclipse.AdvancedSkins {
    public enum SoundResult { Played, Limited, Unavailable, Forward }

    public interface ISkinSoundBackend : IDisposable {
        bool Available { get; }
        /// <summary>Throws when the backend cannot play the sound's asset.</summary>
        void Validate(SkinSound sound);
        SoundResult Play(SkinSound sound, Transform anchor);
    }

    /// <summary>A backend that can also replace the game's own sound events.</summary>
    public interface ISkinNativeSoundBackend : ISkinSoundBackend {
        NativeSoundPlayback PlayNative(SkinSound sound, Transform anchor);
        /// <summary>Returns false while the voice could not be stopped yet.</summary>
        bool StopNative(uint playingId);
    }

    public interface ISkinSoundBackendUpdate { void Update(); }

    public interface ISkinMotionSource : IDisposable {
        void Observe(List<NativeMotionCandidate> candidates, HashSet<string> replaceNativeClips);
    }

    public interface ISkinMotionTiming : IDisposable {
        void Retime(MotionLayer[] composed, IEnumerable<NativeMotionCandidate> observed);
        bool OwnsCues(MotionClip clip);
        void AdvanceCues(Action<string> emit);
    }

    public interface ISkinPresentationOffset {
        Vector3 LocalPresentationOffset { get; }
        bool Restarted { get; }
    }

    public interface ISkinEffectDriver : IDisposable { void Update(); }

    public interface ISkinCueEffectDriver : ISkinEffectDriver { void Cue(string cue); }

    public interface ISkinAttachmentDriver : IDisposable { void Update(); }

    public interface ISkinPoseConstraint {
        void Apply(MotionLayer[] layers, Pose[] pose, bool grounded);
    }

    public interface ITransitionAwareSkinPoseConstraint : ISkinPoseConstraint {
        void ApplyWithTransition(MotionLayer[] layers, Pose[] pose, bool grounded, Action<Pose[]> blendUnderlying);
    }
}
