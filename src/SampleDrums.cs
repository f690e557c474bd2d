/*
 * Builds per-kit, per-lane drum clips and runs a stereo drum-bus effect over a sample stream.
 * Drums.Create serves clips from a lock-guarded cache. It either loads an embedded WAV resource or
 * synthesizes a clip at 192000 Hz, then low-pass filters it and takes every fourth sample.
 * DefaultVolume and PlaybackGain look up fixed per-lane level tables. DrumBus keeps filter,
 * envelope and delay-line state across calls, so Process must be called once per sample in order.
 * Clear resets it, and the first Process call after that jumps to the new targets instead of
 * gliding.
 */
using System;
using System.IO;
using System.Reflection;

namespace VeldeRel {
    static class Drums {
        /// <summary>
        /// Default volume rows, one per kit group, indexed by lane; DefaultVolume maps kit 4 to row
        /// 2, kit 3 to row 1 and every other kit to row 0, so DefaultVolume(3, 2) returns .43.
        /// </summary>
        static readonly double[][] levels = {
            new[] { .80,.75,.48,.32,.30,.25,.24,.22 }, // Dusty
            new[] { .82,.68,.43,.27,.26,.22,.22,.20 }, // Velvet
            new[] { .85,.67,.42,.28,.25,.22,.20,.20 }  // Concrete
        };
        /// <summary>
        /// Per-lane gain trims applied only to factory lanes; the row is chosen from the clip
        /// name's prefix, with any unmatched name falling back to row 0.
        /// </summary>
        static readonly double[][] trims = { new[] { 1,1,.85,.9,.7,.65,.55,.55 }, new[] { .85,.8,.75,.65,.6,.65,.65,.55 }, new[] { 1,.85,.75,.45,.65,.55,.6,.55 } };
        /// <summary>
        /// Indexed [kit, lane], the reverse of Create's argument order; a filled slot is returned
        /// as is on every later call.
        /// </summary>
        static readonly Clip[,] cache = new Clip[Session.Kits.Length, Session.Names.Length];
        static readonly double[] Jingles = { 1.000, 1.416, 1.932, 2.713, 3.897, 5.121 };
        /// <summary>
        /// Any kit other than 3 or 4 reads row 0, and the lane must be in 0..7.
        /// </summary>
        internal static double DefaultVolume(int kit, int lane) { return levels[kit == 4 ? 2 : kit == 3 ? 1 : 0][lane]; }
        internal static double PlaybackGain(Lane lane, int index) {
            if (!lane.Factory) return 1;
            // Non-factory lanes return 1 before the clip name is read; factory lanes pick the trim
            // row from the same name prefixes that Create writes.
            int bank = lane.Clip.Name.StartsWith("Oberheim DMX") ? 2 : lane.Clip.Name.StartsWith("LinnDrum") ? 1 : 0;
            return trims[bank][index];
        }

        public static Clip Create(int lane, int kit) {
            // The cache check, the load or synthesis, and the store all happen under one lock. The
            // recursive Create call for lane 7 re-enters the same lock, which Monitor allows on
            // the same thread.
            lock (cache) {
            if (cache[kit, lane] != null) return cache[kit, lane];
            // Original file-backed samples take precedence over the synthesis recipes below.
            if (kit >= 3 && lane < 7) {
                // Chooses a resource bank and file name for lanes 0..6 of kits 3 and 4; the
                // resource name is formed as bank + "." + file.
                string bank = kit == 3 ? "LinnDrum" : "DMX", file = kit == 3 ? new[] { "kick.wav", "snare-m.wav", "clap.wav", "hihat-closed.wav", "stick-m.wav", "cabasa.wav", "tamb.wav" }[lane] : new[]{"21KICK.wav","SNARE6.wav","SHAKE6A.wav","HAT1A.wav","STIK_B.wav","SHAKE6B.wav","STIK_A.wav"}[lane];
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(bank + "." + file)) {
                    if (s == null) throw new InvalidOperationException("Sample fehlt: " + bank + " / " + file);
                    Clip c = WaveFiles.Read(s); double m = 0;
                    for (int i = 0; i < c.Count; i++) m = Math.Max(m, Math.Max(Math.Abs(c.Left[i]), Math.Abs(c.Right[i])));
                    // Rescales both channels by .98 / m only when the loudest sample exceeds .98;
                    // for example, a peak of 1.2 scales every sample by about .817.
                    if (m > .98) for (int i = 0; i < c.Count; i++) { c.Left[i] *= (float)(.98 / m); c.Right[i] *= (float)(.98 / m); }
                    c.Name = (kit == 3 ? "LinnDrum LM-2 / " : "Oberheim DMX / EPROM / ") + file; return cache[kit, lane] = c;
                }
            }
            // Lane 7 of kits 3 and up reuses kit 0's lane 7 clip, so both cache slots hold the
            // same Clip object.
            if (kit >= 3 && lane == 7) return cache[kit, lane] = Create(lane, 0);
            if (lane < 6) {
                // Lanes 0 and 1 pick their file by kit, so kit must be 0..2 here; lanes 2..5 share
                // one file per lane across kits.
                string file = lane == 0 ? new[]{"BD5050.WAV","BD5075.WAV","BD5000.WAV"}[kit] : lane == 1 ? new[]{"SD5050.WAV","SD5075.WAV","SD5025.WAV"}[kit] : new[]{"CP.WAV","CH.WAV","RS.WAV","MA.WAV"}[lane - 2];
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("TR808." + file)) {
                    if (s == null) throw new InvalidOperationException("Originales TR-808-Sample fehlt: " + file);
                    Clip c = WaveFiles.Read(s); c.Name = "TR-808 / 1994 / " + file + " · Alex Brandt";
                    return cache[kit, lane] = c;
                }
            }
            double dur = lane == 0 ? .85 : lane == 1 ? .42 : lane == 2 ? .36 : lane == 3 ? .19 : lane == 4 ? .09 : lane == 5 ? .29 : lane == 6 ? .48 : .95;
            // Synthesis runs at 192000 samples per second; lane 6 with .48 s gives 92160 raw
            // samples.
            int total = (int)(dur * 192000.0);
            double[] raw = new double[total];
            // The seed depends only on lane and kit, so each synthesized clip comes out the same
            // on every run.
            uint seed = (uint)(71039 + lane * 9127 + kit * 35023); double phase = 0, filter = 0, filterB = 0, previous = 0, previousOutput = 0; var metalPhases = new double[6]; var rate = new[] { 367.0, 513, 719, 1031, 1487, 2111 };
            for (int i = 0; i < total; i++) {
                // Linear congruential step on a uint that wraps on overflow; dividing by 2^31 and
                // subtracting 1 maps the seed to noise in [-1, 1).
                double t = i / 192000.0; seed = seed * 1664525 + 1013904223; double noise = seed / 2147483648.0 - 1, e = 0;
                if (lane == 0) { double sweep = (kit == 1 ? 55 : kit == 0 ? 48 : 43) + (kit == 1 ? 185 : 140) * Math.Exp(-t * (kit == 1 ? 65 : 45)); phase += sweep / 192000; double decay = Math.Exp(-t / (kit == 1 ? .17 : kit == 0 ? .24 : .29)); filterB += (noise - filterB) * .035; e = Math.Sin(phase * 2 * Math.PI) * decay + (noise - filterB) * Math.Exp(-t * 550) * .17 + Math.Sin(phase * 4 * Math.PI) * Math.Exp(-t * 36) * .10; e = Math.Tanh(e * (kit == 1 ? 1.5 : 1.18)) * .94; }
                else if (lane == 1) { filterB += (noise - filterB) * .014; double hiss = noise - filterB; filter += (hiss - filter) * .30; double tone1 = (Math.Sin(2 * Math.PI * (182 * t + .65 * (1 - Math.Exp(-t * 70)))) + .42 * Math.Sin(2 * Math.PI * 333 * t)) * Math.Exp(-t * 23); e = tone1 * .53 + filter * Math.Exp(-t / (kit == 1 ? .13 : kit == 0 ? .1 : .075)) * (kit == 1 ? 1.3 : 1.1); e = Math.Tanh(e * 1.22); }
                else if (lane == 2) { filterB += (noise - filterB) * .055; double hiss = noise - filterB; filter += (hiss - filter) * .2; double burstEnergy = 0; for (int q = 0; q < 4; q++) { double local = t - q * .0105; if (local >= 0) burstEnergy += Math.Exp(-local * (q == 3 ? 17 : 210)) * (q == 3 ? .62 : .52); } e = filter * burstEnergy * 1.65; }
                else if (lane == 3) { double metal = 0; for (int q = 0; q < 6; q++) { metalPhases[q] += rate[q] * (kit == 1 ? 1.13 : 1) / 192000; metalPhases[q] -= Math.Floor(metalPhases[q]); metal += metalPhases[q] < .5 ? 1 : -1; } double node = metal * .14 + noise * .46; filterB += (node - filterB) * .12; double hpf = node - filterB; filter += (hpf - filter) * .44; e = filter * Math.Exp(-t / (kit == 1 ? .042 : kit == 0 ? .029 : .022)) * 1.35; }
                else if (lane == 4) { e = (Math.Sin(2 * Math.PI * 1670 * t) + .5 * Math.Sin(2 * Math.PI * 2831 * t)) * Math.Exp(-t * 110) * .52 + noise * Math.Exp(-t * 420) * .15; }
                else if (lane == 5) { filterB += (noise - filterB) * .075; double hiss = noise - filterB; filter += (hiss - filter) * .4; double bodyGate = .35 + .65 * Math.Pow(Math.Sin(2 * Math.PI * 87 * t), 2.0), body = filter * bodyGate * (1 - Math.Exp(-t * 360)); e = body * Math.Exp(-t / (kit == 1 ? .092 : kit == 0 ? .075 : .11)) * 2.0; }
                else if (lane == 6) { double bells = 0; for (int q = 0; q < 6; q++) bells += Math.Sin(2 * Math.PI * (2850 + kit * 170) * Jingles[q] * t) * Math.Exp(-t * (9 + q * 2.2)) * .16; filterB += (noise - filterB) * .12; filter += (noise - filterB - filter) * .38; e = bells * .48 + filter * Math.Exp(-t * 30) * .8; }
                else { double strike = (Math.Sin(2 * Math.PI * 1320 * t) + .43 * Math.Sin(2 * Math.PI * 2973 * t)) * Math.Exp(-t * 155) * .6, room = 0; for (int q = 0; q < 5; q++) room += Math.Sin(2 * Math.PI * (640 + q * 473.6 + kit * 33) * t + .6 * Math.Sin(2 * Math.PI * 29 * t)) * Math.Exp(-t * (3.8 + q * .7)) * .15; double chop = Math.Pow(.5 + .5 * Math.Sin(2 * Math.PI * (47 * t - 9 * t * t)), 8); filterB += (noise - filterB) * .025; filter += (noise - filterB - filter) * .30; e = strike + (room * .48 + filter * .7) * chop * Math.Exp(-t * 4.4) * (1 - Math.Exp(-t * 240)); }
                // One-pole DC blocker with pole .9998, then a 0.35 ms linear fade-in and a 12 ms
                // fade-out at the end of the clip, so the clip starts and stops without a click.
                double dc = e - previous + .9998 * previousOutput; previous = e; previousOutput = dc; double env = Math.Min(1, t / .00035) * Math.Min(1, (dur - t) / .012); raw[i] = dc * env;
            }
            // Builds a 97-tap windowed-sinc low-pass with Blackman window weights. The cutoff of
            // .1125 cycles per sample is 21600 Hz at 192000 Hz.
            double[] taps = new double[97]; double tapSum = 0, cutoff = .1125;
            for (int i = 0; i <= 96; i++) {
                double n = i - 48, tap = n == 0 ? 2 * cutoff : Math.Sin(2 * Math.PI * cutoff * n) / (Math.PI * n);
                // tapSum collects the DC gain so the filter output can be divided by it, giving
                // unity gain at DC.
                tap *= .42 - .5 * Math.Cos(2 * Math.PI * i / 96) + .08 * Math.Cos(4 * Math.PI * i / 96); taps[i] = tap; tapSum += tap;
            }
            // Keeps every fourth sample after filtering, so 92160 raw samples become 23040; taps
            // that fall outside the buffer are skipped, as if the signal were zero there.
            float[] low = new float[total / 4]; double peak = 0;
            for (int i = 0; i < low.Length; i++) {
                double sum = 0; int center = i * 4;
                for (int q = 0; q <= 96; q++) { int s = center + q - 48; if (s >= 0 && s < total) sum += raw[s] * taps[q]; }
                low[i] = (float)(sum / tapSum); peak = Math.Max(peak, Math.Abs(low[i]));
            }
            // Normalizes the filtered peak to a lane-specific target; the .01 floor keeps a silent
            // clip from dividing by zero and caps the gain at 100 times the target.
            float gain = (float)((lane == 7 ? .85 : lane == 6 ? .82 : lane == 5 ? .75 : lane == 4 ? .65 : lane == 3 ? .73 : .91) / Math.Max(.01, peak));
            float[] left = new float[low.Length], right = new float[low.Length];
            for (int i = 0; i < low.Length; i++) {
                // For lanes 2, 3 and 5..7, a copy delayed by 47, 173 or 89 samples is added to the
                // left channel and subtracted from the right, which widens the image; the dry part
                // drops to .88.
                float sample = low[i] * gain, delay = lane == 3 ? 47 : lane == 2 ? 173 : lane >= 5 ? 89 : 0, echo = delay > 0 && i >= delay ? low[(int)(i - delay)] * gain * .12f : 0f;
                left[i] = sample * (delay > 0 ? .88f : 1) + echo; right[i] = sample * (delay > 0 ? .88f : 1) - echo;
            }
            return cache[kit, lane] = new Clip { Name = "EXTRA / SYNTH / " + Session.Names[lane], Left = left, Right = right };
            }
        }
    }
    sealed class DrumBus {
        internal static readonly string[] Names = new[] { "Dusty Basement", "Velvet Knock", "Concrete Club", "Purple Room", "Broken Circuit", "Midnight Tape" };
        internal static readonly string[] Descriptions = new[] { "Dunkle Wärme · Körnung · kurzer Raum", "Fester Körper · klare Anschläge · sanfter Glue", "Paralleler Druck · Sättigung · dichter Raum", "80s-Raum · heller Snap · kurze Hallfahne", "Digitale Kanten · dunkles Stereo-Echo", "Weiche Höhen · warme Sättigung · schwebendes Echo" };
        /// <summary>
        /// One row per preset, with eight columns: high-cut frequency in Hz, drive, parallel
        /// compression amount, transient amount, room send, echo send, step-and-hold blend and
        /// output level.
        /// </summary>
        static readonly double[,] Settings = { { 6500, 1.7, .32, -.08, .10, .04, .10, .88 }, { 15000, 1.22, .35, .30, .025, 0, 0, .90 }, { 11500, 2.1, .82, .10, .08, 0, 0, .78 }, { 12500, 1.18, .30, .12, .65, 0, 0, .82 }, { 4800, 2.2, .38, 0, .06, .48, .72, .73 }, { 7200, 1.65, .28, -.10, .09, .22, 0, .85 } };
        sealed class Delay {
            /// <summary>
            /// A ring buffer: Read returns the sample written Data.Length writes ago, so it must be
            /// called before Write at each step. Low holds per-line one-pole filter state.
            /// </summary>
            public readonly double[] Data; public int At; public double Low;
            public Delay(int length) { Data = new double[length]; }
            public double Read() { return Data[At]; }
            public void Write(double value) { Data[At] = value; if (++At == Data.Length) At = 0; }
            public void Clear() { Array.Clear(Data, 0, Data.Length); At = 0; Low = 0; }
        }
        /// <summary>
        /// Left and right room lines use different prime lengths, so the two reverb tails do not
        /// repeat in step.
        /// </summary>
        readonly Delay[] roomL = { new Delay(1423), new Delay(1789), new Delay(2137), new Delay(2551) };
        readonly Delay[] roomR = { new Delay(1499), new Delay(1867), new Delay(2221), new Delay(2683) };
        readonly Delay echoL = new Delay(14407), echoR = new Delay(19211);
        readonly double[] values = new double[9];
        double lowL, lowR, dcL, dcR, previousL, previousR, fast, slow, compEnvelope, mix, holdL, holdR;
        int holdAt, gateAge;
        double lastDetector;
        bool ready;
        internal void Clear() { foreach (Delay line in roomL) line.Clear(); foreach (Delay line in roomR) line.Clear(); echoL.Clear(); echoR.Clear(); lowL = lowR = dcL = dcR = previousL = previousR = fast = slow = compEnvelope = mix = holdL = holdR = 0; holdAt = 0; gateAge = 0; lastDetector = 0; ready = false; }
        static double Room(Delay[] lines, double input) {
            double sum = 0;
            foreach (Delay line in lines) {
                // Each line is a feedback comb: its output is smoothed by a .22 one-pole filter
                // and fed back at .61, with the input added at .22; the four outputs are summed
                // and halved.
                double tone = line.Read(); line.Low += .22 * (tone - line.Low);
                line.Write(input * .22 + line.Low * .61); sum += tone;
            }
            return sum * .5;
        }
        internal void Process(int preset, double targetMix, double inL, double inR, out double deltaL, out double deltaR, double[] recipe = null) {
            // Clamps the preset to 0..5. A recipe array, when given, replaces the preset row and
            // must hold at least nine values; its ninth value is the gate length in seconds, which
            // presets always set to 0.
            preset = Math.Max(0, Math.Min(5, preset));
            for (int parameter = 0; parameter < 9; parameter++) {
                double target = recipe != null ? recipe[parameter] : parameter < 8 ? Settings[preset, parameter] : 0;
                // On the first call after Clear (ready false) parameters jump to their targets;
                // after that each one glides .00052 of the remaining distance per sample.
                values[parameter] = ready ? values[parameter] + .00052 * (target - values[parameter]) : target;
            }
            ready = true; mix += .0015 * (targetMix - mix);
            // A slow running average of the input is subtracted, removing DC before peak detection
            // and saturation.
            dcL += .0013 * (inL - dcL); dcR += .0013 * (inR - dcR);
            double sourceL = inL - dcL, sourceR = inR - dcR;
            double peak = Math.Max(Math.Abs(sourceL), Math.Abs(sourceR));
            // fast rises at .08 and falls at .004 per sample, while slow follows at .001. Their
            // gap marks attacks; for example, fast .5 and slow .1 give 3.08, which is clamped to
            // 1.2, so amount .30 yields a gain of 1.36.
            fast += (peak > fast ? .08 : .004) * (peak - fast); slow += .001 * (peak - slow);
            // Transient designer: fast/slow envelope difference, gently limited.
            double transient = 1 + values[3] * Math.Max(-.4, Math.Min(1.2, (fast - slow) / (slow + .03)));
            // Soft saturation averaged over the midpoint and the current sample.
            double drive = values[1];
            // Dividing by tanh(drive) makes a steady input of 1 come out as exactly 1, so drive
            // changes the curve but not the full-scale level. Drive must not be zero, because
            // tanh(0) is zero.
            double shapedL = (Math.Tanh((previousL + sourceL) * .5 * drive) + Math.Tanh(sourceL * drive)) * .5 / Math.Tanh(drive);
            double shapedR = (Math.Tanh((previousR + sourceR) * .5 * drive) + Math.Tanh(sourceR * drive)) * .5 / Math.Tanh(drive);
            previousL = sourceL; previousR = sourceR;
            double saturatedL = shapedL * transient, saturatedR = shapedR * transient;
            // One-pole high-cut; no FIR, so no added latency.
            double alpha = 1 - Math.Exp(-2 * Math.PI * values[0] / BeatEngine.SampleRate);
            lowL += alpha * (saturatedL - lowL); lowR += alpha * (saturatedR - lowR);
            // Every fifth sample, the filtered value is rounded to steps of 1/48 and held;
            // values[6] blends toward this held value, and 0 leaves the signal unchanged.
            double stepL = lowL, stepR = lowR; if (++holdAt >= 5) { holdAt = 0; holdL = Math.Round(stepL * 48) / 48; holdR = Math.Round(stepR * 48) / 48; } stepL += (holdL - stepL) * values[6]; stepR += (holdR - stepR) * values[6];
            double level = Math.Max(Math.Abs(stepL), Math.Abs(stepR));
            compEnvelope += (level > compEnvelope ? .0021 : .00017) * (level - compEnvelope);
            // Above a .13 envelope the gain falls as (.13 / envelope)^.72; an envelope of .26
            // gives about .61.
            double compressedGain = compEnvelope > .13 ? Math.Pow(.13 / compEnvelope, .72) : 1;
            // Parallel blend with 1.5x makeup on the compressed part: with wet .82 and no gain
            // reduction the factor is 1.41.
            double wet = values[2]; stepL *= 1 - wet + wet * compressedGain * 1.5; stepR *= 1 - wet + wet * compressedGain * 1.5;
            // A hit is a level above .06 that is at least 8% higher than the previous sample's
            // level; it restarts gateAge, which otherwise counts up to a cap of 480000.
            if (level > .06 && level > lastDetector * 1.08) gateAge = 0; else if (gateAge < 480000) gateAge++;
            lastDetector = level;
            // With a gate time set, the room stays fully open until gateAge passes gate time ×
            // sample rate − 720, then fades out over 720 samples; with no gate time it stays open.
            double gateOpen = values[8] > .001 ? Math.Max(0, Math.Min(1, (values[8] * BeatEngine.SampleRate - gateAge) / 720)) : 1;
            double roomLeft = Room(roomL, stepL) * gateOpen, roomRight = Room(roomR, stepR) * gateOpen;
            double tapLeft = echoL.Read(), tapRight = echoR.Read();
            // echoL.Low is updated before echoR.Write reads it, so each side's echo feeds the
            // other one through a .14 low-pass at .34 gain, a ping-pong feedback.
            echoL.Low += .14 * (tapLeft - echoL.Low); echoR.Low += .14 * (tapRight - echoR.Low);
            echoL.Write(stepL * .40 + echoR.Low * .34);
            echoR.Write(stepR * .40 + echoL.Low * .34);
            double wetLeft = (stepL + values[4] * roomLeft + values[5] * tapLeft) * values[7],
                   wetRight = (stepR + values[4] * roomRight + values[5] * tapRight) * values[7];
            // Returns the change to add to the dry input, scaled by the smoothed mix, so a mix of
            // 0 leaves the input unchanged.
            deltaL = mix * (wetLeft - inL); deltaR = mix * (wetRight - inR);
        }
    }
}
