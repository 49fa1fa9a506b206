/*
 * Turns a body's EntityStateMachine states into bound motion. Each binding names a machine (its
 * Layer is the machine's customName) and a state type (its NativeClip); while that machine runs
 * that state, the bound clip plays at the state's age over the clip's duration, and the animator's
 * own copy of the clip is dropped. With observeLanding, a GroundedLandingClock plays the clips
 * bound to "Land" from each touchdown until their phase reaches 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;

namespace Eclipse.AdvancedSkins {
public sealed class CrocoStateMotionSource : IDisposable {
    private const string Land = "Land";
    private readonly CharacterBody actor;
    private readonly MotionBank bank;
    private readonly GroundedLandingClock landing;
    /// <summary>
    /// The state object each machine ran last, and how many entries it has seen; a new state
    /// object is a new entry, so its cues start over.
    /// </summary>
    private readonly Dictionary<EntityStateMachine, EntityState> states = new Dictionary<EntityStateMachine, EntityState>();
    private readonly Dictionary<EntityStateMachine, long> serials = new Dictionary<EntityStateMachine, long>();

    public static void ValidateBank(MotionBank bank) {
        if (bank == null) throw new ArgumentException("Missing motion bank");
        foreach (var binding in bank.Bindings) bank.Find(binding.Clip);
    }

    public CrocoStateMotionSource(CharacterBody actor, MotionBank bank, bool observeLanding) {
        if (!actor) throw new ArgumentException("Missing state actor");
        ValidateBank(bank);
        this.actor = actor;
        this.bank = bank;
        if (observeLanding) landing = new GroundedLandingClock();
    }

    public void Observe(List<NativeMotionCandidate> candidates, HashSet<string> replaceNativeClips) {
        if (!actor) return;
        var machines = actor.GetComponents<EntityStateMachine>();
        for (int i = 0; i < machines.Length; i++) {
            var machine = machines[i];
            var state = machine.state;
            if (state == null) continue;
            EntityState last;
            long serial;
            serials.TryGetValue(machine, out serial);
            if (!states.TryGetValue(machine, out last) || !ReferenceEquals(last, state)) serials[machine] = ++serial;
            states[machine] = state;
            string name = state.GetType().Name;
            foreach (var binding in bank.Bindings.Where(b => b.Layer == machine.customName && b.NativeClip == name)) {
                var clip = bank.Find(binding.Clip);
                Add(candidates, replaceNativeClips, binding, clip, -1 - i, state.fixedAge / clip.Duration, machine.customName + ":" + serial);
            }
        }
        if (landing == null) return;
        var motor = actor.characterMotor;
        var bound = bank.Bindings.FirstOrDefault(b => b.NativeClip == Land);
        if (!motor || bound == null) return;
        var health = actor.healthComponent;
        if (!landing.Observe(motor.isGrounded, health && !health.alive, Time.time, bank.Find(bound.Clip).Duration)) return;
        foreach (var binding in bank.Bindings.Where(b => b.NativeClip == Land))
            Add(candidates, replaceNativeClips, binding, bank.Find(binding.Clip), -1 - machines.Length, landing.Phase, Land + ":" + landing.Serial);
    }

    private static void Add(List<NativeMotionCandidate> candidates, HashSet<string> replaceNativeClips, MotionBinding binding, MotionClip clip, int sourceLayer, double time, string entry) {
        replaceNativeClips.Add(clip.Id);
        candidates.Add(new NativeMotionCandidate {
            SourceLayer = sourceLayer,
            Motion = new MotionLayer {
                Group = binding.Group, Priority = binding.Priority, Blend = binding.Blend,
                Samples = new[] { new WeightedMotion { Clip = clip, Time = time, Weight = 1f, KnownEntry = true, Token = entry + ":" + clip.Id } }
            }
        });
    }

    public void Dispose() {
        states.Clear();
        serials.Clear();
    }
}
}
