/*
 * Exercises Projects.Save and Projects.Load through .beatlab archives. Each test saves a Session
 * into its own temporary folder, may rewrite the archive's project.json or audio entries with
 * ZipArchive, then loads the result back. The text edits in Saved only take effect where they
 * match the JSON a default Session is saved as, so they depend on the key order and default values
 * that Save writes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using VeldeRel;
using Xunit;

namespace VeldeRelLab.Tests {
  // .beatlab files: what Projects.Load makes of damaged, foreign or out-of-range files, and what a failed save leaves.
  public class ProjectFileTests : IDisposable {
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder, created in the
    /// constructor and removed with all its contents in Dispose.
    /// </summary>
    readonly string folder=Path.Combine(Path.GetTempPath(),"velderel-"+Guid.NewGuid().ToString("N"));
    public ProjectFileTests() { Directory.CreateDirectory(folder); }
    public void Dispose() { Directory.Delete(folder,true); }
    // Saves a fresh session, then lets edit rewrite project.json and the archive's entries.
    string Saved(Func<string,string> json,Action<ZipArchive> entries=null) {
      string path=Path.Combine(folder,"p.beatlab");Projects.Save(path,new Session());
      // The entry is read, deleted and created anew because its whole text is replaced; the writer
      // is closed before entries runs on the same archive.
      using(var zip=ZipFile.Open(path,ZipArchiveMode.Update)){var entry=zip.GetEntry("project.json");string text;using(var r=new StreamReader(entry.Open()))text=r.ReadToEnd();entry.Delete();
        using(var w=new StreamWriter(zip.CreateEntry("project.json").Open()))w.Write(json(text));entries?.Invoke(zip);}
      return path;
    }

    [Fact] public void ClampsEveryValueIntoItsRange() {
      var s=Projects.Load(Saved(j=>j.Replace("\"Bpm\":120","\"Bpm\":999").Replace("\"Energy\":0.5,","").Replace("\"Kit\":0","\"Kit\":9").Replace("\"Pages\":1","\"Pages\":3").Replace("\"Rate\":1","\"Rate\":3")
        .Replace("\"FxRecipe\":null","\"FxRecipe\":[0,9,-1,-1,2,2,2,0,1]").Replace("\"Title\":\"Midnight Circuit\"","\"Title\":\" \"").Replace("\"Swing\":0.12","\"Swing\":5").Replace("\"Volume\":0.25","\"Volume\":-1")
        .Replace("\"Length\":8,\"Mute\":false,\"Note\":36,\"Pan\":0,\"Pitch\":0,\"Solo\":false,\"Start\":0,\"Steps\":[115","\"Length\":40,\"Mute\":false,\"Note\":300,\"Pan\":-5,\"Pitch\":99,\"Solo\":false,\"Start\":99999999,\"Steps\":[500")
        .Replace("\"Fx\":true,\"Length\":8,\"Mute\":false,\"Note\":38","\"Length\":1,\"Mute\":false,\"Note\":38").Replace("\"Steps\":[0,0,0,0,110","\"Steps\":[-4,0,0,0,110")));
      // Bpm 999 falls to 260 and a missing Energy becomes 0.5. Kit 9 drops to 4, Pages 3 and Rate
      // 3 drop to 1, Swing 5 to 0.6 and Volume -1 to 0. A blank title becomes Grid Lab.
      Assert.Equal(new object[]{260.0,.5,4,1,1.0,.6,0.0,"Grid Lab","Song Mix"},new object[]{s.Bpm,s.Energy,s.Kit,s.Pages,s.Rate,s.Swing,s.Volume,s.Title,s.FxLabel});
      // Each entry of the nine-value recipe is held to its own range, for example 0 rising to 1000
      // and 9 falling to 4.
      Assert.Equal(new double[]{1000,4,0,-.3,1,1,1,.3,.5},s.FxRecipe);
      // On the kick, length 40 drops to 16, note 300 to 127, pan -5 to -1, pitch 99 to 24 and step
      // value 500 to 127. A start past the clip moves to its last frame, while End becomes the
      // clip's length.
      Lane kick=s.Lanes[0],snare=s.Lanes[1];Assert.Equal(new object[]{16,127,-1.0,24.0,kick.Clip.Count-1,kick.Clip.Count,127},new object[]{kick.Length,kick.Note,kick.Pan,kick.Pitch,kick.Start,kick.End,kick.Steps[0]});
      // The snare's removed Fx key reads as true, length 1 rises to 3 and step value -4 rises to
      // 0.
      Assert.Equal(new object[]{3,true,0},new object[]{snare.Length,snare.Fx,snare.Steps[0]});
    }
    [Theory]
    [InlineData("not a zip")] [InlineData("no project.json")] [InlineData("version 3")] [InlineData("seven lanes")] [InlineData("eight-value recipe")]
    [InlineData("68 steps")] [InlineData("missing sample")] [InlineData("sample not WAV")] [InlineData("NaN tempo")]
    public void RefusesDamagedFiles(string fault) {
      // Seven lanes cuts the last lane object, from its opening brace up to the end of the Lanes
      // array. 68 steps inserts four extra zeros into a 64-step list, and sample not WAV swaps
      // audio/5.wav for an empty entry.
      string path=fault=="not a zip"?Path.Combine(folder,"x.beatlab"):fault=="no project.json"?Saved(j=>j,z=>z.GetEntry("project.json").Delete()):
        fault=="missing sample"?Saved(j=>j,z=>z.GetEntry("audio/3.wav").Delete()):fault=="sample not WAV"?Saved(j=>j,z=>{z.GetEntry("audio/5.wav").Delete();z.CreateEntry("audio/5.wav");}):
        Saved(j=>fault=="version 3"?j.Replace("\"Version\":2","\"Version\":3"):fault=="seven lanes"?j.Remove(j.LastIndexOf(",{\"ClipName\""),j.IndexOf("],\"Loop\"")-j.LastIndexOf(",{\"ClipName\"")):
          fault=="eight-value recipe"?j.Replace("\"FxRecipe\":null","\"FxRecipe\":[1,1,1,1,1,1,1,1]"):fault=="68 steps"?j.Replace("\"Steps\":[0,0,0,0,110","\"Steps\":[0,0,0,0,0,0,0,0,110"):j.Replace("\"Bpm\":120","\"Bpm\":\"NaN\""));
      // Not a zip has no saved archive behind its path, so plain text is written there instead.
      if(fault=="not a zip")File.WriteAllText(path,"PK kein Archiv");
      Assert.Throws<InvalidDataException>(()=>Projects.Load(path));
    }
    [Fact] public void ReloadsRetiredFactorySoundsFromTheSavedKit() {
      var s=new Session();s.LoadKit(3);s.Lanes[0].Clip=new Clip{Name="NEON / KICK",Left=new float[500],Right=new float[500]};s.Lanes[1].Clip=s.Lanes[0].Clip;s.Lanes[1].Factory=false;
      string path=Path.Combine(folder,"old.beatlab");Projects.Save(path,s);var loaded=Projects.Load(path);
      // The lane still marked as factory gets its sound reloaded from kit 3, with End reset to
      // that clip's length. The lane with Factory off keeps the audio stored in the archive under
      // its own name.
      Assert.StartsWith("LinnDrum",loaded.Lanes[0].Clip.Name);Assert.Equal(loaded.Lanes[0].Clip.Count,loaded.Lanes[0].End);Assert.Equal("NEON / KICK",loaded.Lanes[1].Clip.Name);
    }
    [Fact] public void FailedSaveKeepsThePreviousFile() {
      string path=Path.Combine(folder,"keep.beatlab");Projects.Save(path,new Session{Title="Alt"});
      // A lane without a clip makes the save throw. The earlier file must still load and be the
      // only file in the folder, so nothing partial or temporary is left behind.
      var broken=new Session{Title="Neu"};broken.Lanes[7].Clip=null;Assert.ThrowsAny<Exception>(()=>Projects.Save(path,broken));
      Assert.Equal("Alt",Projects.Load(path).Title);Assert.Equal(new[]{path},Directory.GetFiles(folder));
    }
    [Fact] public void WorkshopExamplesSurviveSaving() {
      // Every workshop example must survive a save and load with its settings, effect recipe and
      // all lane steps unchanged.
      for(int i=0;i<ProductionLab.Examples.Length;i++){var s=ProductionLab.Create(i,new Session());string path=Path.Combine(folder,i+".beatlab");Projects.Save(path,s);var loaded=Projects.Load(path);
        Assert.Equal(new object[]{s.Title,s.Pages,s.Bpm,s.Dilla,s.GhostWriter,s.Energy,s.FxPreset,s.FxMix,s.FxLabel},new object[]{loaded.Title,loaded.Pages,loaded.Bpm,loaded.Dilla,loaded.GhostWriter,loaded.Energy,loaded.FxPreset,loaded.FxMix,loaded.FxLabel});
        Assert.Equal(s.FxRecipe,loaded.FxRecipe);Assert.Equal(s.Lanes.SelectMany(l=>l.Steps),loaded.Lanes.SelectMany(l=>l.Steps));}
    }
  }
}
