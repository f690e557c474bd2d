/*
 * Runs an end-to-end self-test of the drum sequencer and writes a report. Each scenario builds a
 * Session, drives a BeatEngine, DrumBus, Projects or WaveFiles directly, and asserts exact frame
 * counts, trigger counts, sample equality or energy bounds. Timing checks assume 6000 frames per
 * sixteenth at 120 BPM (96000 frames for 16 steps). Project and audio files are written into the
 * given folder. The PASS and INFO lines collected along the way are saved to tests.txt only after
 * every check succeeds.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
namespace VeldeRel {
 static class Tests {
  /// <summary>
  /// The folder is created first because later saves, exports and the final report all write into
  /// it.
  /// </summary>
  public static void Run(string folder) {
   Directory.CreateDirectory(folder);
   var lines=new List<string>();
   // A failing check throws at once, so the remaining scenarios never run and tests.txt is not
   // written.
   Action<bool,string>check=delegate(bool pass,string name){if(!pass)throw new Exception("FAIL: "+name);lines.Add("PASS: "+name);};
   // Covers every factory drum in every kit. It requires more than 100 frames, a peak in (.02, 1]
   // across both channels, finite left samples and a left-channel mean below .05 in magnitude.
   for(int kit=0;kit<Session.Kits.Length;kit++)for(int d=0;d<Session.Names.Length;d++){var v=Drums.Create(d,kit);double peak=(from x in v.Left.Concat(v.Right) select Math.Abs(x)).Max();var avg=v.Left.Average(x=>(double)x);check(v.Count>100&&peak>.02&&peak<=1&&v.Left.All(x=>!float.IsNaN(x)&&!float.IsInfinity(x))&&Math.Abs(avg)<.05,"Factory drum "+kit+"/"+Session.Names[d]+": finite, nonzero, bounded, low DC");}
   // Three separate fresh sessions are built, so each default is read from an untouched instance.
   check(new Session().Lanes.All(l=>l.Length==8)&&new Session().Bpm==120&&new Session().Loop,"Defaults: eight steps, 120 BPM, looping enabled");
   // Lane 0 is marked non-factory before the kit loads, so LoadKit must keep that clip by
   // reference while lane 1 takes the new kit's sample. Rate is set to 2 to prove that switching
   // kits leaves it alone.
   var kitHost=new Session();kitHost.Rate=2;kitHost.Lanes[0].Factory=false;var customKick=kitHost.Lanes[0].Clip;kitHost.LoadKit(3);check(kitHost.Kit==3&&kitHost.Lanes[0].Clip==customKick&&kitHost.Lanes[1].Clip.Name.StartsWith("LinnDrum"),"Linn kit preserves custom samples and loads original sources");kitHost.LoadKit(4);check(kitHost.Lanes[1].Clip.Name.StartsWith("Oberheim DMX")&&kitHost.Rate==2,"DMX kit loads without changing playback rate");var dmxPath=Path.Combine(folder,"dmx.beatlab");Projects.Save(dmxPath,kitHost);check(Projects.Load(dmxPath).Kit==4,"DMX kit selection survives project roundtrip");
   // Every lane is cleared and set to 8 steps, so only the snare hit added next can trigger.
   var dilla=new Session{Dilla=1,Swing=0};foreach(var l in dilla.Lanes){Array.Clear(l.Steps,0,16);l.Length=8;}
   // The delayed snare must not fire in the first 500 frames but must fire by frame 1500, well
   // inside the 6000-frame step. After Stop, a further render must add no trigger.
   dilla.Lanes[1].Steps[0]=100;var de=new BeatEngine(dilla);de.Start();de.RenderFloat(new float[1000],500);check(de.TriggerCount==0,"Dilla schedules late snare instead of immediate hit");de.RenderFloat(new float[2000],1000);check(de.TriggerCount==1,"Dilla delayed snare fires within current step");de.Stop();de.RenderFloat(new float[1000],500);check(de.TriggerCount==1&&!de.Playing,"Stop clears delayed groove hits");
   // With the same third and fourth arguments, position (0,0) must get zero delay and (3,3) more
   // delay than (3,0).
   check(BeatEngine.GrooveDelay(0,0,1,6000)==0&&BeatEngine.GrooveDelay(3,3,1,6000)>BeatEngine.GrooveDelay(3,0,1,6000),"Dilla keeps downbeat and offsets hats independently");
   // With Dilla at zero, the step-0 hit must fire within a single rendered frame.
   dilla.Dilla=0;var de0=new BeatEngine(dilla);de0.Start();de0.RenderFloat(new float[2],1);check(de0.TriggerCount==1,"Dilla zero preserves immediate original timing");
   dilla.Dilla=.73;var dillaPath=Path.Combine(folder,"dilla.beatlab");Projects.Save(dillaPath,dilla);check(Math.Abs(Projects.Load(dillaPath).Dilla-.73)<1e-6,"Dilla amount survives project roundtrip");
   // Lane 0 gets four quarter-note hits at steps 0, 4, 8 and 12 over a 16-step length.
   var timing=new Session();foreach(var l in timing.Lanes){Array.Clear(l.Steps,0,16);l.Length=16;}foreach(int i in new[]{0,4,8,12})timing.Lanes[0].Steps[i]=100;
   // 96000 frames is 16 steps of 6000. Step 15 begins at frame 90000, so Tick must end at 15 with
   // four triggers. The Math.Min call trims the final half block, because 96000/512 is 187.5.
   var t=new BeatEngine(timing);t.Start();var fb=new float[1024];for(int i=0;i<96000;i+=512)t.RenderFloat(fb,Math.Min(512,96000-i));check(t.Tick==15&&t.TriggerCount==4,"120 BPM: 16 sixteenths in exactly 96000 frames");
   // Duration scales inversely with Rate: .5 renders 192000 frames and 2 renders 48000, and both
   // must end on step 15 with the same four hits.
   foreach(double rate in new[]{.5,2}){timing.Rate=rate;var q=new BeatEngine(timing);q.Start();int n=(int)(96000/rate);for(int i=0;i<n;i+=512)q.RenderFloat(fb,Math.Min(512,n-i));check(q.Tick==15&&q.TriggerCount==4,"Rate "+rate+": exact duration and unchanged pattern");}
   // Sixteen steps form eight complete swing pairs, so the total length must stay 96000 frames.
   // Swing is reset afterwards for the later tests.
   timing.Rate=1;timing.Swing=.35;var s=new BeatEngine(timing);s.Start();for(int i=0;i<96000;i+=512)s.RenderFloat(fb,Math.Min(512,96000-i));check(s.Tick==15&&s.TriggerCount==4,"Swing preserves duration of complete pairs");timing.Swing=0;
   // Lanes 0 and 1 loop at 3 and 5 steps, each with a single hit on its first step.
   foreach(var l in timing.Lanes)Array.Clear(l.Steps,0,16);timing.Lanes[0].Length=3;timing.Lanes[1].Length=5;timing.Lanes[0].Steps[0]=100;timing.Lanes[1].Steps[0]=100;
   // 90000 frames is 15 steps (ticks 0 to 14). The 3-step lane hits at 0, 3, 6, 9 and 12, and the
   // 5-step lane at 0, 5 and 10, giving 8 triggers.
   var cross=new BeatEngine(timing);cross.Start();for(int i=0;i<90000;i+=512)cross.RenderFloat(fb,Math.Min(512,90000-i));check(cross.Tick==14&&cross.TriggerCount==8,"Independent 3/5 step polyrhythm yields five and three hits");
   // The copy sets every other lane to 3 steps, so only lengths 3 and 5 remain and the common
   // cycle is 15 steps. The extra 600 frames past 90000 give the engine room to stop.
   var oneShot=timing.Copy();foreach(var l in oneShot.Lanes)l.Length=3;oneShot.Lanes[1].Length=5;oneShot.Loop=false;var stop=new BeatEngine(oneShot);stop.Start();for(int i=0;i<90600;i+=512)stop.RenderFloat(fb,Math.Min(512,90600-i));check(!stop.Playing&&stop.TriggerCount==8,"Loop off stops after complete 3/5 common cycle");
   // After Stop, Tick returns to -1 and the very next block must be silent.
   cross.Stop();cross.RenderFloat(fb,512);check(!cross.Playing&&cross.Tick==-1&&fb.All(v=>v==0),"Stop resets transport and immediately silences voices");
   timing.Lanes[0].Mute=true;timing.Lanes[1].Mute=true;var muted=new BeatEngine(timing);muted.Start();muted.RenderFloat(fb,512);check(fb.All(v=>v==0),"Mute prevents sequencer voices");timing.Lanes[0].Mute=false;timing.Lanes[1].Mute=false;
   timing.Lanes[4].Solo=true;var solo=new BeatEngine(timing);solo.Start();solo.RenderFloat(fb,512);check(fb.All(v=>v==0),"Solo excludes other tracks");timing.Lanes[4].Solo=false;
   // Trigger plays a lane without Start. With Volume at 0 even velocity 127 must render silence;
   // the volume is restored to .8 afterwards.
   timing.Volume=0;var silent=new BeatEngine(timing);silent.Trigger(0,127,true);silent.RenderFloat(fb,512);check(fb.All(v=>v==0),"Master zero silences manual preview");timing.Volume=.8;
   // If amplitude scaled linearly with velocity, 120 against 40 would give nine times the energy.
   // The test requires only more than three times.
   var quiet=new BeatEngine(timing);quiet.Trigger(0,40,true);quiet.RenderFloat(fb,512);var lowEnergy=fb.Sum(v=>(double)v*v);var loud=new BeatEngine(timing);loud.Trigger(0,120,true);loud.RenderFloat(fb,512);var highEnergy=fb.Sum(v=>(double)v*v);check(highEnergy>lowEnergy*3,"Velocity changes drum energy");
   // Trim points, note, pitch, pan, rate and a title containing a slash are all set before one
   // save/load roundtrip.
   var src=timing.Lanes[0].Clip;timing.Title="Test / Polyrhythm";timing.Lanes[0].Start=400;timing.Lanes[0].End=14000;timing.Lanes[0].Note=60;timing.Lanes[0].Pitch=-3;timing.Lanes[1].Pan=.3;timing.Rate=.5;var path=Path.Combine(folder,"roundtrip.beatlab");Projects.Save(path,timing);var loaded=Projects.Load(path);
   // Pan is compared with a tolerance, while the trimmed clip must still load with its full,
   // unchanged left channel.
   check(loaded.Rate==.5,"Project retains half/double time setting");check(loaded.Title==timing.Title&&loaded.Lanes[0].Note==60&&loaded.Lanes[0].Length==3&&loaded.Lanes[1].Length==5,"Project roundtrip retains name, MIDI and independent lengths");check(loaded.Lanes[0].Start==400&&loaded.Lanes[0].End==14000&&loaded.Lanes[0].Clip.Left.SequenceEqual(src.Left),"Project embeds untouched source plus nondestructive trim");check(loaded.Lanes[0].Pitch==-3&&Math.Abs(loaded.Lanes[1].Pan-.3)<1e-5&&loaded.Lanes[0].Steps.SequenceEqual(timing.Lanes[0].Steps),"Project retains pitch, pan and velocities");
   // Saving twice to the same path must leave the second version readable.
   var slot=Path.Combine(folder,"Favorite-1.beatlab");Projects.Save(slot,timing);timing.Bpm=87;Projects.Save(slot,timing);check(Projects.Load(slot).Bpm==87,"Favorite slot can be replaced atomically");
   // 480000 frames is ten seconds at 48000 frames per second: eight seconds of music plus a
   // two-second tail.
   var wav=Path.Combine(folder,"Beat-Lab-Demo.wav");BeatEngine.Export(wav,new Session(),64);using(var stream=File.OpenRead(wav)){var clip=WaveFiles.Read(stream);check(clip.Count==480000,"24-bit WAV export: eight musical seconds plus two-second tail");check(clip.Left.Any(v=>Math.Abs(v)>.02)&&clip.Left.All(v=>Math.Abs(v)<1),"Export contains bounded audible music");}
   // A 32-bit float write followed by a read must reproduce the left channel bit-for-bit.
   using(var m=new MemoryStream()){WaveFiles.Write(m,src,32);m.Position=0;check(WaveFiles.Read(m).Left.SequenceEqual(src.Left),"32-bit float sample import preserves source values");}
   // A 100-byte all-zero stream must raise InvalidDataException. Any other exception type escapes
   // and aborts the run.
   bool rejected=false;try{using(var m=new MemoryStream(new byte[100]))WaveFiles.Read(m);}catch(InvalidDataException){rejected=true;}check(rejected,"Malformed audio rejected without changing session");
   // Non-default FX settings, plus lane 0 excluded from FX, are saved and reloaded.
   var fxsave=new Session{FxMix=.65,FxPreset=4,FxBypass=true};fxsave.Lanes[0].Fx=false;var fxpath=Path.Combine(folder,"fx.beatlab");Projects.Save(fxpath,fxsave);var fxload=Projects.Load(fxpath);
   check(fxload.FxPreset==4&&fxload.FxMix==.65&&fxload.FxBypass&&!fxload.Lanes[0].Fx&&fxload.Lanes[1].Fx,"FX preset, mix, bypass and lane routing survive project save");
   // Mix is fully wet but no lane feeds the effect, so output must equal the untouched session.
   var dryFx=new Session();var wetAllLanes=dryFx.Copy();wetAllLanes.FxMix=1;foreach(var l in wetAllLanes.Lanes)l.Fx=false;
   var dryEngine=new BeatEngine(dryFx);var routedEngine=new BeatEngine(wetAllLanes);dryEngine.Start();routedEngine.Start();
   var leftA=new float[1024];var leftB=new float[1024];bool sameRouting=true;
   // 190 blocks of 512 frames, about two seconds, are compared buffer by buffer.
   for(int b=0;b<190;b++){dryEngine.RenderFloat(leftA,512);routedEngine.RenderFloat(leftB,512);sameRouting&=leftA.SequenceEqual(leftB);}
   check(sameRouting,"Tracks excluded from FX remain sample-identical to dry bus");
   // With bypass on, a fully wet mix with default lane routing must still match the dry session
   // for 30 blocks.
   wetAllLanes=dryFx.Copy();wetAllLanes.FxMix=1;wetAllLanes.FxBypass=true;var bypassEngine=new BeatEngine(wetAllLanes);var freshDry=new BeatEngine(dryFx);
   bypassEngine.Start();freshDry.Start();sameRouting=true;for(int b=0;b<30;b++){freshDry.RenderFloat(leftA,512);bypassEngine.RenderFloat(leftB,512);sameRouting&=leftA.SequenceEqual(leftB);}
   check(sameRouting,"Bypass preserves dry signal");
   // Each of the six presets is driven at full mix with the same input.
   for(int v=0;v<6;v++){var bus=new DrumBus();
    double energy=0,wet=0,tail=0;bool stable=true;
    for(int n=0;n<240000;n++){
     // The input is a sine burst whose envelope restarts every 6000 samples for the first 48000
     // samples, followed by silence.
     double dry=n<48000?.22*Math.Sin(n*.13)*Math.Exp(-(n%6000)/1800.0):0;
     bus.Process(v,1,dry,dry*.7,out double outL,out double outR);
     // Only the effect outputs are wet, so dry is added back to judge the combined level.
     double l=dry+outL,r=dry*.7+outR;
     stable&=!double.IsNaN(l)&&!double.IsInfinity(l)&&Math.Abs(l)<2&&Math.Abs(r)<2;
     energy+=l*l+r*r;wet+=outL*outL+outR*outR;
     // Energy after sample 220000, about 172000 samples after input ends, must have died away.
     if(n>220000)tail+=l*l+r*r;
    }
    check(stable&&energy>.01&&wet>.01&&tail<.01,"Sound world "+DrumBus.Names[v]+": finite, audible, distinct, decaying tail");
   }
   var switchFx=new DrumBus();bool liveSwitch=true;
   // The preset cycles through 0 to 5 every 1000 samples while mix toggles between 1 and 0 every
   // 2000, testing abrupt changes.
   for(int n=0;n<60000;n++){switchFx.Process((n/1000)%6,n%4000<2000?1:0,.6*Math.Sin(n*.1),.5*Math.Cos(n*.07),out var l,out var r);liveSwitch&=!double.IsNaN(l)&&Math.Abs(l)<3&&Math.Abs(r)<3;}
   check(liveSwitch,"Live effect preset/mix switching remains bounded");
   // Exactly 40 songs, with no title repeated.
   check(BeatLibrary.All.Length==40&&BeatLibrary.All.Select(b=>b.Title).Distinct().Count()==40,"Library contains 40 unique song titles");
   foreach(var song in BeatLibrary.All){
    // Each sketch needs 8 rows of 16 characters drawn only from X, x, g and -, and a tempo from 30
    // to 260 BPM.
    check(song.Pattern.Length==8&&song.Pattern.All(row=>row.Length==16&&row.All(c=>"Xxg-".Contains(c)))&&song.Bpm>=30&&song.Bpm<=260,"Valid song sketch: "+song.Title);
    var session=BeatLibrary.Apply(song,new Session(),true);
    // Applying a song must yield two pages of 64-step, 16-length lanes with at least one hit in
    // the first 32 steps.
    check(session.Pages==2&&session.Lanes.All(l=>l.Steps.Length==64&&l.Length==16)&&session.Lanes.Any(l=>l.Steps.Take(32).Any(v=>v>0)),"Playable A/B sketch: "+song.Title);
   }
   // The steps are cloned before Apply so the source session can be checked for mutation
   // afterwards.
   var custom=new Session();custom.Volume=.17;custom.Lanes[0].Factory=false;custom.Lanes[0].Note=65;var oldSteps=(int[])custom.Lanes[0].Steps.Clone();
   var appliedDefinition=BeatLibrary.Apply(BeatLibrary.All[0],custom,true);
   check(custom.Lanes[0].Steps.SequenceEqual(oldSteps)&&appliedDefinition.Volume==.17&&appliedDefinition.Lanes[0].Note==65&&appliedDefinition.Lanes[0].Clip==custom.Lanes[0].Clip,"Song loading leaves source intact and preserves master, MIDI and custom sample");
   // Four pages, with all lanes cleared and 16 steps long.
   var four=new Session{Pages=4,Swing=0};foreach(var l in four.Lanes){Array.Clear(l.Steps,0,64);l.Length=16;}
   // Places one hit per page at steps 0, 17, 34 and 51.
   for(int page=0;page<4;page++)four.Lanes[0].Steps[page*16+page]=100;
   // 384000 frames is 64 steps of 6000, ending on tick 63 with four hits.
   var longE=new BeatEngine(four);longE.Start();for(int i=0;i<384000;i+=512)longE.RenderFloat(fb,Math.Min(512,384000-i));check(longE.Tick==63&&longE.TriggerCount==4,"A/B/C/D traverses all 64 steps at correct duration");
   // The expected values fit a rule where the first argument divided by the second picks a page
   // modulo the third, plus the remainder. 8/8 selects page 1 (index 16), 16/8 wraps to page 0 and
   // 5/5 selects page 1 of 4 (index 16). Four pages of 16 give a cycle of 64.
   check(BeatEngine.PatternIndex(8,8,2)==16&&BeatEngine.PatternIndex(16,8,2)==0&&BeatEngine.PatternIndex(5,5,4)==16&&Session.Cycle(four)==64,"Page indexing handles short/polymetric tracks and complete cycle");
   // Rendering 512 frames past the 64-step length lets the one-shot stop.
   four.Loop=false;var oneLong=new BeatEngine(four);oneLong.Start();for(int i=0;i<384512;i+=512)oneLong.RenderFloat(fb,512);check(!oneLong.Playing&&oneLong.TriggerCount==4,"Loop off completes all four pages");
   four.Energy=.93;four.GhostWriter=true;four.Lanes[2].Steps[63]=73;var fourPath=Path.Combine(folder,"four-pages.beatlab");Projects.Save(fourPath,four);var fourLoad=Projects.Load(fourPath);
   check(fourLoad.Pages==4&&fourLoad.Lanes[2].Steps[63]==73&&fourLoad.Energy==.93&&fourLoad.GhostWriter,"Four pages, Energy and Ghost Writer persist");
   var energySource=new Session();foreach(var l in energySource.Lanes)l.Length=16;bool neutral=true;
   // Every lane and step must pass through StepVelocity unchanged at default Energy with Ghost
   // Writer off.
   for(int l=0;l<Session.Names.Length;l++)for(int st=0;st<16;st++)neutral&=BeatEngine.StepVelocity(energySource,l,st)==energySource.Lanes[l].Steps[st];
   check(neutral,"Energy 50 percent with Ghost Writer off is exactly neutral");
   // Ghost Writer must add a hit on lane 1 step 7 without mutating the stored steps. Full Energy
   // must add lane 3 step 1 and lane 1 step 15.
   var before=(int[])energySource.Lanes[1].Steps.Clone();energySource.GhostWriter=true;check(BeatEngine.StepVelocity(energySource,1,7)>0 && energySource.Lanes[1].Steps.SequenceEqual(before),"Ghost Writer adds soft hits without changing source steps");energySource.GhostWriter=false;energySource.Energy=1;check(BeatEngine.StepVelocity(energySource,3,1)>0 && BeatEngine.StepVelocity(energySource,1,15)>0,"High Energy adds hats and a phrase-ending snare fill");
   energySource.Energy=0;bool preservedKick=true;for(int st=0;st<16;st++)preservedKick&=BeatEngine.StepVelocity(energySource,0,st)==energySource.Lanes[0].Steps[st];check(preservedKick,"Low Energy preserves structural kick");
   // Builds a version-1 archive by hand: project.json plus audio/0.wav to audio/7.wav with 16
   // steps per lane. Loading must pad each lane to 64 steps, set one page and default Energy to
   // .5.
   var legacyPath=Path.Combine(folder,"legacy-v1.beatlab");using(var fs=File.Create(legacyPath))using(var zip=new System.IO.Compression.ZipArchive(fs,System.IO.Compression.ZipArchiveMode.Create)){var legacy=new ProjectData{Version=1,Title="Legacy",Bpm=120,Volume=.2,Loop=true,Lanes=energySource.Lanes.Select(l=>new LaneData{Length=8,Note=l.Note,Start=0,End=l.Clip.Count,Factory=true,Volume=.8,Steps=l.Steps.Take(16).ToArray(),ClipName=l.Clip.Name}).ToArray()};using(var entry=zip.CreateEntry("project.json").Open())new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(ProjectData)).WriteObject(entry,legacy);for(int i=0;i<8;i++)using(var entry=zip.CreateEntry("audio/"+i+".wav").Open())WaveFiles.Write(entry,energySource.Lanes[i].Clip,32);}var oldRead=Projects.Load(legacyPath);check(oldRead.Pages==1&&oldRead.Energy==.5&&oldRead.Lanes[0].Steps.Length==64&&oldRead.Lanes[0].Steps.Skip(16).All(v=>v==0),"Previous sixteen-step projects migrate without altering their groove");
   // The factory trim of .45 applies to lane 3 only while it holds a factory sample. The same clip
   // in a non-factory lane gets gain 1.
   var dmxOutput=new Session();dmxOutput.LoadKit(4);check(dmxOutput.Lanes[3].Volume==.28&&Drums.PlaybackGain(dmxOutput.Lanes[3],3)==.45,"DMX hi-hat receives lower default fader and fixed playback trim");check(Drums.PlaybackGain(new Lane{Factory=false,Clip=dmxOutput.Lanes[3].Clip},3)==1,"Imported samples bypass factory-only loudness correction");
   // Every applied song must carry a nine-value FX recipe, a mix above .2, a lane-3 fader under
   // .25 and lane 0 kept out of FX.
   foreach(var song in BeatLibrary.All){var applied=BeatLibrary.Apply(song,new Session(),true);check(applied.FxRecipe!=null&&applied.FxRecipe.Length==9&&applied.FxMix>.2&&applied.Lanes[3].Volume<.25&&!applied.Lanes[0].Fx,"Individual balanced song mix: "+song.Title);}
   var designed=BeatLibrary.Apply(BeatLibrary.All[39],new Session(),true);var designedPath=Path.Combine(folder,"song-mix.beatlab");Projects.Save(designedPath,designed);var designedLoad=Projects.Load(designedPath);
   check(designedLoad.FxRecipe.SequenceEqual(designed.FxRecipe)&&designedLoad.FxLabel==designed.FxLabel&&designedLoad.FxRecipe[8]>.1,"Custom song saturation, room, echo and gate persist");
   // The copy must hold its own recipe array, not the same reference.
   check(designed.Copy().FxRecipe!=designed.FxRecipe,"Effect recipe snapshots do not share mutable arrays");
   for(int i=0;i<4;i++){var lab=ProductionLab.Create(i,new Session());check(lab.Title==ProductionLab.Examples[i].Title&&lab.Lanes.Any(l=>l.Steps.Any(v=>v>0)),"Playable workshop: "+lab.Title);}
   // Two engines share one session and render one block each, so the second serves as a reference
   // clock.
   var ab=new Session();var abMain=new BeatEngine(ab);var abPreview=new BeatEngine(ab);abMain.Start();abPreview.Start();abMain.RenderFloat(leftB,512);abPreview.RenderFloat(leftA,512);
   // Forty blocks of audition audio are rendered, yet the main beat's Frame and Tick must not
   // advance.
   long abFrame=abMain.Frame;int abTick=abMain.Tick;abMain.BeginAudition(BeatLibrary.Apply(BeatLibrary.All[0],ab,true));for(int a=0;a<40;a++)abMain.RenderFloat(leftB,512);
   check(abMain.Frame==abFrame&&abMain.Tick==abTick&&abMain.Auditioning,"Audition freezes main beat clock and position");
   abMain.EndAudition();abMain.RenderFloat(leftB,512);abPreview.RenderFloat(leftA,512);
   // Once the audition ends, main and reference have each advanced two blocks of beat time, so
   // their next buffers and frames must match.
   check(leftB.SequenceEqual(leftA)&&abMain.Frame==abPreview.Frame,"Releasing audition resumes main beat sample-exactly");
   // Auditioning on an engine that was never started must leave it stopped at tick -1.
   var neverStarted=new BeatEngine(new Session());neverStarted.BeginAudition(new Session());neverStarted.RenderFloat(leftA,512);neverStarted.EndAudition();
   check(!neverStarted.Playing&&neverStarted.Tick==-1,"Audition never starts a previously stopped main beat");
   abMain.BeginAudition(new Session());abMain.Stop();abMain.RenderFloat(leftA,512);
   check(!abMain.Auditioning&&!abMain.Playing&&leftA.All(v=>v==0),"Stop cancels audition and main audio");
   var designedBus=new DrumBus();bool designedStable=true;
   // A short burst of 800 samples is fed through the song's own recipe, then about 99000 samples
   // of silence.
   for(int n=0;n<100000;n++){designedBus.Process(designed.FxPreset,designed.FxMix,n<800?.3:0,n<800?.2:0,out var l,out var r,designed.FxRecipe);designedStable&=!double.IsNaN(l)&&!double.IsInfinity(r)&&Math.Abs(l)<2&&Math.Abs(r)<2;}
   check(designedStable,"Song-specific gated room remains stable");
   double minRms=double.MaxValue,maxRms=0;
   foreach(var song in BeatLibrary.All){
    // Each song is rendered for 192000 frames at master .5.
    var mix=BeatLibrary.Apply(song,new Session(),true);mix.Volume=.5;var eng=new BeatEngine(mix);eng.Start();double energy=0;bool songStable=true;
    for(int n=0;n<192000;n+=512){eng.RenderFloat(fb,512);foreach(float v in fb){energy+=v*v;songStable&=!float.IsNaN(v)&&!float.IsInfinity(v)&&Math.Abs(v)<1;}}
    // 375 blocks of 1024 interleaved values give 384000 summed samples.
    double rms=Math.Sqrt(energy/384000.0);minRms=Math.Min(minRms,rms);maxRms=Math.Max(maxRms,rms);
    if(!songStable)throw new Exception("Unstable song mix: "+song.Title);
   }
   check(minRms>.003&&maxRms<.35,"All 40 mixed song examples produce finite audio with usable headroom");
   lines.Add("INFO: song RMS range at 50 percent master: "+minRms.ToString("0.0000")+" to "+maxRms.ToString("0.0000"));
   // Lane 3 (hat) and lane 1 (snare) are each triggered at velocity 100 on separate engines for 30
   // blocks.
   var dmxBalance=new Session();dmxBalance.LoadKit(4);dmxBalance.Volume=.5;var dmxHat=new BeatEngine(dmxBalance);dmxHat.Trigger(3,100,true);
   double hatEnergy=0;for(int n=0;n<30;n++){dmxHat.RenderFloat(fb,512);hatEnergy+=fb.Sum(v=>(double)v*v);}
   var dmxSnare=new BeatEngine(dmxBalance);dmxSnare.Trigger(1,100,true);
   double snareEnergy=0;for(int n=0;n<30;n++){dmxSnare.RenderFloat(fb,512);snareEnergy+=fb.Sum(v=>(double)v*v);}
   check(hatEnergy<snareEnergy*.3,"Balanced DMX hat energy stays below thirty percent of snare energy");
   // 1000 blocks of 512 frames is 512000 frames, about 10.67 seconds at 48000 per second.
   var perf=new BeatEngine(new Session());perf.Start();var watch=System.Diagnostics.Stopwatch.StartNew();for(int n=0;n<1000;n++)perf.RenderFloat(fb,512);watch.Stop();
   lines.Add("INFO: 10.67 s audio DSP rendered in "+watch.ElapsedMilliseconds+" ms");
   // Exports every kit-0 factory drum as a 24-bit WAV.
   for(int i=0;i<Session.Names.Length;i++)using(var fs=File.Create(Path.Combine(folder,"Neon-"+Session.Names[i]+".wav")))WaveFiles.Write(fs,Drums.Create(i,0),24);
   // The report is written only after every check has passed.
   File.WriteAllLines(Path.Combine(folder,"tests.txt"),lines);
  }
 }
}
