/*
 * Turns a library beat into a mixer setup. The beat's position in BeatLibrary.All selects a row of
 * Recipes. From that row plus the beat's category and title, Apply builds the session's nine-value
 * FxRecipe, FxMix, effect label and per-lane volumes and effect flags.
 */
using System;

namespace VeldeRel {
    internal static class SongMixes {
        /// <summary>
        /// One eight-column row per beat, in BeatLibrary.All order. Apply uses column 0 as FxMix,
        /// copies columns 1, 2, 3, 4 and 7 into recipe slots 1, 2, 4, 5 and 8, and uses columns 5
        /// and 6 as volume factors for lanes 3 and 1.
        /// </summary>
        private static readonly double[,] Recipes = {
            { .48, 1.25, .35, .20, .05, .75, 1.05, 0 }, { .32, 1.20, .22, .10, .03, .70, .93, 0 },
            { .48, 1.55, .38, .22, .03, .65, 1.08, .18 }, { .36, 1.45, .32, .08, 0, .62, .95, 0 },
            { .46, 1.45, .38, .22, .02, .72, 1.06, .19 }, { .40, 1.20, .30, .16, .02, .72, 1.02, 0 },
            { .40, 1.40, .30, .18, .05, .65, .98, 0 }, { .42, 1.35, .30, .22, .01, .68, 1.02, 0 },
            { .52, 1.25, .30, .36, .04, .63, 1.08, .18 }, { .36, 1.25, .28, .14, .06, .63, .97, 0 },
            { .42, 1.50, .34, .12, .02, .72, 1.04, 0 }, { .38, 1.35, .30, .08, .02, .70, 1.03, 0 },
            { .48, 1.75, .48, .10, 0, .56, 1.12, 0 }, { .44, 1.65, .45, .20, .01, .62, 1.08, 0 },
            { .42, 1.35, .35, .16, .03, .70, 1.04, 0 }, { .46, 1.65, .38, .09, .02, .66, 1.02, 0 },
            { .40, 1.40, .32, .10, .04, .56, .97, 0 }, { .50, 1.85, .38, .14, .07, .54, 1.02, 0 },
            { .40, 1.50, .36, .16, 0, .68, 1.06, 0 }, { .36, 1.40, .30, .12, 0, .65, .98, 0 },
            { .34, 1.25, .30, .08, 0, .65, 1.02, 0 }, { .36, 1.40, .32, .12, .01, .62, .98, 0 },
            { .32, 1.30, .26, .08, 0, .60, 1.0, 0 }, { .30, 1.20, .28, .10, 0, .66, .96, 0 },
            { .32, 1.25, .28, .12, 0, .64, 1.0, 0 }, { .34, 1.30, .30, .15, 0, .68, .98, 0 },
            { .34, 1.25, .30, .14, .01, .62, 1.0, 0 }, { .28, 1.20, .26, .08, 0, .64, .98, 0 },
            { .42, 1.65, .62, .08, 0, .66, 1.02, 0 }, { .44, 1.60, .58, .12, .02, .64, 1.02, 0 },
            { .44, 1.20, .25, .30, .01, .64, 1.08, 0 }, { .62, 1.45, .48, .65, .04, .50, 1.10, 0 },
            { .32, 1.30, .30, .12, 0, .60, .98, 0 }, { .65, 1.75, .64, .80, .22, .58, 1.13, 0 },
            { .34, 1.35, .36, .14, 0, .60, 1.05, 0 }, { .48, 1.70, .48, .30, 0, .58, 1.12, 0 },
            { .38, 1.65, .42, .16, 0, .55, 1.07, 0 }, { .38, 1.35, .32, .18, .03, .50, .98, 0 },
            { .48, 1.30, .42, .34, .10, .53, 1.08, 0 }, { .70, 1.55, .54, .92, .02, .50, 1.16, .22 }
        };

        internal static void Apply(SongBeat beat, Session s) {
            int i = Array.IndexOf(BeatLibrary.All, beat);
            // A beat not found in BeatLibrary.All uses row 0.
            if (i < 0) i = 0;
            double cutoff = beat.Category == "Hip-Hop / Breaks" ? 7800 : beat.Category == "Funk / Disco" ? 12500 : 11000;
            s.FxRecipe = new[] { cutoff, Recipes[i, 1], Recipes[i, 2], beat.Category == "Rock / Pop" ? .13 : .05, Recipes[i, 3], Recipes[i, 4], 0, .86, Recipes[i, 7] };
            s.FxMix = Recipes[i, 0];
            s.FxLabel = beat.Title + " · Song Mix";
            for (int n = 0; n < Session.Names.Length; n++) {
                Lane lane = s.Lanes[n];
                lane.Volume = Drums.DefaultVolume(s.Kit, n);
                // Lane 0 never gets effects, and lane 3 loses them when column 3 is at least .30.
                // Row 31 (.65), for example, turns lane 3's effects off, and the lines below then
                // set lane 3 to .50 and lane 1 to 1.10 of their defaults.
                lane.Fx = n != 0 && !(n == 3 && Recipes[i, 3] >= .30);
            }
            s.Lanes[3].Volume *= Recipes[i, 5];
            s.Lanes[1].Volume *= Recipes[i, 6];
            // Lanes 2, 5 and 6 are always lowered. One beat title scales lane 2 again, giving .78
            // × .80 = .624 of its default volume.
            s.Lanes[2].Volume *= .78; s.Lanes[5].Volume *= .75; s.Lanes[6].Volume *= .75;
            if (beat.Title == "We Will Rock You") s.Lanes[2].Volume *= .80;
        }
    }
}
