/*
 * Builds four guided demo sessions, each pairing a library beat with a short lesson text and then
 * reshaping that beat's settings and step patterns to demonstrate one idea. Create loads the beat
 * named by the example's Beat value through BeatLibrary.Apply and overrides the title. It then
 * applies a block of edits chosen by the example's position in Examples, so reordering the array
 * changes which edits each example receives.
 */
using System;

namespace VeldeRel {
    internal sealed class ProductionExample {
        /// <summary>
        /// Lesson holds three newline-separated lines of text; Beat is an index into
        /// BeatLibrary.All.
        /// </summary>
        public string Title, Subtitle, Lesson;
        public int Beat;
    }

    internal static class ProductionLab {
        internal static readonly ProductionExample[] Examples = {
            new ProductionExample { Title = "Pocket School", Subtitle = "Timing + Ghost Notes", Beat = 15,
                Lesson = "HÖREN: Die Hauptakzente bleiben stabil, leise Snare-Schläge füllen die Lücken.\n"
                    + "TESTEN: DILLA zwischen 0 und 45 % bewegen und GHOST WRITER vergleichen.\n"
                    + "LERNEN: Lockerer Groove entsteht durch Unterschiede zwischen den Instrumenten." },
            new ProductionExample { Title = "Rap Architecture", Subtitle = "Kontrast + gezielte Pause", Beat = 13,
                Lesson = "HÖREN: A ist sparsam, B dichter, C unterbricht den Groove, D führt zurück.\n"
                    + "TESTEN: Vier Seiten laufen lassen; mit ENERGY die Zwischenbewegung verändern.\n"
                    + "LERNEN: Eine Pause kann mehr Spannung erzeugen als ein weiterer Schlag." },
            new ProductionExample { Title = "After Hours", Subtitle = "Wenige Schläge + dunkler Raum", Beat = 16,
                Lesson = "HÖREN: Kick und Snare lassen viel Platz; nur die übrigen Drums tragen das dunkle Echo.\n"
                    + "TESTEN: FX an der Snare sowie BYPASS vergleichen.\n"
                    + "LERNEN: Tiefe wirkt durch Platz und Klangkontrast. Dieses Beispiel enthält noch keine gestimmte Basslinie." },
            new ProductionExample { Title = "Club Mechanics", Subtitle = "Gerade Kick + bewegte Oberfläche", Beat = 28,
                Lesson = "HÖREN: Die Viertel-Kick bleibt stehen, während Hats und Percussion auf ENERGY reagieren.\n"
                    + "TESTEN: ENERGY langsam von 15 auf 95 % fahren.\n"
                    + "LERNEN: Dichte und Energie lassen sich entwickeln, ohne den Grundpuls auszutauschen." }
        };

        /// <summary>
        /// Any index outside 0-3 throws IndexOutOfRangeException at the Examples lookup before
        /// anything is built. The edits below write steps up to 63, so every lane's step array
        /// needs at least 64 entries.
        /// </summary>
        internal static Session Create(int index, Session current) {
            ProductionExample example = Examples[index];
            Session session = BeatLibrary.Apply(BeatLibrary.All[example.Beat], current, true);
            session.Title = example.Title;
            if (index == 0) {
                session.Dilla = .38; session.GhostWriter = true; session.FxPreset = 0; session.FxRecipe = null; session.FxLabel = null; session.FxMix = .28;
            } else if (index == 1) {
                // Builds four pages from the beat's two. Page A (steps 0-15) is copied to C
                // (32-47) and page B (16-31) to D (48-63). Clearing the first 12 steps of C then
                // leaves only its last four steps (44-47).
                session.Pages = 4;
                foreach (Lane lane in session.Lanes) {
                    Array.Copy(lane.Steps, 0, lane.Steps, 32, 16);
                    Array.Copy(lane.Steps, 16, lane.Steps, 48, 16);
                    Array.Clear(lane.Steps, 32, 12);
                }
                // Sets every odd step of page B (17, 19, ... 31) in lane 3 to value 52 and leaves
                // the even steps as the beat set them.
                for (int offbeat = 1; offbeat < 16; offbeat += 2) session.Lanes[3].Steps[16 + offbeat] = 52;
                session.Lanes[1].Steps[46] = 90;
            } else if (index == 2) {
                session.Bpm = 88; session.FxPreset = 5;
                session.FxRecipe = new double[] { 5200, 1.4, .3, -.08, .2, .45, 0, .85, 0 };
                session.FxLabel = "After Hours · dunkles Echo"; session.FxMix = .55;
                // Rewrites lane 3 on the first two pages only, as hits with value 64 at steps 0,
                // 6, 10 and 14; on page 1 that is steps 16, 22, 26 and 30. Steps 32-63 keep
                // whatever Apply left there.
                for (int page = 0; page < 2; page++) {
                    Array.Clear(session.Lanes[3].Steps, page * 16, 16);
                    foreach (int step in new[] { 0, 6, 10, 14 }) session.Lanes[3].Steps[page * 16 + step] = 64;
                }
                session.Lanes[3].Volume *= .75;
            } else if (index == 3) {
                session.Energy = .65; session.FxPreset = 2; session.FxRecipe = null; session.FxLabel = null; session.FxMix = .35;
            }
            return session;
        }
    }
}
