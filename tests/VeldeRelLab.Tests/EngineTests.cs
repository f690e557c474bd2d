/*
 * Drives BeatEngine directly with rendered audio to check four things: where recorded hits land,
 * which triggers are dropped, how clip trim and pitch bound a hit's length, and that export covers
 * the full length plus a silent tail. Each test starts from Empty, so only the lanes and steps
 * that test sets can sound.
 */
using System;
using System.IO;
using System.Linq;
using VeldeRel;
using Xunit;

namespace VeldeRelLab.Tests {
  // The sequencer's rules for recording, sounding hits and exporting that the self-test leaves out.
  public class EngineTests {
    // A silent session at 120 BPM without swing or effect: a sixteenth is 6000 frames.
    static Session Empty() { var s=new Session{Swing=0};foreach(var l in s.Lanes)Array.Clear(l.Steps,0,64);return s; }
    /// <summary>
    /// Renders in blocks of at most 512 frames and copies each block's interleaved left/right pairs
    /// to position done*2, two floats per frame. The result holds frames*2 floats in order, and the
    /// last block is shorter when frames is not a multiple of 512.
    /// </summary>
    static float[] Render(BeatEngine e,int frames) { var all=new float[frames*2];var block=new float[1024];for(int done=0;done<frames;done+=512){int n=Math.Min(512,frames-done);e.RenderFloat(block,n);Array.Copy(block,0,all,done*2,n*2);}return all; }

    [Fact] public void RecordsLateHitsOnTheNextStepAndWrapsAtTheLaneLength() {
      var s=Empty();s.Lanes[2].Length=3;var e=new BeatEngine(s);e.Start();
      // A hit 1000 frames into the first 6000-frame step still records on step 0, while one 3500
      // frames in records on step 1.
      Render(e,1000);Assert.Equal(0,e.RecordStep(2));Render(e,2500);Assert.Equal(1,e.RecordStep(2));
      // At 17500 frames the tick is 2, but the hit goes to the following step, 3, which wraps to 0
      // on a three-step lane.
      Render(e,14000);Assert.Equal(2,e.Tick);Assert.Equal(0,e.RecordStep(2));
      // After two pages are published, the same moment records on step 16 instead of 0.
      s.Pages=2;e.Publish(s);Assert.Equal(16,e.RecordStep(2));
    }
    [Fact] public void DropsHitsThatMustNotSound() {
      var s=Empty();s.Lanes[1].Mute=true;s.Lanes[1].Solo=true;var e=new BeatEngine(s);
      // Lane 8 and lane -1 lie outside the lanes and velocity 0 is no hit, so none of the three
      // triggers is counted.
      e.Trigger(8,100,true);e.Trigger(-1,100,true);e.Trigger(0,0,true);Render(e,10);Assert.Equal(0,e.TriggerCount);
      // A lane that is both muted and soloed stays silent even when one of its steps is set.
      s.Lanes[1].Steps[0]=100;e.Publish(s);e.Start();Assert.All(Render(e,512),v=>Assert.Equal(0,v));
    }
    [Fact] public void TrimAndPitchSetHowLongAHitSounds() {
      var s=Empty();var lane=s.Lanes[4];lane.Factory=false;lane.Clip=new Clip{Left=Enumerable.Repeat(.5f,1000).ToArray(),Right=Enumerable.Repeat(.5f,1000).ToArray()};lane.End=1000;
      // Halving the last non-zero float index turns an interleaved position into a frame number.
      Func<int> lastSound=()=>{var e=new BeatEngine(s);e.Trigger(4,127,true);var o=Render(e,1500);return Array.FindLastIndex(o,v=>v!=0)/2;};
      // With 1000 frames of constant 0.5 the last sounding frame is 998. Twelve semitones up
      // halves that to 499, and trimming to 200–600 leaves 400 frames, ending at 398.
      Assert.Equal(998,lastSound());lane.Pitch=12;Assert.Equal(499,lastSound());lane.Pitch=0;lane.Start=200;lane.End=600;Assert.Equal(398,lastSound());
    }
    [Fact] public void ExportPlaysTheWholeLengthEvenWithoutLoop() {
      var s=Empty();foreach(var l in s.Lanes)l.Length=3;s.Lanes[4].Steps[0]=100;s.Loop=false;
      string path=Path.Combine(Path.GetTempPath(),"velderel-"+Guid.NewGuid().ToString("N")+".wav");
      // The clip is 16 steps of 6000 frames plus a 96000-frame tail. On three-step lanes step 0
      // recurs at step 15, frame 90000, so sound there shows the pattern keeps cycling with Loop
      // off, and the tail must be silent.
      try{BeatEngine.Export(path,s,16);using(var f=File.OpenRead(path)){var clip=WaveFiles.Read(f);Assert.Equal(16*6000+96000,clip.Count);Assert.Contains(clip.Left.Skip(90000).Take(3000),v=>v!=0);Assert.True(clip.Left.Skip(96000).All(v=>v==0));}}
      finally{File.Delete(path);}
    }
  }
}
