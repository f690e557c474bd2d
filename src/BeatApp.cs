/*
 * Builds and runs the main window of a drum step sequencer: eight lanes with step grids, mute,
 * solo, FX and level controls, plus a sample editor, song library, sound presets, worked examples,
 * favorites and MIDI input. One mutable Session holds the whole project, and every edit changes it
 * and then calls Publish so the BeatEngine plays the new state. The Refresh methods copy the
 * session back into the controls while the refreshing flag is set, so the change handlers they
 * trigger do not write the values back again. Audio output is opened lazily through EnsureOutput,
 * and MIDI packets arrive on another thread and are marshalled to the dispatcher, guarded by a
 * generation token. Main picks between normal start, self tests and off-screen screenshot
 * rendering.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace VeldeRel {
  /// <summary>
  /// Owns the window, the engine and the current session; all of its methods run on the WPF
  /// dispatcher thread except the bodies of the import and export tasks and the raw MIDI callback.
  /// </summary>
  internal sealed class BeatApp {
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr h,int attr,ref int value,int size);
    /// <summary>
    /// The session field is replaced outright when a project, favorite, song or example is loaded,
    /// so code that must detect such a switch keeps the old reference and compares it.
    /// </summary>
    readonly Window window; readonly BeatEngine engine; SoundOutput output; Session session=new Session();
    /// <summary>
    /// Set only by the constructor; when true, the last session is neither loaded nor saved,
    /// favorites show as empty and the timer and MIDI scan never start.
    /// </summary>
    readonly bool rendering; readonly MidiInput midi=new MidiInput();
    /// <summary>
    /// The per-lane arrays are indexed by lane number, 0 to Session.Names.Length − 1, and are
    /// filled once by MakeRows.
    /// </summary>
    readonly StepView[] grids=new StepView[Session.Names.Length];
    readonly Border[] rowBorders=new Border[Session.Names.Length];
    readonly Button[] pads=new Button[Session.Names.Length],mutes=new Button[Session.Names.Length],solos=new Button[Session.Names.Length];
    readonly ComboBox[] lengths=new ComboBox[Session.Names.Length];
    readonly Slider[] levels=new Slider[Session.Names.Length];
    readonly TextBlock[] padLabels=new TextBlock[Session.Names.Length];
    readonly Button[] favorites=new Button[5];
    SongBeat selectedBeat=BeatLibrary.All[0];
    /// <summary>
    /// pageButtons covers pages A to D and soundButtons the six sound-world cards built in
    /// MakeStudio.
    /// </summary>
    readonly Button[] pageButtons=new Button[4], soundButtons=new Button[6], fxSwitches=new Button[Session.Names.Length];
    readonly WaveView wave=new WaveView();
    readonly DispatcherTimer timer=new DispatcherTimer();
    /// <summary>
    /// Recent tap times in seconds from clock, holding at most seven entries.
    /// </summary>
    readonly List<double> taps=new List<double>();
    readonly Stopwatch clock=Stopwatch.StartNew();
    readonly string dataRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"VeldeRelLab");
    /// <summary>
    /// Last value seen for each of the 128 MIDI controller numbers, used to turn a rising
    /// controller value into a single button press.
    /// </summary>
    readonly int[] lastCc=new int[128];
    string projectPath, previewTitle, connected;
    Button previewButton;
    int selectedPage, libraryPage, studioView;
    Session undoSession;
    /// <summary>
    /// refreshing mutes control handlers while code writes to controls; generation is bumped
    /// whenever MIDI is reconnected or the window closes so queued packets from an older connection
    /// are ignored; ticks counts timer ticks.
    /// </summary>
    bool refreshing, closing, learning, exporting; int selected,generation,ticks;

    /// <summary>
    /// Controls are looked up by their XAML name on every call rather than cached in fields.
    /// </summary>
    T Find<T>(string name) where T : class { return window.FindName(name) as T; }
    void Status(string text) { Find<TextBlock>("Status").Text=text; }
    ComboBox Combo(string name) { return Find<ComboBox>(name); }
    static SolidColorBrush Color(int i,double alpha) { return Paint.Color(Paint.ColorsByLane[i],alpha); }

    /// <summary>
    /// storageOverride redirects the folder used for the last session and favorites, which Main
    /// uses for the UI test mode.
    /// </summary>
    internal BeatApp(bool render,string storageOverride=null) {
      rendering=render;if(storageOverride!=null)dataRoot=Path.GetFullPath(storageOverride);
      // The layout comes from an embedded XAML resource, so names passed to Find must match names
      // in that resource.
      using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Window.xaml"))window=(Window)XamlReader.Load(stream);
      Rect area=SystemParameters.WorkArea;
      // Minimum and initial sizes are capped to 90–96 % of the work area so the window fits
      // smaller screens; the height caps are 680 and 920 pixels.
      window.MinWidth=Math.Min(window.MinWidth,area.Width*.9);window.MinHeight=Math.Min(680,area.Height*.9);
      window.Width=Math.Min(window.Width,area.Width*.96);window.Height=Math.Min(920,area.Height*.94);
      using(Stream icon=Assembly.GetExecutingAssembly().GetManifestResourceStream("Beat.ico"))
        if(icon!=null)window.Icon=BitmapFrame.Create(icon,BitmapCreateOptions.None,BitmapCacheOption.OnLoad);
      if(!rendering){
        // A broken LastSession file is reported and the default new Session is kept, so startup
        // continues.
        Directory.CreateDirectory(dataRoot);string last=Path.Combine(dataRoot,"LastSession.beatlab");
        if(File.Exists(last))try{session=Projects.Load(last);}catch(Exception){Status("Letzte Sitzung konnte nicht geladen werden. Ein neues Projekt ist bereit.");}
      }engine=new BeatEngine(session);
      MakeRows();MakeFavorites();MakeStudio();
      Find<Grid>("WaveHost").Children.Add(wave);
      // Dragging the trim handles in the waveform writes the sample range straight into the
      // selected lane and then updates the millisecond boxes.
      wave.Changed=(start,end)=>{Lane lane=session.Lanes[selected];lane.Start=start;lane.End=end;Publish();RefreshTrim();};
      Combo("Outputs").ItemsSource=SoundOutput.Devices();Combo("Outputs").SelectedIndex=0;
      // Step lengths offered run from 3 to 16, matching the per-lane length boxes.
      Combo("AllSteps").ItemsSource=Enumerable.Range(3,14).ToArray();Combo("AllSteps").SelectedItem=8;
      Combo("ExportLength").SelectedIndex=1;
      Combo("FxPreset").ItemsSource=DrumBus.Names;
      // Choosing a preset clears FxRecipe and FxLabel, which makes RefreshFx show the preset
      // description and lets the matching sound card be highlighted again.
      Combo("FxPreset").SelectionChanged+=(s,e)=>{if(!refreshing&&Combo("FxPreset").SelectedIndex>=0){session.FxPreset=Combo("FxPreset").SelectedIndex;session.FxRecipe=null;session.FxLabel=null;Publish();RefreshFx();}};
      Find<Slider>("FxMix").ValueChanged+=(s,e)=>{if(!refreshing){session.FxMix=Find<Slider>("FxMix").Value/100;Publish();RefreshFx();}};
      Find<Button>("FxBypass").Click+=(s,e)=>{session.FxBypass=!session.FxBypass;Publish();RefreshFx();};
      Find<Button>("Play").Click+=(s,e)=>TogglePlay();Find<Button>("Stop").Click+=(s,e)=>Stop();
      // With loop off the status names the shared cycle length that Session.Cycle derives from the
      // lanes.
      Find<CheckBox>("Loop").Click+=(s,e)=>{session.Loop=Find<CheckBox>("Loop").IsChecked??false;Publish();Status(session.Loop?"LOOP an: Alle Spuren wiederholen ihre eigene Länge.":"LOOP aus: Ein gemeinsamer Zyklus mit "+Session.Cycle(session)+" Steps.");};
      Find<Button>("Tap").Click+=(s,e)=>Tap();Find<Button>("HalfTime").Click+=(s,e)=>SetRate(.5);
      Find<Button>("DoubleTime").Click+=(s,e)=>SetRate(2);
      Find<Slider>("Tempo").ValueChanged+=(s,e)=>{if(!refreshing){session.Bpm=Math.Round(Find<Slider>("Tempo").Value,1);Publish();RefreshTransport();}};
      Find<Slider>("Dilla").ValueChanged+=(s,e)=>{if(!refreshing){session.Dilla=Find<Slider>("Dilla").Value/100;Publish();RefreshTransport();}};
      Find<Slider>("Swing").ValueChanged+=(s,e)=>{if(!refreshing){session.Swing=Find<Slider>("Swing").Value/100;Publish();RefreshTransport();}};
      Find<Slider>("Master").ValueChanged+=(s,e)=>{if(!refreshing){session.Volume=Find<Slider>("Master").Value/100;Publish();RefreshTransport();}};
      Find<TextBox>("Bpm").LostKeyboardFocus+=(s,e)=>CommitBpm();Find<TextBox>("Bpm").KeyDown+=(s,e)=>{if(e.Key==Key.Return){CommitBpm();e.Handled=true;}};
      // Titles are cut to at most 80 characters as they are typed.
      Find<TextBox>("Title").TextChanged+=(s,e)=>{if(!refreshing)session.Title=Find<TextBox>("Title").Text.Substring(0,Math.Min(80,Find<TextBox>("Title").Text.Length));};
      // Setting every lane to one length keeps the steps beyond that length in the array, so
      // shortening and lengthening again restores them.
      Combo("AllSteps").SelectionChanged+=(s,e)=>{if(!refreshing&&Combo("AllSteps").SelectedItem!=null){foreach(Lane lane in session.Lanes)lane.Length=(int)Combo("AllSteps").SelectedItem;Publish();RefreshRows();Status("Alle Spuren: "+session.Lanes[0].Length+" Steps. Verdeckte Steps bleiben erhalten.");}};
      Combo("Kit").SelectionChanged+=(s,e)=>{if(!refreshing){session.LoadKit(Combo("Kit").SelectedIndex);Publish();RefreshRows();RefreshEditor();Status("Kit geladen. Eigene Samples bleiben erhalten.");}};
      Find<Button>("Groove").Click+=(s,e)=>{session.Groove(0);selectedPage=0;Publish();RefreshPages();RefreshRows();ShowStudio(0);Status("808 Groove geladen.");};
      Find<Button>("Poly").Click+=(s,e)=>{session.Groove(1);selectedPage=0;Publish();RefreshPages();RefreshRows();ShowStudio(0);Status("Polyrhythmus: Kick 13, Hi-Hat 7, Click 5 Steps. Snare/Clap bleiben auf 16.");};
      Find<Button>("Open").Click+=(s,e)=>Open();Find<Button>("Save").Click+=(s,e)=>Save(false);Find<Button>("Export").Click+=(s,e)=>Export();
      Find<Button>("Import").Click+=(s,e)=>Import();Find<Button>("Factory").Click+=(s,e)=>{session.ResetClip(selected);Publish();RefreshRows();RefreshEditor();Status("Werksklang wiederhergestellt.");};
      Find<Button>("Preview").Click+=(s,e)=>Hit(selected,110,false);
      // Clears all 64 step slots of the lane, which covers all four 16-step pages, not only the
      // visible one.
      Find<Button>("ClearLane").Click+=(s,e)=>{Array.Clear(session.Lanes[selected].Steps,0,64);Publish();RefreshRows();};
      Find<Button>("Learn").Click+=(s,e)=>{learning=!learning;Status(learning?"MIDI-Learn: Jetzt das gewünschte Pad oder die Taste für "+session.Lanes[selected].Name+" drücken.":"MIDI-Learn beendet.");RefreshEditor();};
      Find<Slider>("Pitch").ValueChanged+=(s,e)=>{if(!refreshing){session.Lanes[selected].Pitch=Find<Slider>("Pitch").Value;Publish();RefreshEditorLabels();}};
      Find<Slider>("Pan").ValueChanged+=(s,e)=>{if(!refreshing){session.Lanes[selected].Pan=Find<Slider>("Pan").Value;Publish();RefreshEditorLabels();}};
      foreach(string name in new[]{"TrimStart","TrimEnd"}){Find<TextBox>(name).LostKeyboardFocus+=(s,e)=>CommitTrim();Find<TextBox>(name).KeyDown+=(s,e)=>{if(e.Key==Key.Return){CommitTrim();e.Handled=true;}};}
      // Changing device disposes the current output; a new one is opened at once only if the
      // engine was playing, otherwise EnsureOutput opens it on the next play or hit.
      Combo("Outputs").SelectionChanged+=(s,e)=>{if(!refreshing){bool was=engine.Playing;if(output!=null){output.Dispose();output=null;}if(was)EnsureOutput();}};
      Find<Button>("MidiRefresh").Click+=(s,e)=>RefreshMidi(true);Combo("MidiDevices").SelectionChanged+=(s,e)=>{if(!refreshing)ConnectMidi();};
      // Losing window focus ends an audition, so a preview held down cannot keep playing after the
      // pointer or key release goes to another window.
      window.PreviewKeyDown+=KeyboardInput;window.Deactivated+=(s,e)=>EndPreview();
      // Runs on SourceInitialized because the attributes need the native window handle, which does
      // not exist before that event; each value is passed by reference with a size of four bytes
      // for an int.
      window.SourceInitialized+=(s,e)=>{int dark=1,round=2;IntPtr p=new WindowInteropHelper(window).Handle;DwmSetWindowAttribute(p,20,ref dark,4);DwmSetWindowAttribute(p,33,ref round,4);};
      // Setting closing and bumping generation first makes pending import, export and MIDI
      // callbacks return without touching the closed window.
      window.Closed+=(s,e)=>{closing=true;engine.EndAudition();generation++;timer.Stop();midi.Dispose();if(output!=null)output.Dispose();
        // The autosave runs only outside rendering; if it fails, the message goes into
        // recovery-error.txt in the data folder instead of being shown.
        if(!rendering){try{Projects.Save(Path.Combine(dataRoot,"LastSession.beatlab"),session);}catch(Exception ex){File.WriteAllText(Path.Combine(dataRoot,"recovery-error.txt"),ex.Message);}}};
      // A 25 ms timer drives Animate, giving about 40 display updates per second.
      timer.Interval=TimeSpan.FromMilliseconds(25);timer.Tick+=(s,e)=>Animate();
      RefreshAll();if(!rendering){RefreshMidi(true);timer.Start();}
    }

    /// <summary>
    /// Builds one row per lane and stores each control in the per-lane arrays; the local lane copy
    /// keeps each handler bound to its own row instead of the loop variable.
    /// </summary>
    void MakeRows() {
      for(int i=0;i<Session.Names.Length;i++) {
        int lane=i; Grid row=new Grid { Height=49,Margin=new Thickness(9,1,9,1) };
        // Six columns: pad 131, length 57, step grid taking the remaining width (the −1 entry),
        // buttons 110, level 105 and edit 53 pixels.
        foreach(double width in new[]{131,57,-1,110,105,53}) row.ColumnDefinitions.Add(new ColumnDefinition { Width=width<0?new GridLength(1,GridUnitType.Star):new GridLength(width) });
        Border border=new Border { Height=53,Margin=new Thickness(0,0,0,2),CornerRadius=new CornerRadius(11),Background=Paint.Color(System.Windows.Media.Color.FromRgb(15,24,42),.92),BorderThickness=new Thickness(1),Child=row };
        rowBorders[i]=border;
        StackPanel text=new StackPanel();
        text.Children.Add(new TextBlock { Text=Session.Names[i],FontSize=i==6?14:16,TextWrapping=TextWrapping.NoWrap,FontWeight=FontWeights.SemiBold,Foreground=Color(i,1) });
        TextBlock meta=new TextBlock { FontSize=9,Foreground=Color(i,.6) }; text.Children.Add(meta); padLabels[i]=meta;
        Button pad=new Button { Content=text,HorizontalContentAlignment=HorizontalAlignment.Left,Background=Color(i,.12),Padding=new Thickness(10,3,10,3),Margin=new Thickness(0,4,10,4),ToolTip="Vorhören und bearbeiten · Taste "+new[]{"A","S","D","F","G","H","J","K"}[i] };
        // Clicking a pad both selects the lane for the editor and plays it at velocity 110 without
        // recording.
        pads[i]=pad; pad.Click+=(s,e)=>{Select(lane);Hit(lane,110,false);}; row.Children.Add(pad);
        ComboBox length=new ComboBox { ItemsSource=Enumerable.Range(3,14).ToArray(),Width=54,VerticalAlignment=VerticalAlignment.Center }; lengths[i]=length;
        Grid.SetColumn(length,1); row.Children.Add(length);
        // Changing one lane's length leaves the other lanes alone, which is how polyrhythms with
        // different cycle lengths are made.
        length.SelectionChanged+=(s,e)=>{if(!refreshing&&length.SelectedItem!=null){session.Lanes[lane].Length=(int)length.SelectedItem;Publish();RefreshRows();}};
        StepView steps=new StepView { Lane=session.Lanes[i],Index=i,Engine=engine,ToolTip="Klicken oder ziehen: Step ein/aus · Rechtsklick: Anschlagstärke" };
        grids[i]=steps; Grid.SetColumn(steps,2); row.Children.Add(steps);
        // The grid reports a step index and velocity; the value is stored directly, so a velocity
        // of zero clears the step.
        steps.Edited=(n,velocity)=>{session.Lanes[lane].Steps[n]=velocity;Select(lane);Publish();steps.InvalidateVisual();};
        StackPanel controls=new StackPanel { Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Center };
        Grid.SetColumn(controls,3); row.Children.Add(controls);
        Button mute=new Button { Content="M",Padding=new Thickness(8,7,8,7),Margin=new Thickness(0,0,4,0),ToolTip="Spur stummschalten" };
        Button solo=new Button { Content="S",Padding=new Thickness(8,7,8,7),ToolTip="Spur solo" }; mutes[i]=mute; solos[i]=solo;
        controls.Children.Add(mute); controls.Children.Add(solo);
        Button fx=new Button { Content="FX",Padding=new Thickness(7,7,7,7),Margin=new Thickness(4,0,0,0),FontSize=10,
          ToolTip="Diese Spur durch SOUND LAB bearbeiten; ausgeschaltet bleibt sie trocken" };
        fxSwitches[i]=fx; controls.Children.Add(fx);
        fx.Click+=(s,e)=>{session.Lanes[lane].Fx=!session.Lanes[lane].Fx;Publish();RefreshRows();};
        mute.Click+=(s,e)=>{session.Lanes[lane].Mute=!session.Lanes[lane].Mute;Publish();RefreshRows();};
        solo.Click+=(s,e)=>{session.Lanes[lane].Solo=!session.Lanes[lane].Solo;Publish();RefreshRows();};
        // The level slider allows up to 1.5, that is 150 % of unity.
        Slider level=new Slider { Minimum=0,Maximum=1.5,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(7,0,10,0),ToolTip="Spurlautstärke 0–150 %" };
        levels[i]=level; Grid.SetColumn(level,4); row.Children.Add(level);
        level.ValueChanged+=(s,e)=>{if(!refreshing){session.Lanes[lane].Volume=level.Value;Publish();}};
        Button edit=new Button { Content="EDIT",FontSize=9,Padding=new Thickness(8,9,8,9),Margin=new Thickness(1,0,0,0),VerticalAlignment=VerticalAlignment.Center,Background=Color(i,.14) };
        Grid.SetColumn(edit,5); row.Children.Add(edit); edit.Click+=(s,e)=>Select(lane);
        Find<StackPanel>("Lanes").Children.Add(border);
      }
    }

    /// <summary>
    /// Wires the performance controls, page handling, song library, worked examples and sound
    /// cards, then opens the play view.
    /// </summary>
    void MakeStudio() {
      Find<Slider>("Energy").ValueChanged+=(s,e)=>{if(!refreshing){session.Energy=Find<Slider>("Energy").Value/100;Publish();RefreshPerformance();}};
      Find<Button>("GhostWriter").Click+=(s,e)=>{session.GhostWriter=!session.GhostWriter;Publish();RefreshPerformance();};
      Find<Button>("NavPlay").Click+=(s,e)=>ShowStudio(0);Find<Button>("NavBeats").Click+=(s,e)=>ShowStudio(1);
      Find<Button>("NavSound").Click+=(s,e)=>ShowStudio(2);Find<Button>("NavLab").Click+=(s,e)=>ShowStudio(3);
      // Only lanes still on factory sound get their kit default volume back; lanes holding
      // imported samples keep their level.
      Find<Button>("BalanceKit").Click+=(s,e)=>{for(int i=0;i<Session.Names.Length;i++)if(session.Lanes[i].Factory)session.Lanes[i].Volume=Drums.DefaultVolume(session.Kit,i);Publish();RefreshRows();Status("Kit-Pegel ausgewogen zurückgesetzt. Master und eigene Samples bleiben erhalten.");};
      Combo("PageCount").ItemsSource=new[]{1,2,4};
      // Shrinking the page count pulls the viewed page back inside range, for example from D to B
      // when switching to two pages.
      Combo("PageCount").SelectionChanged+=(s,e)=>{if(!refreshing&&Combo("PageCount").SelectedItem!=null){session.Pages=(int)Combo("PageCount").SelectedItem;selectedPage=Math.Min(selectedPage,session.Pages-1);Publish();RefreshPages();RefreshRows();Status(session.Pages+" aktive Seiten. Bei 16 Steps je Seite entspricht jede Seite einem 4/4-Takt.");}};
      for(int p=0;p<4;p++){int page=p;Button b=new Button { Content="ABCD"[p].ToString(),Width=26,Padding=new Thickness(0,8,0,8),Margin=new Thickness(1,0,1,0)};pageButtons[p]=b;Find<StackPanel>("PageButtons").Children.Add(b);b.Click+=(s,e)=>{selectedPage=page;RefreshPages();RefreshRows();};}
      // Copies 16 steps of every lane to the next page, wrapping around: with four pages, page D
      // (offset 48) is copied onto A (offset 0).
      Find<Button>("CopyPage").Click+=(s,e)=>{int target=(selectedPage+1)%session.Pages;foreach(Lane lane in session.Lanes)Array.Copy(lane.Steps,selectedPage*16,lane.Steps,target*16,16);Publish();RefreshRows();Status("Seite "+"ABCD"[selectedPage]+" nach "+"ABCD"[target]+" kopiert. Alle Spuren.");};
      Combo("BeatCategory").ItemsSource=new[]{"Alle 40 Beats","Electro / 80s","Hip-Hop / Breaks","Funk / Disco","Rock / Pop"};
      Combo("BeatCategory").SelectionChanged+=(s,e)=>{libraryPage=0;RefreshLibrary();};Combo("BeatCategory").SelectedIndex=0;
      Find<Button>("BeatPrevious").Click+=(s,e)=>{libraryPage--;RefreshLibrary();};Find<Button>("BeatNext").Click+=(s,e)=>{libraryPage++;RefreshLibrary();};
      Find<Button>("LoadSong").Click+=(s,e)=>LoadSong(selectedBeat);
      // Only one level of undo exists: restoring clears undoSession and disables the button until
      // another song or example is loaded.
      Find<Button>("UndoSong").Click+=(s,e)=>{if(undoSession==null)return;Stop();session=undoSession;undoSession=null;projectPath=null;selectedPage=0;RefreshAll();Find<Button>("UndoSong").IsEnabled=false;ShowStudio(0);Status("Stand vor dem letzten Song-Preset wiederhergestellt.");};
      MakeWorkshop();
      Grid sounds=Find<Grid>("SoundCards");
      for(int i=0;i<3;i++)sounds.ColumnDefinitions.Add(new ColumnDefinition());
      for(int i=0;i<2;i++)sounds.RowDefinitions.Add(new RowDefinition());
      for(int i=0;i<6;i++){int preset=i;StackPanel card=new StackPanel { Margin=new Thickness(14) };
        card.Children.Add(new TextBlock { Text="0"+(i+1)+"  /  SOUND WORLD",FontSize=10,Foreground=Brushes.LightPink,Margin=new Thickness(0,0,0,22) });
        card.Children.Add(new TextBlock { Text=DrumBus.Names[i],FontSize=25,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,14) });
        card.Children.Add(new TextBlock { Text=DrumBus.Descriptions[i],FontSize=13,Foreground=Brushes.LightSteelBlue,TextWrapping=TextWrapping.Wrap });
        Button b=new Button { Content=card,Margin=new Thickness(5),Padding=new Thickness(12),HorizontalContentAlignment=HorizontalAlignment.Left };soundButtons[i]=b;Grid.SetRow(b,i/3);Grid.SetColumn(b,i%3);sounds.Children.Add(b);
        b.Click+=(s,e)=>{session.FxPreset=preset;session.FxRecipe=null;session.FxLabel=null;Publish();RefreshFx();Status(DrumBus.Names[preset]+" ausgewählt. MIX oben dosiert den Charakter.");};
      }
      ShowStudio(0);
    }
    /// <summary>
    /// Applies the song to a throwaway Session just to read the FX mix it would set, so the tooltip
    /// can show that percentage.
    /// </summary>
    static string MixDescription(SongBeat song){
      Session mix=BeatLibrary.Apply(song,new Session(),true);
      return "Eigener Song-Mix: "+Math.Round(mix.FxMix*100)+" % Effekt, leise Hats";
    }

    /// <summary>
    /// Loads a library song as the new project while keeping a copy of the old one for undo.
    /// </summary>
    void LoadSong(SongBeat beat) {
      EndPreview();
      // The playing state is read before Stop, so playback can resume with the new song; the
      // BeatKit checkbox decides whether BeatLibrary.Apply also swaps the kit.
      bool play=engine.Playing;undoSession=session.Copy();Stop();selectedBeat=beat;session=BeatLibrary.Apply(beat,session,Find<CheckBox>("BeatKit").IsChecked??false);
      projectPath=null;selectedPage=0;RefreshAll();
      Find<Button>("UndoSong").IsEnabled=true;
      // Playback restarts only if it was running before and output can be opened.
      RefreshLibrary();ShowStudio(0);if(play&&EnsureOutput())engine.Start();
      Status(beat.Title+" · eigener Song-Mix geladen · ZURÜCK in BEATS stellt den vorherigen Stand wieder her.");
    }
    /// <summary>
    /// Starts auditioning a song without replacing the session; the engine plays the candidate
    /// until EndPreview.
    /// </summary>
    void BeginPreview(SongBeat beat,Button button){
      if(!EnsureOutput())return;
      // The candidate is built from the current session in the same way LoadSong builds it, so the
      // preview matches what loading would give.
      Session candidate=BeatLibrary.Apply(beat,session,Find<CheckBox>("BeatKit").IsChecked??false);
      previewTitle=beat.Title;previewButton=button;button.Background=(Brush)new BrushConverter().ConvertFromString("#387D70");
      engine.BeginAudition(candidate);
      Status("Vorhören: "+beat.Title+" · loslassen, um zum Hauptbeat zurückzukehren.");
    }
    /// <summary>
    /// Returns early when nothing is auditioning, which makes it safe to call from many places such
    /// as Stop, window deactivation and mouse-capture loss.
    /// </summary>
    void EndPreview(){
      if(!engine.Auditioning)return;
      engine.EndAudition();if(previewButton!=null)previewButton.Background=(Brush)new BrushConverter().ConvertFromString("#32495F");previewButton=null;previewTitle=null;
      Status(engine.Playing?"Vorhören beendet. Hauptbeat läuft an gleicher Position weiter.":"Vorhören beendet. Hauptbeat bleibt angehalten.");
    }

    /// <summary>
    /// Builds a 2 × 2 grid of cards from the first four ProductionLab examples; clicking one loads
    /// it in the same way LoadSong does, including undo and resuming playback.
    /// </summary>
    void MakeWorkshop() {
      Grid cards=Find<Grid>("WorkshopCards");
      for(int i=0;i<2;i++){cards.ColumnDefinitions.Add(new ColumnDefinition());cards.RowDefinitions.Add(new RowDefinition());}
      for(int i=0;i<4;i++){int index=i;ProductionExample example=ProductionLab.Examples[i];StackPanel content=new StackPanel { Margin=new Thickness(14) };
        content.Children.Add(new TextBlock { Text=example.Title,FontSize=24,FontWeight=FontWeights.SemiBold,Foreground=Brushes.Wheat });
        content.Children.Add(new TextBlock { Text=example.Subtitle,FontSize=13,Foreground=Brushes.Aquamarine,Margin=new Thickness(0,8,0,12) });
        content.Children.Add(new TextBlock { Text=example.Lesson,FontSize=13,Foreground=Brushes.LightSteelBlue,TextWrapping=TextWrapping.Wrap,LineHeight=22 });
        Button b=new Button { Content=content,Margin=new Thickness(5),Padding=new Thickness(8),Background=(Brush)new BrushConverter().ConvertFromString("#253046"),HorizontalContentAlignment=HorizontalAlignment.Left };
        Grid.SetRow(b,i/2);Grid.SetColumn(b,i%2);cards.Children.Add(b);
        b.Click+=(s,e)=>{EndPreview();bool play=engine.Playing;undoSession=session.Copy();Stop();session=ProductionLab.Create(index,session);projectPath=null;selectedPage=0;RefreshAll();Find<Button>("UndoSong").IsEnabled=true;ShowStudio(0);if(play&&EnsureOutput())engine.Start();Status(example.Title+" geladen · "+example.Subtitle+" · Anleitung in WERKSTATT.");};
      }
    }
    /// <summary>
    /// Shows exactly one of the four panels for views 0 to 3 and highlights the matching navigation
    /// button.
    /// </summary>
    void ShowStudio(int view) {
      studioView=view;Find<Grid>("PlayPanel").Visibility=view==0?Visibility.Visible:Visibility.Collapsed;
      Find<Grid>("LibraryPanel").Visibility=view==1?Visibility.Visible:Visibility.Collapsed;
      Find<Grid>("SoundPanel").Visibility=view==2?Visibility.Visible:Visibility.Collapsed;
      Find<Grid>("WorkshopPanel").Visibility=view==3?Visibility.Visible:Visibility.Collapsed;
      string[] names={"NavPlay","NavBeats","NavSound","NavLab"};
      for(int i=0;i<4;i++)Find<Button>(names[i]).Background=(Brush)new BrushConverter().ConvertFromString(view==i?"#355F65":"#202D43");
      RefreshPages();
    }
    /// <summary>
    /// Pages beyond session.Pages are disabled but stay visible; the copy button label names the
    /// source and the wrapping target page, such as "D→A" with four pages.
    /// </summary>
    void RefreshPages() {
      refreshing=true;Combo("PageCount").SelectedItem=session.Pages;
      for(int i=0;i<4;i++){pageButtons[i].IsEnabled=i<session.Pages;pageButtons[i].Background=(Brush)new BrushConverter().ConvertFromString(i==selectedPage?"#397F80":"#24304A");pageButtons[i].ToolTip="Seite "+"ABCD"[i]+" anzeigen. Die Ansicht ändert die Wiedergabereihenfolge nicht.";}
      Find<Button>("CopyPage").IsEnabled=session.Pages>1;
      Find<Button>("CopyPage").Content=session.Pages==1?"→":"ABCD"[selectedPage]+"→"+"ABCD"[(selectedPage+1)%session.Pages];
      Find<TextBlock>("NavHint").Text=studioView==0?"ANSICHT "+"ABCD"[selectedPage]+" · "+session.Pages+(session.Pages==1?" SEITE":" SEITEN"):studioView==1?"40 SONG-GROOVES · VORHERIGER STAND BLEIBT ABRUFBAR":studioView==2?"6 KLANGWELTEN · EIN MIX-REGLER":"HÖREN · VERÄNDERN · VERSTEHEN";
      refreshing=false;
    }
    /// <summary>
    /// A card is highlighted only when no custom recipe is active and its index is the current
    /// preset.
    /// </summary>
    void RefreshSoundCards() { for(int i=0;i<6;i++)if(soundButtons[i]!=null)soundButtons[i].Background=(Brush)new BrushConverter().ConvertFromString(session.FxRecipe==null&&session.FxPreset==i?"#5A3D68":"#1D2B43"); }
    /// <summary>
    /// Filters the library by category and shows it in pages of 20 tiles, rebuilding the tiles on
    /// each call.
    /// </summary>
    void RefreshLibrary() {
      SongBeat[] filtered=BeatLibrary.All;
      string category=Combo("BeatCategory").SelectedItem as string;
      filtered=filtered.Where(b=>category==null||category=="Alle 40 Beats"||b.Category==category).ToArray();
      // Page count rounds up with a minimum of one: 40 beats give 2 pages, 7 beats give 1; the
      // page index is clamped into that range.
      int pageCount=Math.Max(1,(filtered.Length+19)/20);libraryPage=Math.Max(0,Math.Min(pageCount-1,libraryPage));
      // If the selected beat is not on the shown page, the first beat of the page becomes
      // selected.
      if(!filtered.Skip(libraryPage*20).Take(20).Contains(selectedBeat))selectedBeat=filtered[libraryPage*20];
      Grid grid=Find<Grid>("BeatCards");grid.Children.Clear();
      // The 4 × 5 grid definitions are added only on the first call, since the grid is reused.
      if(grid.ColumnDefinitions.Count==0){for(int i=0;i<4;i++)grid.ColumnDefinitions.Add(new ColumnDefinition());for(int i=0;i<5;i++)grid.RowDefinitions.Add(new RowDefinition());}
      for(int i=0;i<20&&libraryPage*20+i<filtered.Length;i++){SongBeat beat=filtered[libraryPage*20+i];
        StackPanel text=new StackPanel();text.Children.Add(new TextBlock { Text=beat.Title,FontSize=15,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text=beat.Artist,FontSize=10,Foreground=Brushes.LightSteelBlue,Margin=new Thickness(0,5,0,0),TextWrapping=TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text="≈ "+beat.Bpm+" BPM  ·  A/B",FontSize=10,Foreground=Brushes.Aquamarine,Margin=new Thickness(0,5,0,0) });
        Button b=new Button { Content=text,ToolTip=beat.Note+" · "+MixDescription(beat),Margin=new Thickness(4),Padding=new Thickness(12,6,12,6),Background=(Brush)new BrushConverter().ConvertFromString(beat==selectedBeat?"#345C65":"#1C2A40")};
        // Tile i sits at row i/4 and column i%4, so tile 13 is in row 3, column 1.
        Grid.SetRow(b,i/4);Grid.SetColumn(b,i%4);
        Grid overlay=new Grid();overlay.Children.Add(b);
        Button listen=new Button{Content="🔊",Width=29,Height=27,Padding=new Thickness(2),FontSize=13,
          FontFamily=new FontFamily("Segoe UI Symbol"),HorizontalAlignment=HorizontalAlignment.Right,
          VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(0,7,7,0),
          Background=(Brush)new BrushConverter().ConvertFromString("#32495F"),
          ToolTip="Gedrückt halten: vorhören. Loslassen: Hauptbeat läuft an gleicher Position weiter.",
          Tag="BeatPreview"};
        overlay.Children.Add(listen);Grid.SetRow(overlay,i/4);Grid.SetColumn(overlay,i%4);grid.Children.Add(overlay);
        // Holding the speaker button previews; capturing the mouse makes the release arrive here
        // even if the pointer has moved off the button.
        listen.PreviewMouseLeftButtonDown+=(s,e)=>{BeginPreview(beat,listen);listen.CaptureMouse();e.Handled=true;};
        listen.PreviewMouseLeftButtonUp+=(s,e)=>{EndPreview();listen.ReleaseMouseCapture();e.Handled=true;};
        // Losing capture for any other reason also ends the preview, so a preview cannot be left
        // running.
        listen.LostMouseCapture+=(s,e)=>EndPreview();
        // A key held down repeats KeyDown, so the preview starts only when none is running yet.
        listen.PreviewKeyDown+=(s,e)=>{if(e.Key==Key.Space||e.Key==Key.Return){if(!engine.Auditioning)BeginPreview(beat,listen);e.Handled=true;}};
        listen.PreviewKeyUp+=(s,e)=>{if(e.Key==Key.Space||e.Key==Key.Return){EndPreview();e.Handled=true;}};
        b.Click+=(s,e)=>{selectedBeat=beat;LoadSong(beat);};
      }
      Find<TextBlock>("BeatInfo").Text="Kachel lädt sofort · 🔊 gedrückt halten zum Vorhören · "+selectedBeat.Title;
      Find<TextBlock>("BeatPageLabel").Text=(libraryPage+1)+" / "+pageCount;Find<Button>("BeatPrevious").IsEnabled=libraryPage>0;Find<Button>("BeatNext").IsEnabled=libraryPage+1<pageCount;
    }
    /// <summary>
    /// Favorite buttons: a plain click loads the slot and a click with Shift held saves into it.
    /// </summary>
    void MakeFavorites() {
      for(int i=0;i<5;i++){int slot=i;Button b=new Button { Width=90,Margin=new Thickness(5,0,0,0),Padding=new Thickness(8,8,8,8),FontSize=11 };favorites[i]=b;
        b.Click+=(s,e)=>{if((Keyboard.Modifiers&ModifierKeys.Shift)!=0)SaveFavorite(slot);else LoadFavorite(slot);};
        b.ToolTip="Favorit "+(i+1)+": Zahl lädt · Umschalt+Zahl speichert";Find<StackPanel>("Favorites").Children.Add(b);}
    }
    /// <summary>
    /// Hands the current session to the engine; every handler that changes session data calls it so
    /// playback follows the edit.
    /// </summary>
    void Publish() { engine.Publish(session); }
    /// <summary>
    /// Selecting a lane also cancels MIDI learn, so a learn started for one lane cannot assign a
    /// note to another.
    /// </summary>
    void Select(int lane) { selected=lane; learning=false; RefreshRows(); RefreshEditor(); }

    /// <summary>
    /// Brings every control in line with the session after it has been replaced, then publishes it.
    /// </summary>
    void RefreshAll() {
      refreshing=true;Find<CheckBox>("Loop").IsChecked=session.Loop;Find<TextBox>("Title").Text=session.Title;Combo("Kit").SelectedIndex=session.Kit;refreshing=false;
      // Keeps the viewed page valid when the new session has fewer pages.
      selectedPage=Math.Min(selectedPage,session.Pages-1);
      RefreshPerformance();RefreshTransport();RefreshFx();RefreshPages();RefreshRows();RefreshEditor();RefreshFavorites();Publish();
    }
    void RefreshPerformance() {
      refreshing=true;Find<Slider>("Energy").Value=session.Energy*100;Find<TextBlock>("EnergyLabel").Text="ENERGY "+Math.Round(session.Energy*100)+" %";
      Find<Button>("GhostWriter").Content=session.GhostWriter?"GHOST WRITER AN":"GHOST WRITER";
      Find<Button>("GhostWriter").Background=(Brush)new BrushConverter().ConvertFromString(session.GhostWriter?"#78614A":"#24304A");
      refreshing=false;
    }
    /// <summary>
    /// Half and double time buttons light up only when the rate is exactly 0.5 or 2.
    /// </summary>
    void RefreshTransport() {
      refreshing=true;Find<Button>("HalfTime").Background=(Brush)new BrushConverter().ConvertFromString(session.Rate==.5?"#397F80":"#29384F");
      Find<Button>("DoubleTime").Background=(Brush)new BrushConverter().ConvertFromString(session.Rate==2?"#875FB0":"#29384F");
      Find<Button>("HalfTime").ToolTip="½× · effektiv "+(session.Bpm*.5).ToString("0.#")+" BPM · erneut klicken: 1×";
      Find<Button>("DoubleTime").ToolTip="2× · effektiv "+(session.Bpm*2).ToString("0.#")+" BPM · erneut klicken: 1×";
      Find<Slider>("Tempo").Value=session.Bpm;Find<Slider>("Swing").Value=session.Swing*100;Find<Slider>("Dilla").Value=session.Dilla*100;Find<TextBlock>("DillaLabel").Text="DILLA "+(int)Math.Round(session.Dilla*100)+" %";Find<Slider>("Master").Value=session.Volume*100;
      // The BPM box is left alone while the user is typing in it, so their input is not
      // overwritten.
      if(!Find<TextBox>("Bpm").IsKeyboardFocusWithin)Find<TextBox>("Bpm").Text=session.Bpm.ToString("0.#",CultureInfo.CurrentCulture);
      Find<TextBlock>("SwingLabel").Text="SWING "+(int)Math.Round(session.Swing*100)+" %";
      Find<TextBlock>("MasterLabel").Text="MASTER "+(int)Math.Round(session.Volume*100)+" %";
      refreshing=false;
    }
    /// <summary>
    /// A custom recipe shows its own label; otherwise the description of the selected preset is
    /// shown.
    /// </summary>
    void RefreshFx() {
      refreshing=true;Combo("FxPreset").SelectedIndex=session.FxPreset;Find<Slider>("FxMix").Value=session.FxMix*100;
      // FxLabel is only read when FxRecipe is set; preset changes clear both together.
      Find<TextBlock>("FxDescription").Text=session.FxRecipe==null?DrumBus.Descriptions[session.FxPreset]:session.FxLabel+" · Sättigung / Raum / Echo";
      Find<TextBlock>("FxMixLabel").Text="MIX "+Math.Round(session.FxMix*100)+" %"+(session.FxBypass?" · BYPASS":session.FxMix==0?" · DRY":" · ACTIVE");
      Find<Button>("FxBypass").Content=session.FxBypass?"BYPASS AN":"BYPASS";
      Find<Button>("FxBypass").Background=(Brush)new BrushConverter().ConvertFromString(session.FxBypass?"#965B46":"#3B3451");
      refreshing=false;RefreshSoundCards();
    }

    /// <summary>
    /// Copies each lane's state to its row, and points each step grid at the current session, lane
    /// and page.
    /// </summary>
    void RefreshRows() {
      refreshing=true;
      for(int i=0;i<Session.Names.Length;i++) {
        Lane lane=session.Lanes[i];lengths[i].SelectedItem=lane.Length;levels[i].Value=lane.Volume;
        grids[i].Spec=session;grids[i].Lane=lane;grids[i].Page=selectedPage;grids[i].Pages=session.Pages;
        grids[i].InvalidateVisual();
        // Factory lanes show the kit family: kits below 3 show TR-808 for lanes 0–5; kit 3 shows
        // LINN and kits 4 and above DMX for lanes 0–6; the remaining lanes show SYNTH, and
        // imported samples show SAMPLE.
        padLabels[i].Text="MIDI "+lane.Note+(lane.Factory?(session.Kit>=3?(i<7?(session.Kit==3?" · LINN":" · DMX"):" · SYNTH"):(i<6?" · TR-808":" · SYNTH")):" · SAMPLE");
        fxSwitches[i].Background=(Brush)new BrushConverter().ConvertFromString(lane.Fx?"#644274":"#24304A");
        fxSwitches[i].Opacity=lane.Fx?1:.55;
        mutes[i].Background=lane.Mute?Paint.Color(System.Windows.Media.Color.FromRgb(204,79,119),.8):Paint.Color(System.Windows.Media.Color.FromRgb(40,55,78),.8);
        solos[i].Background=lane.Solo?Color(i,.7):Paint.Color(System.Windows.Media.Color.FromRgb(40,55,78),.8);
        rowBorders[i].BorderBrush=Color(i,selected==i?.65:.1);
      }
      // The shared length box shows a value only when all lanes have the same length and is
      // blanked otherwise.
      int length=session.Lanes[0].Length; Combo("AllSteps").SelectedItem=session.Lanes.All(l=>l.Length==length)?(object)length:null;
      refreshing=false;
    }
    /// <summary>
    /// Points the waveform view and editor controls at the selected lane.
    /// </summary>
    void RefreshEditor() {
      refreshing=true; Lane lane=session.Lanes[selected]; wave.Lane=lane; wave.Index=selected; wave.InvalidateVisual();
      Find<TextBlock>("ClipTitle").Text=lane.Name+" / SAMPLE EDITOR"; Find<TextBlock>("ClipTitle").Foreground=Color(selected,1);
      Find<TextBlock>("SourceName").Text=lane.Clip.Name; Find<Slider>("Pitch").Value=lane.Pitch; Find<Slider>("Pan").Value=lane.Pan;
      Find<Button>("Learn").Content=learning?"Warte auf MIDI …":"MIDI lernen"; refreshing=false;
      RefreshEditorLabels(); RefreshTrim();
    }
    /// <summary>
    /// Pitch is shown with a sign, such as +3 or −2 semitones.
    /// </summary>
    void RefreshEditorLabels() {
      Lane lane=session.Lanes[selected];Find<TextBlock>("PitchLabel").Text="PITCH "+lane.Pitch.ToString("+0;-0;0")+" st";
      // Pan within ±0.02 reads as centre; otherwise it shows a truncated percentage, so −0.457
      // reads "45 % L".
      Find<TextBlock>("PanLabel").Text="PAN "+(Math.Abs(lane.Pan)<.02?"MITTE":(int)(Math.Abs(lane.Pan)*100)+(lane.Pan<0?" % L":" % R"));
    }
    /// <summary>
    /// Trim positions are stored in samples and shown in milliseconds at 48 samples per
    /// millisecond, so 4800 samples show as 100.
    /// </summary>
    void RefreshTrim() {
      Lane lane=session.Lanes[selected]; refreshing=true;
      Find<TextBox>("TrimStart").Text=(lane.Start/48.0).ToString("0.#",CultureInfo.CurrentCulture);
      Find<TextBox>("TrimEnd").Text=(lane.End/48.0).ToString("0.#",CultureInfo.CurrentCulture);
      Find<TextBlock>("TrimInfo").Text=((lane.End-lane.Start)/48.0).ToString("0.#")+" ms · Original "+(lane.Clip.Count/(double)BeatEngine.SampleRate).ToString("0.00")+" s"; refreshing=false; wave.InvalidateVisual();
    }

    /// <summary>
    /// Tries the current culture first, then the invariant one: under a comma culture such as
    /// German, "12.5" fails the first parse because Float allows no group separators, then parses
    /// as 12.5; NaN and infinity are rejected.
    /// </summary>
    static bool Number(string text,out double value) { return (double.TryParse(text,NumberStyles.Float,CultureInfo.CurrentCulture,out value) || double.TryParse(text,NumberStyles.Float,CultureInfo.InvariantCulture,out value)) && !double.IsNaN(value) && !double.IsInfinity(value); }
    /// <summary>
    /// Pressing the active rate again resets it to 1×; otherwise that rate is set.
    /// </summary>
    void SetRate(double rate){session.Rate=session.Rate==rate?1:rate;Publish();RefreshTransport();Status("Geschwindigkeit: "+session.Rate.ToString("0.##")+"× · effektiv "+session.EffectiveBpm.ToString("0.#")+" BPM. Sounds und Steps bleiben erhalten.");}
    /// <summary>
    /// Accepted input is clamped to 30–260 BPM; the box is then rewritten from the session, so
    /// unreadable text reverts to the stored tempo.
    /// </summary>
    void CommitBpm() { if(refreshing)return; double value; if(Number(Find<TextBox>("Bpm").Text,out value)) {session.Bpm=Math.Max(30,Math.Min(260,value));Publish();} Find<TextBox>("Bpm").Text=session.Bpm.ToString("0.#");RefreshTransport();}
    /// <summary>
    /// Both boxes must parse for either value to change; otherwise RefreshTrim just restores the
    /// stored values.
    /// </summary>
    void CommitTrim() {
      if(refreshing)return; Lane lane=session.Lanes[selected]; double a,b;
      if(Number(Find<TextBox>("TrimStart").Text,out a)&&Number(Find<TextBox>("TrimEnd").Text,out b)) {
        // Input is clamped to 0–30000 ms and converted to samples, then Start is kept inside the
        // clip: for a 24000-sample clip, 10 ms gives 480.
        lane.Start=Math.Max(0,Math.Min(lane.Clip.Count-1,(int)(Math.Min(30000,Math.Max(0,a))*48)));
        // End stays at least one sample after Start and within the clip, so 900 ms (43200) becomes
        // 24000 for that clip.
        lane.End=Math.Max(lane.Start+1,Math.Min(lane.Clip.Count,(int)(Math.Min(30000,Math.Max(0,b))*48)));Publish();
      } RefreshTrim();
    }
    /// <summary>
    /// Creates the audio output on first need and reuses it afterwards; returns false when opening
    /// fails.
    /// </summary>
    bool EnsureOutput() {
      if(output!=null)return true; SoundOutput created=new SoundOutput(engine);
      // With no device item selected, uint.MaxValue is passed as the device id; a failed start
      // disposes the half-built output and stops the engine.
      try{SoundDevice device=Combo("Outputs").SelectedItem as SoundDevice;created.Start(device==null?uint.MaxValue:device.Id);output=created;return true;}
      catch(Exception error){created.Dispose();engine.Playing=false;Status(error.Message);return false;}
    }
    /// <summary>
    /// Play is ignored during an audition, so the main beat cannot start under a preview.
    /// </summary>
    void TogglePlay() { if(engine.Auditioning)return;if(engine.Playing)Stop();else if(EnsureOutput()){engine.Start();Status("Sequencer läuft. A S D F G H J K spielen Pads · REC nimmt auf.");} }
    void Stop() { EndPreview();engine.Stop();Find<Button>("Play").Content="▶ PLAY"; }
    /// <summary>
    /// Plays a lane at once and, when record is requested, REC is ticked and the sequencer runs,
    /// writes the velocity into the step the engine picks for this lane.
    /// </summary>
    void Hit(int lane,int velocity,bool record) {
      if(engine.Auditioning)return;if(!EnsureOutput())return;engine.Trigger(lane,velocity,true);
      if(record&&Find<CheckBox>("Record").IsChecked==true&&engine.Playing) {
        int step=engine.RecordStep(lane);session.Lanes[lane].Steps[step]=velocity;Publish();grids[lane].InvalidateVisual();
      }
    }
    /// <summary>
    /// Estimates tempo from the intervals between recent taps.
    /// </summary>
    void Tap() {
      // A pause of over 2.2 s starts a new series; only the last seven taps are kept.
      double now=clock.Elapsed.TotalSeconds; if(taps.Count>0&&now-taps[taps.Count-1]>2.2)taps.Clear(); taps.Add(now); if(taps.Count>7)taps.RemoveAt(0);
      // Intervals of 0.18 s or less are dropped; BPM is 60 divided by the average interval, so
      // taps at 0, 0.5 and 1.0 s give 120, clamped to 30–260.
      if(taps.Count>1){double[] intervals=Enumerable.Range(1,taps.Count-1).Select(i=>taps[i]-taps[i-1]).Where(v=>v>.18).ToArray();if(intervals.Length>0){session.Bpm=Math.Max(30,Math.Min(260,Math.Round(60/intervals.Average(),1)));Publish();RefreshTransport();Status("Tap-Tempo: "+session.Bpm.ToString("0.#")+" BPM · Taste T tappt ebenfalls.");}}
      else Status("Tap-Tempo: Noch einmal im gewünschten Puls tippen.");
    }
    /// <summary>
    /// Runs every 25 ms on the dispatcher to update visuals, detect output errors and rescan MIDI.
    /// </summary>
    void Animate() {
      // A pad glows after a hit and fades over 0.16 s: 0.08 s after a hit its alpha is 0.12 + 0.5
      // × 0.55 ≈ 0.40; LastHit is read with Interlocked because the audio side writes it.
      for(int i=0;i<Session.Names.Length;i++){double age=(engine.Frame-Interlocked.Read(ref engine.LastHit[i]))/(double)BeatEngine.SampleRate;pads[i].Background=Color(i,.12+Math.Max(0,1-age/.16)*.55);grids[i].InvalidateVisual();}
      Find<Button>("Play").Content=engine.Playing?"Ⅱ STOP":"▶ PLAY";Find<ProgressBar>("Meter").Value=engine.Peak;
      // Page and step come from the engine tick and the selected lane's length: with length 16,
      // tick 37 and 4 pages this shows page C, step 6.
      Find<TextBlock>("Position").Text=engine.Auditioning?"VORHÖREN · "+previewTitle:engine.Playing?"SPIELT "+"ABCD"[Math.Max(0,engine.Tick)/session.Lanes[selected].Length%session.Pages]+" · STEP "+(Math.Max(0,engine.Tick)%session.Lanes[selected].Length+1)+" / "+session.Lanes[selected].Name:"STOPPED / 48 kHz";
      // An error reported by the output disposes it and stops the engine; the next play or hit
      // opens a new one.
      if(output!=null&&output.Error!=null){string error=output.Error;output.Dispose();output=null;engine.Playing=false;Status(error);}
      // Every 160 ticks, about every 4 s, MIDI devices are rescanned, and the connection is
      // rebuilt only if the list changed.
      if(++ticks%160==0)RefreshMidi(false);
    }
    /// <summary>
    /// Slots 0–4 map to Favorite-1 to Favorite-5 in the data folder.
    /// </summary>
    string Slot(int slot) { return Path.Combine(dataRoot,"Favorite-"+(slot+1)+".beatlab"); }
    /// <summary>
    /// In rendering mode every slot reads as empty without looking at the disk.
    /// </summary>
    void RefreshFavorites() { for(int i=0;i<5;i++) { bool used=!rendering&&File.Exists(Slot(i));favorites[i].Content=(i+1)+" · "+(used?"FAVORIT":"LEER");favorites[i].Background=Paint.Color(System.Windows.Media.Color.FromRgb(used?(byte)45:(byte)35,used?(byte)86:(byte)48,used?(byte)88:(byte)72),1); } }
    void SaveFavorite(int slot) { try{Projects.Save(Slot(slot),session);RefreshFavorites();Status("Favorit "+(slot+1)+" gespeichert: "+session.Title+" · inklusive Samples und Zuschnitten.");}catch(Exception ex){Status(ex.Message);} }
    void LoadFavorite(int slot) { if(!File.Exists(Slot(slot))){Status("Favorit "+(slot+1)+" ist leer. Umschalt+"+(slot+1)+" speichert den aktuellen Beat.");return;}Load(Slot(slot),false); }
    /// <summary>
    /// Only a file opened by name becomes projectPath; favorites pass false, so a later save asks
    /// for a path instead of writing into the slot.
    /// </summary>
    void Load(string path,bool named) {
      try{Session loaded=Projects.Load(path);Stop();session=loaded;projectPath=named?path:null;RefreshAll();Status("Geladen: "+session.Title+". Wiedergabe bleibt angehalten.");}
      catch(Exception ex){Status("Öffnen fehlgeschlagen: "+ex.Message);}
    }
    void Open() { OpenFileDialog dialog=new OpenFileDialog { Filter="Grid Lab|*.beatlab",Title="Beat-Lab-Projekt öffnen" }; if(dialog.ShowDialog(window)==true)Load(dialog.FileName,true); }
    /// <summary>
    /// Replaces each character that is invalid in file names with '-' and falls back to "Beat" for
    /// a blank title.
    /// </summary>
    string FileName() { string name=session.Title;foreach(char c in Path.GetInvalidFileNameChars())name=name.Replace(c,'-');return string.IsNullOrWhiteSpace(name)?"Beat":name; }
    /// <summary>
    /// Saves to the current project path, or asks for one when there is none or when choose is true
    /// (Ctrl+Shift+S).
    /// </summary>
    void Save(bool choose) {
      string path=projectPath;
      if(path==null||choose){SaveFileDialog dialog=new SaveFileDialog { Filter="Grid Lab|*.beatlab",FileName=FileName()+".beatlab" };if(dialog.ShowDialog(window)!=true)return;path=dialog.FileName;}
      try{Projects.Save(path,session);projectPath=path;Status("Projekt gespeichert – alle Samples sind eingebettet.");}catch(Exception ex){Status("Speichern fehlgeschlagen: "+ex.Message);}
    }
    /// <summary>
    /// Reads a WAV file on a worker task and puts it into the lane that was selected when the
    /// import began.
    /// </summary>
    void Import() {
      OpenFileDialog dialog=new OpenFileDialog { Title="Drum-Sample importieren",Filter="WAV Audio|*.wav" };if(dialog.ShowDialog(window)!=true)return;Stop();int lane=selected;Session target=session;
      Find<Button>("Import").IsEnabled=false;Status("Sample wird gelesen und bei Bedarf auf 48 kHz umgerechnet …");
      // Reading and any 48 kHz conversion run off the UI thread; the continuation goes back
      // through the dispatcher before touching controls.
      Task.Factory.StartNew(delegate {using(FileStream stream=File.OpenRead(dialog.FileName)){Clip imported=WaveFiles.Read(stream);imported.Name=Path.GetFileName(dialog.FileName);return imported;}})
        .ContinueWith(task=>window.Dispatcher.BeginInvoke(new Action(delegate {
          if(closing)return;Find<Button>("Import").IsEnabled=true;
          if(task.IsFaulted){Status("Import: "+task.Exception.GetBaseException().Message);return;}
          // If the session was replaced while reading, the sample is dropped so it does not land
          // in another project.
          if(!ReferenceEquals(session,target)){Status("Import verworfen: Das Projekt wurde inzwischen gewechselt.");return;}
          // The trim range is reset to the whole new clip and the lane is marked as no longer
          // factory.
          Lane destination=session.Lanes[lane];destination.Clip=task.Result;destination.Start=0;destination.End=destination.Clip.Count;destination.Factory=false;Select(lane);Publish();Status("Sample geladen. IN/OUT-Griffe zum Zuschneiden ziehen; das Original bleibt erhalten.");
        })));
    }
    /// <summary>
    /// Renders the beat to a WAV file on a worker task; the exporting flag blocks a second export
    /// meanwhile.
    /// </summary>
    void Export() {
      if(exporting)return;
      SaveFileDialog dialog=new SaveFileDialog { Title="Beat als 24-Bit-WAV exportieren",Filter="WAV Audio|*.wav",FileName=FileName()+".wav" };if(dialog.ShowDialog(window)!=true)return;
      // Export lengths by list index are 16, 64, 128 and 256 steps; a negative index uses the
      // first entry. The session copy keeps the export unaffected by edits made while it runs.
      int[] lengths={16,64,128,256};int steps=lengths[Math.Max(0,Combo("ExportLength").SelectedIndex)];Session snapshot=session.Copy();exporting=true;Find<Button>("Export").IsEnabled=false;
      Status("Export läuft: Stereo 48 kHz / 24 Bit inklusive zwei Sekunden Ausklang …");
      Task.Factory.StartNew(delegate {BeatEngine.Export(dialog.FileName,snapshot,steps);}).ContinueWith(task=>window.Dispatcher.BeginInvoke(new Action(delegate {
        if(closing)return;exporting=false;Find<Button>("Export").IsEnabled=true;
        Status(task.IsFaulted?"Export: "+task.Exception.GetBaseException().Message:"WAV gespeichert: "+Path.GetFileName(dialog.FileName)+" · Stereo 48 kHz / 24 Bit.");
      })));
    }
    /// <summary>
    /// Rescans MIDI inputs; without force it returns when the id:name list has not changed.
    /// </summary>
    void RefreshMidi(bool force) {
      List<MidiDevice> devices=MidiInput.Devices();var current=Combo("MidiDevices").ItemsSource as List<MidiDevice>;
      // Lists are compared as strings of id:name pairs joined with '|', so a change in order also
      // counts as a change.
      if(!force&&current!=null&&string.Join("|",current.Select(d=>d.Id+":"+d.Name))==string.Join("|",devices.Select(d=>d.Id+":"+d.Name)))return;
      // The previous device is looked up again by name, falling back to the first device when it
      // is gone.
      string previous=connected;generation++;midi.Dispose();refreshing=true;Combo("MidiDevices").ItemsSource=devices;
      Combo("MidiDevices").SelectedItem=devices.FirstOrDefault(d=>d.Name==previous)??devices.FirstOrDefault();refreshing=false;ConnectMidi();
    }
    /// <summary>
    /// Opens the selected MIDI input and routes its packets to Midi on the dispatcher.
    /// </summary>
    void ConnectMidi() {
      int token=++generation;midi.Dispose();connected=null;MidiDevice device=Combo("MidiDevices").SelectedItem as MidiDevice;
      if(device==null){Find<TextBlock>("MidiLabel").Text="MIDI · KEIN GERÄT";return;}
      // Each callback keeps the token of its connection and runs only while that token equals
      // generation, so packets queued from a replaced or closed device are dropped.
      try{midi.Received=packet=>{if(closing)return;window.Dispatcher.BeginInvoke(new Action(()=>{if(!closing&&token==generation)Midi(packet);}));};midi.Open(device.Id);connected=device.Name;Find<TextBlock>("MidiLabel").Text="MIDI · VERBUNDEN";}
      catch(Exception error){Find<TextBlock>("MidiLabel").Text="MIDI · NICHT VERBUNDEN";Status(error.Message);}
    }
    /// <summary>
    /// Handles one short MIDI message: transport, note-on for pads and learn, and control changes
    /// for mixer and performance controls.
    /// </summary>
    void Midi(uint packet) {
      // The low byte is the status, bits 8–14 the note or controller number and bits 16–22 the
      // velocity or value; the message type is the status with the channel bits masked off.
      int status=(int)(packet&255);int message=status&240;int key=(int)(packet>>8&127);int velocity=(int)(packet>>16&127);
      // MIDI real-time Start, Continue and Stop drive the transport.
      if(status==250){if(EnsureOutput())engine.Start();return;}if(status==251){if(EnsureOutput())engine.Continue();return;}if(status==252){Stop();return;}
      // Note-on with velocity 0 counts as note-off under MIDI and is ignored.
      if(message==144&&velocity>0) {
        // In learn mode a note already used by another lane is refused; otherwise it is assigned
        // to the selected lane and learning ends.
        if(learning){for(int i=0;i<Session.Names.Length;i++)if(i!=selected&&session.Lanes[i].Note==key){Status("Diese MIDI-Note ist bereits "+session.Lanes[i].Name+" zugeordnet. Andere Taste wählen.");return;}session.Lanes[selected].Note=key;learning=false;Publish();RefreshRows();RefreshEditor();Status("MIDI-Note "+key+" ist jetzt "+session.Lanes[selected].Name+" zugeordnet.");}
        // Every lane whose note matches is played and recorded, including the lane that was just
        // learned.
        for(int i=0;i<Session.Names.Length;i++)if(session.Lanes[i].Note==key)Hit(i,velocity,true);
      }
      // Continuous controllers set values scaled from 0–127; switch controllers act only on a
      // rising press.
      if(message==176){
        // A press is a crossing from below 64 to 64 or above, so holding a button at 127 toggles
        // once.
        bool pressed=lastCc[key]<64&&velocity>=64;lastCc[key]=velocity;
        // Controllers 20–27 set the lane volumes from 0 to 1; 30 maps to tempo, so a value of 64
        // gives about 145.9 BPM, and 29 maps swing to 0–0.6.
        if(key>=20&&key<=27){session.Lanes[key-20].Volume=velocity/127.0;Publish();RefreshRows();}
        else if(key==28){session.Volume=velocity/127.0;Publish();RefreshTransport();}
        else if(key==29){session.Swing=velocity/127.0*.6;Publish();RefreshTransport();}
        else if(key==33){session.Energy=velocity/127.0;Publish();RefreshPerformance();}
        else if(key==117&&pressed){session.GhostWriter=!session.GhostWriter;Publish();RefreshPerformance();}
        else if(key==32){session.FxMix=velocity/127.0;Publish();RefreshFx();}
        else if(key==31){session.Dilla=velocity/127.0;Publish();RefreshTransport();}
        else if(key==30){session.Bpm=30+velocity/127.0*230;Publish();RefreshTransport();}
        else if(key>=40&&key<=47&&pressed){session.Lanes[key-40].Mute=!session.Lanes[key-40].Mute;Publish();RefreshRows();}
        else if(key>=50&&key<=57&&pressed){session.Lanes[key-50].Solo=!session.Lanes[key-50].Solo;Publish();RefreshRows();}
        else if(key==110&&pressed)TogglePlay();
        else if(key==111&&pressed)Find<CheckBox>("Record").IsChecked=!(Find<CheckBox>("Record").IsChecked??false);
        else if(key>=112&&key<=116&&pressed)LoadFavorite(key-112);
      }
    }
    /// <summary>
    /// Window-wide shortcuts, run in the tunnelling preview phase before the focused control sees
    /// the key.
    /// </summary>
    void KeyboardInput(object sender,KeyEventArgs e) {
      FrameworkElement focused=Keyboard.FocusedElement as FrameworkElement;
      // Space and Return on a focused preview button are left to that button's own press and
      // release handlers.
      if(focused!=null&&(string)focused.Tag=="BeatPreview"&&(e.Key==Key.Space||e.Key==Key.Return))return;
      // Auto-repeat is ignored so a held key does not retrigger pads or toggle play again.
      if(e.IsRepeat)return;bool control=(Keyboard.Modifiers&ModifierKeys.Control)!=0;bool shift=(Keyboard.Modifiers&ModifierKeys.Shift)!=0;
      // Save and open shortcuts are checked before the text-box test, so they also work while
      // typing.
      if(control&&e.Key==Key.S){Save(shift);e.Handled=true;return;}if(control&&e.Key==Key.O){Open();e.Handled=true;return;}
      // While a text box has focus or a listed drop-down is open, letters and digits stay with
      // that control instead of playing pads.
      if(Keyboard.FocusedElement is TextBoxBase||lengths.Any(c=>c.IsDropDownOpen)||Combo("AllSteps").IsDropDownOpen||Combo("Kit").IsDropDownOpen||Combo("Outputs").IsDropDownOpen||Combo("MidiDevices").IsDropDownOpen||Combo("ExportLength").IsDropDownOpen)return;
      // Digits 1–5 on the main row or the numpad give favorite slots 0–4; any other key gives −1.
      int favorite=e.Key>=Key.D1&&e.Key<=Key.D5?(int)e.Key-(int)Key.D1:e.Key>=Key.NumPad1&&e.Key<=Key.NumPad5?(int)e.Key-(int)Key.NumPad1:-1;
      if(favorite>=0&&!control){if(shift)SaveFavorite(favorite);else LoadFavorite(favorite);e.Handled=true;return;}
      // A S D F G H J K play lanes 0–7 at velocity 100, or 127 with Shift, and record when REC is
      // on.
      int pad=Array.IndexOf(new[]{Key.A,Key.S,Key.D,Key.F,Key.G,Key.H,Key.J,Key.K},e.Key);if(pad>=0&&!control){Hit(pad,shift?127:100,true);e.Handled=true;return;}
      if(e.Key==Key.Space){TogglePlay();e.Handled=true;}else if(e.Key==Key.Escape){Stop();learning=false;RefreshEditor();e.Handled=true;}else if(e.Key==Key.T&&!control){Tap();e.Handled=true;}
    }

    internal void Show(){window.Show();}
    /// <summary>
    /// Renders screenshots off-screen at −20000. Because rendering is true, closing the window
    /// afterwards skips the autosave.
    /// </summary>
    internal void Render(string folder) {
      // Sets a visible FX state so the captured images show an active effect.
      session.FxPreset=3;session.FxMix=.4;RefreshFx();
      Directory.CreateDirectory(folder);
      // Shown far off screen so the window lays out and renders without being visible.
      window.Left=-20000;window.Top=-20000;window.Show();window.UpdateLayout();
      Capture(Path.Combine(folder,"beat-lab.png"));
      ShowStudio(1);Capture(Path.Combine(folder,"beat-lab-library.png"));
      libraryPage=1;RefreshLibrary();Capture(Path.Combine(folder,"beat-lab-library-2.png"));
      ShowStudio(2);Capture(Path.Combine(folder,"beat-lab-sound.png"));
      ShowStudio(3);Capture(Path.Combine(folder,"beat-lab-workshop.png"));
      ShowStudio(0);session.LoadKit(3);RefreshAll();Capture(Path.Combine(folder,"beat-lab-linn.png"));
      session.LoadKit(4);RefreshAll();Capture(Path.Combine(folder,"beat-lab-dmx.png"));
      session.Groove(1);Select(3);RefreshAll();Capture(Path.Combine(folder,"beat-lab-poly.png"));
      // Trims lane 3 by 800 samples at the start and 600 at the end so the compact image shows
      // moved trim handles.
      session.Lanes[3].Start=800;session.Lanes[3].End=session.Lanes[3].Clip.Count-600;RefreshTrim();
      window.Width=1080;window.Height=760;
      window.UpdateLayout();Capture(Path.Combine(folder,"beat-lab-compact.png"));
      window.Close();
    }
    /// <summary>
    /// Draws the window content into a bitmap at 96 DPI through a VisualBrush and writes it as PNG.
    /// </summary>
    void Capture(string path) {
      FrameworkElement content=(FrameworkElement)window.Content;content.UpdateLayout();
      int width=(int)Math.Ceiling(content.ActualWidth),height=(int)Math.Ceiling(content.ActualHeight);
      RenderTargetBitmap bitmap=new RenderTargetBitmap(width,height,96,96,PixelFormats.Pbgra32);
      // Drawing through a VisualBrush stretched to the rounded-up size renders the content at the
      // origin of the bitmap.
      DrawingVisual visual=new DrawingVisual();using(DrawingContext context=visual.RenderOpen())context.DrawRectangle(new VisualBrush(content){Stretch=Stretch.Fill},null,new Rect(0,0,width,height));
      bitmap.Render(visual);
      PngBitmapEncoder encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using(FileStream stream=File.Create(path))encoder.Save(stream);
    }

    [STAThread]
    static void Main(string[] args) {
      try {
      // --self-test runs the tests and writes results to the path in the second argument.
      if(args.Length>0&&args[0]=="--self-test"){Tests.Run(args[1]);return;}
      // --audio-test opens the default output for 250 ms and fails if the output reports an error.
      if(args.Length>0&&args[0]=="--audio-test"){using(SoundOutput audio=new SoundOutput(new BeatEngine(new Session()))){audio.Start(uint.MaxValue);Thread.Sleep(250);if(audio.Error!=null)throw new Exception(audio.Error);}File.WriteAllText(args[1],"PASS: silent audio stream opened and closed.");return;}
      // --render-ui makes the captures and then exits without running the application loop.
      bool render=args.Length>0&&args[0]=="--render-ui";Application application=new Application { ShutdownMode=ShutdownMode.OnLastWindowClose };
      // --qa-ui uses the second argument as the data folder; any failure is written to a temp
      // file, and a message box appears only when started without arguments.
      BeatApp app=new BeatApp(render,args.Length>1&&args[0]=="--qa-ui"?args[1]:null);if(render){app.Render(args[1]);return;}app.Show();application.Run();
      } catch(Exception error){File.WriteAllText(Path.Combine(Path.GetTempPath(),"VeldeRel-Lab-error.txt"),error.ToString());if(args.Length==0)MessageBox.Show(error.Message,"Grid Lab");Environment.ExitCode=1;}
    }
  }
}
