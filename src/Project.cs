/*
 * Holds the in-memory song model: stereo sample clips, eight drum lanes and the session with
 * tempo, swing, energy and effect settings. Session.Copy gives the audio engine its own lanes and
 * step arrays while the clips stay shared. Cycle computes how many ticks pass before every lane
 * lines up again. ProjectData and LaneData are the data-contract shapes for saving, and they store
 * a clip by name only.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace VeldeRel {
    internal sealed class Clip {
        public string Name; public float[] Left, Right;
        /// <summary>
        /// Frame count, taken from the left channel.
        /// </summary>
        public int Count { get { return Left.Length; } }
    }
    internal sealed class Lane {
        public string Name;
        /// <summary>
        /// 64 step slots, 16 per page, addressed by page × 16 + step. A value of 0 means no hit,
        /// and any other value is the velocity.
        /// </summary>
        public int Length = 16; public Clip Clip; public bool Factory = true, Mute, Solo, Fx = true; public int[] Steps = new int[64]; public double Volume = .8, Pan;
        /// <summary>
        /// Start and End bound the played frame range of the clip. Pitch is in semitones.
        /// </summary>
        public int Note, Start, End; public double Pitch;
        /// <summary>
        /// Steps is cloned so edits do not leak between copies; Clip stays shared.
        /// </summary>
        public Lane Copy() { var copy = (Lane)MemberwiseClone(); copy.Steps = (int[])Steps.Clone(); return copy; }
    }
    internal sealed class Session {
        public static readonly string[] Names = { "KICK", "SNARE", "CLAP", "HI-HAT", "CLICK", "SHAKER", "TAMBOURINE", "VIBRASLAP" };
        public static readonly string[] Kits = { "TR-808 / ORIGINAL", "TR-808 / LONG", "TR-808 / TIGHT", "LINNDRUM / LM-2", "OBERHEIM / DMX" };
        public int Kit, Pages = 1; public string Title = "Midnight Circuit";
        public double EffectiveBpm { get { return Bpm * Rate; } }
        /// <summary>
        /// Rate scales the tempo: Bpm 120 with Rate 1.5 plays at 180.
        /// </summary>
        public double Bpm = 120, Rate = 1, Swing = .12, Dilla, Volume = .25, Energy = .5; public bool GhostWriter = false, Loop = true;
        public double FxMix = 0; public int FxPreset; public bool FxBypass = false;
        public double[] FxRecipe; public string FxLabel;
        public Lane[] Lanes;

        public Session() {
            // Each lane gets a fixed note number in the order of Names.
            Lanes = Names.Select((n, i) => new Lane { Name = n, Note = new[] { 36, 38, 39, 42, 37, 82, 54, 58 }[i] }).ToArray();
                // The default session starts from groove 0, then shortens every lane to 8 steps
                // and adds a clap on step 4.
                LoadKit(0); Groove(0);
                foreach (var lane in Lanes) lane.Length = 8;
                Lanes[2].Steps[4] = 70;
        }
        /// <summary>
        /// Least common multiple of every lane's length × pages. Variation 1 has lengths 13, 16, 7
        /// and 5 on one page, giving 7280 ticks.
        /// </summary>
        public static int Cycle(Session session) {
            int cycle = 1;
            foreach (var lane in session.Lanes) {
                int a = cycle, b = lane.Length * session.Pages;
                // Euclid's algorithm leaves the greatest common divisor in a.
                while (b != 0) { int t = a % b; a = b; b = t; }
                cycle = cycle / a * (lane.Length * session.Pages);
            }
            return cycle;
        }
        public Session Copy() { var copy = (Session)MemberwiseClone(); copy.Lanes = Lanes.Select(l => l.Copy()).ToArray(); copy.FxRecipe = FxRecipe == null ? null : (double[])FxRecipe.Clone(); return copy; }
        /// <summary>
        /// Out-of-range kits are clamped. Only factory lanes get new clips, so user clips are kept.
        /// </summary>
        public void LoadKit(int kit) { Kit = Math.Max(0, Math.Min(Kits.Length - 1, kit)); for (int i = 0; i < Names.Length; i++) if (Lanes[i].Factory) ResetClip(i); }
        /// <summary>
        /// Replaces the trim with the whole clip and restores the kit's default volume for that
        /// lane.
        /// </summary>
        public void ResetClip(int i) { var l = Lanes[i]; l.Clip = Drums.Create(i, Kit); l.Start = 0; l.End = l.Clip.Count; l.Factory = true; l.Volume = Drums.DefaultVolume(Kit, i); }
        public void Groove(int variation) {
            Pages = 1;
            foreach (var lane in Lanes) { Array.Clear(lane.Steps, 0, 64); lane.Length = 16; }
            // Kick notes on multiples of 4 are accented at 115; the others get 86.
            foreach (int i in variation == 0 ? new[] { 0, 4, 8, 10 } : new[] { 0, 3, 6, 10, 14 }) Lanes[0].Steps[i] = i % 4 == 0 ? 115 : 86;
            Lanes[1].Steps[4] = 110; Lanes[1].Steps[12] = 118; Lanes[2].Steps[12] = 83;
            for (int i = 0; i < 16; i += 2) Lanes[3].Steps[i] = i % 4 == 0 ? 92 : 65;
            foreach (int i in new[] { 3, 7, 11, 15 }) Lanes[5].Steps[i] = 68; Lanes[6].Steps[6] = 70; Lanes[6].Steps[14] = 78; Lanes[7].Steps[0] = 48;
            // Variation 1 mixes lengths 13, 7 and 5 against 16, so the lanes drift apart and
            // realign only after Cycle ticks.
            if (variation == 1) { Lanes[3].Length = 7; Lanes[4].Length = 5; Lanes[4].Steps[0] = 72; Lanes[4].Steps[3] = 45; Lanes[0].Length = 13; }
        }
    }

    [DataContract]
    internal sealed class ProjectData {
        /// <summary>
        /// Energy and, in LaneData, Fx are nullable, so a missing value can be told apart from a
        /// stored default.
        /// </summary>
        [DataMember] public string Title; [DataMember] public int Kit, Pages; [DataMember] public double? Energy; [DataMember] public bool GhostWriter, Loop; [DataMember] public double Rate, Dilla;
        [DataMember] public double FxMix; [DataMember] public int FxPreset; [DataMember] public bool FxBypass; [DataMember] public double[] FxRecipe; [DataMember] public string FxLabel;
        [DataMember] public double Bpm, Swing, Volume; [DataMember] public int Version = 2; [DataMember] public LaneData[] Lanes;
    }
    [DataContract]
    internal sealed class LaneData {
        [DataMember] public int Length, Note, Start, End; [DataMember] public bool Factory, Mute, Solo; [DataMember] public bool? Fx; [DataMember] public double Volume, Pan, Pitch;
        /// <summary>
        /// A clip is saved by name and not by samples.
        /// </summary>
        [DataMember] public int[] Steps; [DataMember] public string ClipName;
    }
}
