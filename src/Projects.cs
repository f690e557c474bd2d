/*
 * Stores and restores a session as a zip archive holding one project.json with all settings and
 * lane data, plus one WAV entry per lane named audio/<index>.wav. Save and Load must agree on
 * these entry names and on lane order, because lanes are matched to audio entries by index alone.
 * Load checks each field, rejects structurally wrong files with InvalidDataException and clamps
 * numeric values into fixed ranges through Limit.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;

namespace VeldeRel {
    internal static class Projects {
        public static void Save(string path, Session session) {
            // Writes to a uniquely named sibling file and swaps it into place only after the
            // archive is complete, so a failure while writing leaves any existing file at path as
            // it was. The finally block removes the partial file in that case.
            string temporaryPath = path + ".writing-" + Guid.NewGuid().ToString("N");
            try {
                using (FileStream output = File.Create(temporaryPath))
                using (var archive = new ZipArchive(output, ZipArchiveMode.Create)) {
                    // Step arrays are cloned so the serialized data does not share arrays with the
                    // live session.
                    var data = new ProjectData {
                        Title = session.Title, Pages = session.Pages, Energy = session.Energy, GhostWriter = session.GhostWriter,
                        Loop = session.Loop, Rate = session.Rate, Dilla = session.Dilla, FxMix = session.FxMix, FxPreset = session.FxPreset,
                        FxBypass = session.FxBypass, FxRecipe = session.FxRecipe, FxLabel = session.FxLabel,
                        Kit = session.Kit, Bpm = session.Bpm, Swing = session.Swing, Volume = session.Volume,
                        Lanes = session.Lanes.Select(l => new LaneData {
                            Length = l.Length, Note = l.Note, Start = l.Start, End = l.End, Factory = l.Factory,
                            Mute = l.Mute, Solo = l.Solo, Fx = l.Fx, Volume = l.Volume, Pan = l.Pan, Pitch = l.Pitch,
                            Steps = (int[])l.Steps.Clone(), ClipName = l.Clip.Name }).ToArray()
                    };
                    using (Stream stream = archive.CreateEntry("project.json").Open())
                        new DataContractJsonSerializer(typeof(ProjectData)).WriteObject(stream, data);
                    for (int i = 0; i < Session.Names.Length; i++)
                        using (Stream stream = archive.CreateEntry("audio/" + i + ".wav", CompressionLevel.Fastest).Open())
                            WaveFiles.Write(stream, session.Lanes[i].Clip, 32);
                }
                // File.Replace needs an existing destination, so a new path uses File.Move
                // instead.
                if (File.Exists(path)) File.Replace(temporaryPath, path, null);
                else File.Move(temporaryPath, path);
            } finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
        }

        public static Session Load(string path) {
            using (FileStream input = File.OpenRead(path))
            using (var archive = new ZipArchive(input, ZipArchiveMode.Read)) {
                ZipArchiveEntry projectEntry = archive.GetEntry("project.json");
                // Length is the entry's recorded uncompressed size, so this 64 KiB cap applies
                // before the JSON is decompressed.
                if (projectEntry == null || projectEntry.Length > 65536)
                    throw new InvalidDataException("Keine gültige Beat-Lab-Datei.");
                ProjectData data;
                using (Stream stream = projectEntry.Open())
                    data = (ProjectData)new DataContractJsonSerializer(typeof(ProjectData)).ReadObject(stream);
                if (data == null || (data.Version != 1 && data.Version != 2) || data.Lanes == null || data.Lanes.Length != Session.Names.Length)
                    throw new InvalidDataException("Unbekannte Projektversion.");
                // Out-of-range values are clamped rather than rejected; for example, Bpm 300
                // becomes 260 and Kit -2 becomes 0. A missing Energy defaults to .5, and Pages or
                // Rate values outside their allowed sets fall back to 1.
                var session = new Session {
                    Energy = Limit(data.Energy ?? .5, 0, 1), GhostWriter = data.GhostWriter,
                    Pages = data.Pages == 2 || data.Pages == 4 ? data.Pages : 1,
                    FxMix = Limit(data.FxMix, 0, 1), FxPreset = Math.Max(0, Math.Min(5, data.FxPreset)), FxBypass = data.FxBypass,
                    Dilla = Limit(data.Dilla, 0, 1), Rate = data.Rate == .5 || data.Rate == 2 ? data.Rate : 1,
                    Loop = data.Loop, Bpm = Limit(data.Bpm, 30, 260), Swing = Limit(data.Swing, 0, .6), Volume = Limit(data.Volume, 0, 1),
                    Kit = Math.Max(0, Math.Min(Session.Kits.Length - 1, data.Kit))
                };
                if (data.FxRecipe != null) {
                    // Each of the nine recipe values is clamped to the lo/hi pair at its own
                    // position. With no stored recipe, FxRecipe and FxLabel keep the values the
                    // new Session gives them.
                    if (data.FxRecipe.Length != 9) throw new InvalidDataException("Ungültiges Effekt-Rezept.");
                    double[] lo = { 1000, 1, 0, -.3, 0, 0, 0, .3, 0 }, hi = { 20000, 4, 1, .6, 1, 1, 1, 1.3, .5 };
                    session.FxRecipe = data.FxRecipe.Select((v, n) => Limit(v, lo[n], hi[n])).ToArray();
                    session.FxLabel = data.FxLabel == null ? "Song Mix" : data.FxLabel.Substring(0, Math.Min(80, data.FxLabel.Length));
                }
                session.Title = string.IsNullOrWhiteSpace(data.Title) ? "Grid Lab" : data.Title.Substring(0, Math.Min(80, data.Title.Length));
                for (int i = 0; i < Session.Names.Length; i++) {
                    LaneData saved = data.Lanes[i];
                    // Patterns may have 16 or 64 steps. A 16-step pattern fills steps 0-15 of the
                    // 64-step array built below and leaves the rest at zero.
                    if (saved == null || saved.Steps == null || (saved.Steps.Length != 16 && saved.Steps.Length != 64))
                        throw new InvalidDataException("Ungültiges Pattern.");
                    ZipArchiveEntry entry = archive.GetEntry("audio/" + i + ".wav");
                    if (entry == null || entry.Length > 24000000) throw new InvalidDataException("Fehlendes oder zu großes Sample.");
                    Clip clip;
                    using (Stream stream = entry.Open())
                    using (var memory = new MemoryStream()) { stream.CopyTo(memory); memory.Position = 0; clip = WaveFiles.Read(memory); }
                    Lane lane = session.Lanes[i];
                    lane.Clip = clip; lane.Clip.Name = string.IsNullOrWhiteSpace(saved.ClipName) ? "Sample" : saved.ClipName.Substring(0, Math.Min(100, saved.ClipName.Length));
                    lane.Factory = saved.Factory; lane.Length = Math.Max(3, Math.Min(16, saved.Length));
                    lane.Note = Math.Max(0, Math.Min(127, saved.Note));
                    lane.Volume = Limit(saved.Volume, 0, 1.5); lane.Pan = Limit(saved.Pan, -1, 1); lane.Pitch = Limit(saved.Pitch, -24, 24);
                    lane.Mute = saved.Mute; lane.Solo = saved.Solo; lane.Fx = saved.Fx ?? true;
                    // Start and End are clamped to the loaded clip, with End kept at least one
                    // past Start. With a 1000-sample clip, a saved Start of 1200 and End of 500
                    // become 999 and 1000.
                    lane.Start = Math.Max(0, Math.Min(clip.Count - 1, saved.Start));
                    lane.End = Math.Max(lane.Start + 1, Math.Min(clip.Count, saved.End));
                    lane.Steps = new int[64];
                    for (int n = 0; n < saved.Steps.Length; n++) lane.Steps[n] = Math.Max(0, Math.Min(127, saved.Steps[n]));
                    // Factory lanes whose restored name starts with one of these three prefixes
                    // are passed to ResetClip and do not keep the audio just read.
                    if (lane.Factory && (clip.Name.StartsWith("NEON /") || clip.Name.StartsWith("CHROME /") || clip.Name.StartsWith("VELVET /")))
                        session.ResetClip(i);
                }
                return session;
            }
        }

        /// <summary>
        /// Throws on NaN or infinity, since a NaN would pass through Math.Max/Min unchanged. Finite
        /// values are clamped; for example, Limit(-3, 0, 1) returns 0.
        /// </summary>
        private static double Limit(double v, double min, double max) {
            if (double.IsNaN(v) || double.IsInfinity(v)) throw new InvalidDataException("Ungültiger Wert.");
            return Math.Max(min, Math.Min(max, v));
        }
    }
}
