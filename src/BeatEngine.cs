/*
 * Sequences and mixes a multi-lane drum pattern into interleaved stereo frames. Other threads post
 * start, continue, stop and trigger commands to a concurrent queue, and RenderFloat drains that
 * queue at the start of each block. RenderFloat then advances the step clock frame by frame, asks
 * StepVelocity for each lane's velocity, and fires hits either at once or through the delayed
 * pending list. It mixes the active voices through pan, the effects bus, master volume and Limit.
 * Publish replaces the session with a copy, and each block reads that copy once. Export drives a
 * private engine offline into a WAV file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static System.Threading.Interlocked;

namespace VeldeRel {

    internal sealed class BeatEngine {
        public const int SampleRate = 48000;
        /// <summary>
        /// spec is swapped as a whole object, so a render block never sees a half-edited session.
        /// nextStep is the fractional absolute frame of the next step, and frame counts every frame
        /// rendered since construction.
        /// </summary>
        volatile Session spec; volatile BeatEngine audition; double nextStep; long frame;
        public volatile bool Playing;
        /// <summary>
        /// Ceiling of nextStep, written with Exchange so RecordStep can read it from another
        /// thread.
        /// </summary>
        public long NextStepFrame;
        /// <summary>
        /// Largest absolute output sample of the most recent block, including a preview engine's
        /// block.
        /// </summary>
        public float Peak;
        public int TriggerCount;
        public bool Auditioning { get { return audition != null; } }
        /// <summary>
        /// The preview engine's Start command is queued before the engine becomes visible, so its
        /// first render begins playing.
        /// </summary>
        public void BeginAudition(Session preview) {
            var engine = new BeatEngine(preview);
            engine.Start();
            audition = engine;
        }
        public void EndAudition() { audition = null; }
        public long Frame { get { return Read(ref frame); } }
        readonly ConcurrentQueue<Command> commands = new ConcurrentQueue<Command>();
        readonly List<Pending> pending = new List<Pending>();
        readonly List<Voice> voices = new List<Voice>();
        readonly DrumBus bus = new DrumBus();
        /// <summary>
        /// -1 means no step has played yet; the first step increments it to 0.
        /// </summary>
        public volatile int Tick = -1;
        /// <summary>
        /// Absolute frame of each lane's latest hit, set in Hit; it starts far in the past.
        /// </summary>
        public readonly long[] LastHit = Enumerable.Repeat(-1000000L, Session.Names.Length).ToArray();
        /// <summary>
        /// Interleaved float buffer reused by Render, grown only when a larger request arrives.
        /// </summary>
        float[] pcmScratch = new float[1024];
        public BeatEngine(Session session) { Publish(session); }

        public void Publish(Session session) {
            // Copy duplicates lanes and steps but shares clips, so later edits by the caller do
            // not reach the audio thread.
            spec = session.Copy();
            var preview = audition;
            // Keeping master gain outside every active preview means
            // slider changes never cause a preview click or restart.
            if (preview != null) { var p = preview.spec.Copy(); p.Volume = session.Volume; preview.spec = p; }
        }
        public void Start() { commands.Enqueue(new Command { Kind = 1 }); }
        public void Continue() { commands.Enqueue(new Command { Kind = 2 }); }
        public void Stop() { EndAudition(); commands.Enqueue(new Command { Kind = 3 }); }
        public void Trigger(int lane, int velocity, bool preview) { commands.Enqueue(new Command { Kind = 4, Lane = lane, Velocity = velocity, Preview = preview }); }
        /// <summary>
        /// Steps hold 16 slots per page, and the tick wraps over length × pages. Length 13 with 2
        /// pages at tick 20 gives local 20, page 1, offset 7, index 23.
        /// </summary>
        internal static int PatternIndex(int tick, int length, int pages) { int local = tick % (length * pages); return local / length * 16 + local % length; }
        /// <summary>
        /// A press within half a step of the next step is recorded on that step. At 120 BPM the
        /// threshold is 3000 frames. When stopped, Tick is clamped to 0.
        /// </summary>
        public int RecordStep(int lane) { var session = spec; int tick = Math.Max(0, Tick); double remaining = Read(ref NextStepFrame) - Frame; if (remaining < SampleRate * (60.0 / session.EffectiveBpm) / 8.0) tick++; return PatternIndex(tick, session.Lanes[lane].Length, session.Pages); }
        internal static int StepVelocity(Session s, int lane, int tick) {
            // Every step carries its own deterministic random value.
            // Ghost writing adds quiet snare notes on empty off-beat steps.
            var track = s.Lanes[lane]; int index = PatternIndex(tick, track.Length, s.Pages); int beat = index % 16, bar = index / 16, velocity = track.Steps[index];
            double energy = s.Energy;
            // Ghost notes fill only empty slots within the lane length: 38 on steps 7 and 15, 30
            // on steps 3 and 11.
            if (velocity == 0 && s.GhostWriter && lane == 1 && (beat == 3 || beat == 7 || beat == 11 || beat == 15) && beat < track.Length) velocity = beat % 8 == 7 ? 38 : 30;
            // Depends only on beat, lane and bar, so the same step makes the same decision on
            // every pass. Beat 4, lane 3, bar 0 gives 205 % 101 = 3, which is 0.03.
            double rnd = (beat * 37 + lane * 19 + bar * 11) % 101 / 100.0;
            // Intensity is live and instantly audible. Sparse
            // suppresses extra hats/percussion while preserving each backbeat;
            // peak adds controlled hats/percussion and a closing snare fill
            // without hollowing the original groove.
            if (energy < .5) {
                // Energy 0.25 gives density 0.5, so roughly half of the eligible notes drop.
                double density = (.5 - energy) * 2;
                if (lane >= 3 && beat % 4 != 0 && rnd < density) velocity = 0;
                // Lanes 4 and above can also lose quarter-step notes, at a lower threshold.
                if (lane >= 4 && rnd < density * .85) velocity = 0;
                // Only snare notes quieter than 60 can be dropped, so the accented backbeat stays.
                if (lane == 1 && velocity < 60 && rnd < density) velocity = 0;
            } else if (energy > .5) {
                // Energy 1 gives peak 1, which allows every eligible added note.
                double peak = (energy - .5) * 2;
                if (velocity == 0 && lane == 3 && beat % 2 == 1 && rnd < peak) velocity = 48 + (beat % 4 == 3 ? 10 : 0);
                if (velocity == 0 && (lane == 5 || lane == 6) && beat % 4 == 3 && rnd < peak * .65) velocity = 42;
                // Fill only in the last page's final three steps, and only above energy 0.85.
                if (velocity == 0 && lane == 1 && bar == s.Pages - 1 && beat >= track.Length - 3 && energy > .85) velocity = beat % 2 == 0 ? 65 : 39;
            }
            // Ghost and peak notes stay low, but stored steps may be larger, so the result is
            // capped at 127.
            return Math.Min(127, velocity);
        }
        /// <summary>
        /// Mute always wins. If any lane is soloed, every lane without solo is silent.
        /// </summary>
        static bool Audible(Session s, int lane) { if (s.Lanes[lane].Mute) return false; bool solo = false; for (int i = 0; i < Session.Names.Length; i++) if (s.Lanes[i].Solo) solo = true; return !solo || s.Lanes[lane].Solo; }
        void Hit(Session s, int lane, int velocity, bool preview) {
            if (lane < 0 || lane >= Session.Names.Length || velocity <= 0) return;
            // Preview hits skip mute and solo.
            if (!preview && !Audible(s, lane)) return;
            var track = s.Lanes[lane]; if (track.End <= track.Start) return;
            // Voices are appended, so index 0 is the oldest and is dropped first once 96 are
            // playing.
            if (voices.Count >= 96) voices.RemoveAt(0);
            // Pitch is in semitones: 12 gives rate 2, so the clip plays twice as fast. Velocity
            // 127 gives gain 1.
            voices.Add(new Voice { Clip = track.Clip, Start = track.Start, End = track.End, Position = track.Start, Rate = Math.Pow(2, track.Pitch / 12), Gain = velocity / 127.0, Trim = Drums.PlaybackGain(track, lane), Lane = lane, Preview = preview });
            Exchange(ref LastHit[lane], frame); TriggerCount++;
        }

        public void Render(short[] samples) {
            // One mixer for both live outputs and the exact WAV exporter.
            if (pcmScratch.Length < samples.Length) pcmScratch = new float[samples.Length];
            // The buffer is interleaved stereo, so it holds half as many frames as samples.
            RenderFloat(pcmScratch, samples.Length / 2);
            // Limit keeps magnitudes below 0.99, so scaling by 32767 stays inside the short range.
            for (int i = 0; i < samples.Length; i++) samples[i] = (short)Math.Round(pcmScratch[i] * 32767.0f);
        }

        public void RenderFloat(float[] samples, int frames) {
            // While auditioning, the preview engine renders in place of this
            // one; the command queue, sequencer and voices below are skipped.
            var preview = audition; if (preview != null) { preview.RenderFloat(samples, frames); Peak = preview.Peak; return; }
            // The session is read once, so commands and every frame in this block use the same
            // settings.
            Session s = spec; Command cmd;
            while (commands.TryDequeue(out cmd)) {
                // Start restarts from step 0 and clears ringing voices, pending hits and effect
                // state. Continue keeps all of them and resumes from the current tick.
                if (cmd.Kind == 1) { Playing = true; Tick = -1; nextStep = frame; voices.Clear(); pending.Clear(); bus.Clear(); }
                else if (cmd.Kind == 2) { Playing = true; nextStep = frame; }
                else if (cmd.Kind == 3) { Playing = false; Tick = -1; voices.Clear(); pending.Clear(); bus.Clear(); }
                else if (cmd.Kind == 4) Hit(s, cmd.Lane, cmd.Velocity, cmd.Preview);
            }
            float peak = 0;
            // The loop variable shadows the field; this.frame is the absolute frame counter.
            for (int frame = 0; frame < frames; frame++) {
                if (Playing && this.frame >= nextStep) {
                    // Without looping, playback stops after the last tick of the cycle. With a
                    // 16-step cycle, Tick 15 is followed by a stop instead of tick 16.
                    if (!s.Loop && Tick >= 0 && (Tick + 1) % Session.Cycle(s) == 0) Playing = false;
                    else {
                        Tick++;
                        for (int lane = 0; lane < Session.Names.Length; lane++) { var track = s.Lanes[lane]; int velocity = StepVelocity(s, lane, Tick);
                            // A delayed hit is also softened. With Dilla 0.5, a hi-hat at velocity
                            // 100 on an odd tick gives 100 × (1 − 0.5 × 0.2) = 90, and the result
                            // never drops below 1.
                            if (velocity > 0) {
                                // The machine stays exactly in time; only the
                                // outputs of a drum are delayed by a fraction
                                // of a step for the instrument's assigned role.
                                if (s.Dilla == 0) Hit(s, lane, velocity, false);
                                else if (Audible(s, lane)) { double sixteenth = SampleRate * (60.0 / s.EffectiveBpm) / 4; int softened = (int)Math.Round(velocity * (1 - s.Dilla * GrooveSoftness(lane, Tick))); pending.Add(new Pending { Due = this.frame + GrooveDelay(lane, Tick, s.Dilla, sixteenth), Lane = lane, Velocity = Math.Max(1, softened) }); }
                            }
                        }
                        // Even ticks are lengthened and odd ticks shortened, so each pair still
                        // lasts two sixteenths. At 120 BPM with swing 0.12 that is 6720 then 5280
                        // frames.
                        nextStep += SampleRate * 60.0 / s.EffectiveBpm / 4 * (Tick % 2 == 0 ? 1 + s.Swing : 1 - s.Swing); Exchange(ref NextStepFrame, (long)Math.Ceiling(nextStep));
                    }
                }
                // Iterates backwards so RemoveAt leaves the unvisited indices valid. Each hit goes
                // through Hit, so mute and solo are checked when the hit falls due.
                for (int i = pending.Count - 1; i >= 0; i--) if (pending[i].Due <= this.frame) { var p = pending[i]; pending.RemoveAt(i); Hit(s, p.Lane, p.Velocity, false); }
                double left = 0, right = 0, wetL = 0, wetR = 0;
                for (int i = voices.Count - 1; i >= 0; i--) {
                    var v = voices[i]; var t = s.Lanes[v.Lane];
                    // End − 1 because interpolation also reads idx + 1.
                    if (v.Position >= v.End - 1 || (!v.Preview && !Audible(s, v.Lane))) { voices.RemoveAt(i); continue; }
                    int idx = (int)v.Position; double f = v.Position - idx;
                    // A 1 ms fade-in for trimmed clips and a short fade-out
                    // at the clip end remove clicks without adding
                    // meaningful latency to any normal trigger.
                    double smoothing = Math.Min(1, v.Age / (v.Start == 0 ? 1.0 : 48.0)) * Math.Min(1, (v.End - v.Position) / 144.0);
                    double gain = v.Gain * t.Volume * v.Trim * smoothing;
                    // Equal-power pan: Pan 0 gives √0.5 ≈ 0.707 per side, and Pan 1 gives left 0,
                    // right 1.
                    double l = (v.Clip.Left[idx] * (1 - f) + v.Clip.Left[idx + 1] * f) * gain * Math.Sqrt((1 - t.Pan) * .5);
                    double r = (v.Clip.Right[idx] * (1 - f) + v.Clip.Right[idx + 1] * f) * gain * Math.Sqrt((1 + t.Pan) * .5);
                    left += l; right += r;
                    // Lanes with Fx also feed the effects bus, and their dry signal is still mixed
                    // in.
                    if (t.Fx) { wetL += l; wetR += r; }
                    v.Position += v.Rate; v.Age++;
                }
                // Bypass sends mix 0, so the bus still receives the wet input.
                bus.Process(s.FxPreset, s.FxBypass ? .0 : s.FxMix, wetL, wetR, out double outL, out double outR, s.FxRecipe);
                left += outL; right += outR; left = Limit(left * s.Volume); right = Limit(right * s.Volume);
                samples[frame * 2] = (float)left;
                samples[frame * 2 + 1] = (float)right;
                peak = Math.Max(peak, (float)Math.Max(Math.Abs(left), Math.Abs(right)));
                this.frame++;
            }
            Peak = peak;
        }
        /// <summary>
        /// Returns a lane- and beat-dependent fraction of a step, scaled by amount. For a snare on
        /// beat 4 with amount 1 and 6000-frame steps, the offset is 0.17 and the delay 1020 frames.
        /// </summary>
        internal static int GrooveDelay(int lane, int tick, double amount, double stepFrames) {
            int beat = tick % 16;
            double offset;
            if (lane == 0) offset = (beat % 4 == 0) ? 0 : (beat % 4 == 2 ? .065 : .035);
            else if (lane == 1 || lane == 2) offset = .145 + (beat % 8 == 4 ? .025 : 0);
            else if (lane == 3) offset = (new[] { .015, .19, .055, .245 })[beat % 4];
            else offset = (new[] { .045, .17, .075, .215 })[beat % 4];
            return (int)Math.Round(stepFrames * offset * amount);
        }
        /// <summary>
        /// Shaker, tambourine and hi-hat lanes soften mostly on odd ticks. The kick on every fourth
        /// tick keeps full velocity.
        /// </summary>
        static double GrooveSoftness(int lane, int tick) { if (lane == 3 || lane == 5 || lane == 6) return tick % 2 != 0 ? .2 : .04; return lane == 0 && tick % 4 == 0 ? 0 : .035; }
        /// <summary>
        /// Linear up to 0.8, then a tanh curve approaching 0.99. An input of 1.0 gives about 0.949.
        /// </summary>
        static double Limit(double v) { double x = Math.Abs(v); return x <= .8 ? v : Math.Sign(v) * (.8 + .19 * Math.Tanh((x - .8) / .19)); }

        public static void Export(string path, Session session, int steps) {
            double length = 0;
            // Adds up the same alternating swing step lengths the sequencer uses, so end matches
            // the frame where the last step finishes.
            for (int i = 0; i < steps; i++) length += SampleRate * (60.0 / session.EffectiveBpm) / 4 * (i % 2 == 0 ? 1 + session.Swing : 1 - session.Swing);
            // Two seconds of extra rendering let voices ring out after the final step.
            int end = (int)Math.Ceiling(length), tail = SampleRate * 2;
            int total = end + tail;
            // Loop is forced so the cycle check never stops the sequencer before end.
            var export = session.Copy(); export.Loop = true;
            var engine = new BeatEngine(export); engine.Start();
            float[] buffer = new float[1024];
            // A unique temporary name next to the target, so the target is only replaced once
            // writing is complete.
            string temp = path + ".writing-" + Guid.NewGuid().ToString("N");
            try {
                using (var file = File.Create(temp)) {
                    using (var bw = new BinaryWriter(file)) {
                        WaveFiles.Header(bw, total, 24);
                        for (int done = 0; done < total; ) {
                            int chunk = Math.Min(512, total - done);
                            // Chunks are cut at end so sequencing stops on that exact frame. After
                            // it, only ringing voices and effect tails render.
                            if (done < end) chunk = Math.Min(chunk, end - done); else engine.Playing = false;
                            engine.RenderFloat(buffer, chunk);
                            for (int i = 0; i < chunk * 2; i++) {
                                // Linear fade over the final 960 frames (20 ms), so the file does
                                // not end abruptly.
                                float fade = (float)Math.Min(1, (total - done - i / 2) / 960.0);
                                WaveFiles.WriteValue(bw, buffer[i] * fade, 24);
                            }
                            done += chunk;
                        }
                    }
                }
                // Keep the previous export intact if writing fails midway.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Kind 1 is start, 2 continue, 3 stop and 4 a single lane hit.
        /// </summary>
        sealed class Command { public int Kind, Lane, Velocity; public bool Preview; }
        /// <summary>
        /// Position is a fractional index into the clip, advanced by Rate each frame. Age counts
        /// frames rendered, for the fade-in.
        /// </summary>
        sealed class Voice { public Clip Clip; public double Position, Rate, Gain, Trim;
            public int Start, End, Lane, Age; public bool Preview; }
        /// <summary>
        /// Due is an absolute frame, compared against the engine's frame counter.
        /// </summary>
        sealed class Pending { public long Due; public int Lane, Velocity; }
    }
}
