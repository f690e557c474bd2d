/*
 * Plays drum grooves through the Windows waveOut API and keeps a table of song grooves that can be
 * loaded into a Session. SoundOutput lists output devices and opens one as 16-bit stereo PCM. It
 * keeps four 2048-byte blocks cycling: a background thread asks the BeatEngine to render into each
 * block it may refill, writes the block, then waits on an event handed to waveOutOpen or for 25
 * ms. Dispose stops that thread before it resets the device, unprepares the headers and frees
 * their memory. BeatLibrary builds SongBeat entries from text step strings, and Apply turns one
 * into a two-page Session by mapping each character to a velocity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace VeldeRel
{
    /// <summary>
    /// Pairs a waveOut device id with a display name; ToString returns the name so a list control
    /// shows it directly.
    /// </summary>
    internal sealed class SoundDevice
    {
        /// <summary>
        /// Passed unchanged to SoundOutput.Start as the device id for waveOutOpen.
        /// </summary>
        public uint Id;
        public string Name;
        public override string ToString() { return Name; }
    }

    internal sealed class SoundOutput : IDisposable
    {
        /// <summary>
        /// Pack = 2 keeps the fields at 2-byte alignment, so the struct is 2+2+4+4+2+2+2 = 18 bytes
        /// with no padding before Rate.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct Format
        {
            public ushort Tag, Channels;
            public uint Rate, Bytes;
            public ushort Block, Bits, Extra;
        }
        /// <summary>
        /// Built in managed code but lives in unmanaged memory, so the device and this class both
        /// see the same Flags field; it is read back through FlagsOffset rather than marshalled
        /// whole.
        /// </summary>
        private struct Header
        {
            public IntPtr Data;
            public uint Length, Recorded;
            public UIntPtr User;
            public uint Flags, Loops;
            public IntPtr Next;
            public UIntPtr Reserved;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OutputCaps
        {
            public ushort Manufacturer, Product;
            public uint Version;
            /// <summary>
            /// Marshalled as a fixed 32-character inline UTF-16 field, matching the Unicode caps
            /// call used below.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
            public uint Formats;
            public ushort Channels, Reserved;
            public uint Support;
        }
        [DllImport("winmm.dll")] private static extern uint waveOutGetNumDevs();
        [DllImport("winmm.dll", EntryPoint = "waveOutGetDevCapsW", CharSet = CharSet.Unicode)]
        private static extern uint waveOutGetDevCaps(UIntPtr id, out OutputCaps caps, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutOpen(out IntPtr handle, uint id, ref Format format, IntPtr callback, IntPtr instance, uint flags);
        [DllImport("winmm.dll")] private static extern uint waveOutPrepareHeader(IntPtr device, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutWrite(IntPtr device, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutReset(IntPtr device);
        [DllImport("winmm.dll")] private static extern uint waveOutUnprepareHeader(IntPtr device, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutClose(IntPtr device);
        [DllImport("winmm.dll", EntryPoint = "waveOutGetErrorTextW", CharSet = CharSet.Unicode)] private static extern uint waveOutGetErrorText(uint error, StringBuilder text, int size);

        /// <summary>
        /// Starts unset; its raw handle is given to waveOutOpen, and Loop resets it before each
        /// pass and waits on it afterwards.
        /// </summary>
        private readonly ManualResetEvent ready = new ManualResetEvent(false);
        /// <summary>
        /// Parallel lists: headers[i] describes buffers[i]. Both are unmanaged allocations owned by
        /// this object and freed only in Dispose.
        /// </summary>
        private readonly List<IntPtr> headers = new List<IntPtr>(), buffers = new List<IntPtr>();
        /// <summary>
        /// Computed once so every prepare, write and unprepare call passes the same size the header
        /// memory was allocated with.
        /// </summary>
        private static readonly uint HeaderSize = (uint)Marshal.SizeOf(typeof(Header));
        /// <summary>
        /// Byte offset of Flags inside the unmanaged header, so Loop can read that one field
        /// without copying the whole struct back.
        /// </summary>
        private static readonly int FlagsOffset = (int)Marshal.OffsetOf(typeof(Header), "Flags");
        private IntPtr device;
        private readonly BeatEngine engine;
        private Thread worker;
        /// <summary>
        /// Volatile because Dispose clears it on the caller's thread while Loop polls it on the
        /// worker thread.
        /// </summary>
        private volatile bool running;
        private bool disposed;
        /// <summary>
        /// Set by Loop when a render or write throws; the worker then stops, and the message is
        /// left here for the caller to read.
        /// </summary>
        public string Error;
        public SoundOutput(BeatEngine source)
        {
            engine = source;
        }
        /// <summary>
        /// Lists the entry with id 0xffffffff first under a fixed name, then each numbered device
        /// whose caps query returns 0. Devices whose query fails are left out, so list positions
        /// need not match Ids.
        /// </summary>
        public static List<SoundDevice> Devices()
        {
            List<SoundDevice> values = new List<SoundDevice>();
            values.Add(new SoundDevice { Id = 0xffffffff, Name = "Windows-Standardausgabe" });
            uint index;
            OutputCaps caps;
            for (index = 0; index < waveOutGetNumDevs(); index++)
                if (waveOutGetDevCaps((UIntPtr)index, out caps, (uint)Marshal.SizeOf(typeof(OutputCaps))) == 0) values.Add(new SoundDevice { Id = index, Name = caps.Name });
            return values;
        }
        /// <summary>
        /// Opens the device, allocates and prepares four header/buffer pairs, and starts the
        /// worker. If any step throws, Dispose frees whatever was already allocated and the
        /// exception is rethrown.
        /// </summary>
        public void Start(uint id)
        {
            // Block is 4 bytes per frame: 2 channels times 16 bits. Rate comes from
            // BeatEngine.SampleRate.
            Format format = new Format { Tag = 1, Channels = 2, Rate = BeatEngine.SampleRate, Bytes = 192000, Block = 4, Bits = 16 };
            Check(waveOutOpen(out device, id, ref format, ready.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, 0x00050000));
            try
            {
                for (int buffer = 0; buffer < 4; buffer++)
                {
                    // 2048 bytes matches the 512 stereo frames of 16-bit samples that Loop renders
                    // per block: 512 × 2 × 2 = 2048.
                    IntPtr data = Marshal.AllocHGlobal(2048);
                    buffers.Add(data);
                    IntPtr header = Marshal.AllocHGlobal((int)HeaderSize);
                    headers.Add(header);
                    // Flags start at zero, so on the first pass Loop treats every block as free
                    // and fills all four.
                    Marshal.StructureToPtr(new Header { Data = data, Length = 2048 }, header, false);
                    Check(waveOutPrepareHeader(device, header, HeaderSize));
                }
                // Set before the thread starts so Loop does not see false and exit at once.
                running = true;
                // Background, so it does not keep the process alive; above-normal priority helps
                // it refill blocks before the device runs out.
                worker = new Thread(Loop) { IsBackground = true, Name = "Grid audio", Priority = ThreadPriority.AboveNormal };
                worker.Start();
            }
            catch
            {
                Dispose();
                throw;
            }
        }
        /// <summary>
        /// Each pass refills and writes every block whose flags lack the value 16, then sleeps
        /// until the event is set or 25 ms pass. Any exception ends the thread and is recorded in
        /// Error.
        /// </summary>
        private void Loop()
        {
            // 512 frames × 2 channels = 1024 shorts, exactly the 2048 bytes of one buffer.
            short[] samples = new short[512 * 2];
            try
            {
                while (running)
                {
                    // Reset before the scan, so a signal that arrives during the scan is still
                    // seen by the WaitOne below.
                    ready.Reset();
                    // Also checks running so a stop request ends the scan partway instead of
                    // writing more blocks.
                    for (int index = 0; index < headers.Count && running; index++)
                    {
                        int flags = Marshal.ReadInt32(headers[index], FlagsOffset);
                        // Skips blocks whose flags carry the value 16; only the others are
                        // rendered into and written again.
                        if ((flags & 16) != 0) continue;
                        engine.Render(samples);
                        Marshal.Copy(samples, 0, buffers[index], samples.Length);
                        Check(waveOutWrite(device, headers[index], HeaderSize));
                    }
                    // The 25 ms timeout keeps the loop polling even if no signal arrives, and
                    // Dispose sets the event to cut the wait short.
                    ready.WaitOne(25);
                }
            }
            catch (Exception e) { Error = e.Message; running = false; }
        }
        /// <summary>
        /// Guarded by disposed so a second call does nothing. The worker is joined before the
        /// device is reset and memory freed, so Loop cannot write into blocks that are already
        /// released.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            running = false;
            // Wakes Loop from its WaitOne so Join returns quickly instead of waiting out the
            // timeout.
            ready.Set();
            if (worker != null) worker.Join();
            if (device != IntPtr.Zero)
            {
                // Reset comes before unprepare so the device has released the blocks before their
                // headers are unprepared.
                waveOutReset(device);
                foreach (IntPtr header in headers) waveOutUnprepareHeader(device, header, HeaderSize);
                waveOutClose(device);
                device = IntPtr.Zero;
            }
            // Runs even when waveOutOpen failed and device stayed zero, so buffers allocated
            // before a failure are still freed.
            foreach (IntPtr header in headers) Marshal.FreeHGlobal(header);
            foreach (IntPtr buffer in buffers) Marshal.FreeHGlobal(buffer);
            headers.Clear(); buffers.Clear();
            ready.Dispose();
        }
        /// <summary>
        /// Turns a nonzero waveOut result into an InvalidOperationException whose message is the
        /// API's own error text prefixed with "Audio: ".
        /// </summary>
        private static void Check(uint code)
        {
            if (code == 0) return;
            StringBuilder text = new StringBuilder(512);
            waveOutGetErrorText(code, text, 512);
            throw new InvalidOperationException("Audio: " + text);
        }
    }

    /// <summary>
    /// One groove entry: Pattern holds one 16-character step string per Session lane, while Kit,
    /// Fx, Bpm and Swing are copied into the Session by BeatLibrary.Apply.
    /// </summary>
    internal sealed class SongBeat
    {
        public string Title, Artist, Category, Note;
        public double Bpm;
        public double Swing;
        public int Kit, Fx;
        public string[] Pattern;
        public override string ToString() { return Title + " — " + Artist; }
    }

    internal static class BeatLibrary
    {
        /// <summary>
        /// Kick, snare and hats always go to lanes 0, 1 and 3, and a non-empty extra goes to
        /// extraLane (default 2). Every other lane stays as 16 dashes, which Apply reads as
        /// silence.
        /// </summary>
        private static SongBeat B(string title, string artist, string category, double bpm, int kit, string kick, string snare, string hats, string extra = "", int extraLane = 2, double swing = 0, string note = "")
        {
            string[] lanes = Enumerable.Repeat("----------------", Session.Names.Length).ToArray();
            lanes[0] = kick; lanes[1] = snare; lanes[3] = hats;
            if (extra.Length > 0) lanes[extraLane] = extra;
            // Fx follows the category: Hip-Hop / Breaks 0, Electro / 80s 3, and Rock / Pop or any
            // other category 1. An empty note is replaced by a fixed default text.
            return new SongBeat { Title = title, Artist = artist, Category = category, Bpm = bpm, Kit = kit, Pattern = lanes, Swing = swing, Fx = category == "Hip-Hop / Breaks" ? 0 : category == "Rock / Pop" ? 1 : category == "Electro / 80s" ? 3 : 1, Note = note.Length > 0 ? note : "Eintaktige Interpretation · Tempo ungefähr · Sounds aus den vorhandenen Kits" };
        }
        /// <summary>
        /// Builds a new Session from current.Copy() and overwrites tempo, swing, paging, effects
        /// and every lane's steps from the groove; the kit and factory lane sounds change only when
        /// loadKit is true.
        /// </summary>
        internal static Session Apply(SongBeat beat, Session current, bool loadKit)
        {
            Session value = current.Copy();
            value.Title = beat.Title;
            value.Bpm = beat.Bpm;
            value.Swing = beat.Swing;
            value.Dilla = 0;
            value.Rate = 1;
            value.Loop = true;
            // Two pages of 16 steps each, which the loop below fills with two identical copies of
            // the pattern.
            value.Pages = 2;
            value.Energy = .5;
            value.GhostWriter = false;
            if (loadKit)
            {
                value.Kit = beat.Kit;
                // Only lanes marked Factory get their clip, pitch and pan reset.
                for (int lane = 0; lane < Session.Names.Length; lane++) if (value.Lanes[lane].Factory) { value.ResetClip(lane); value.Lanes[lane].Pitch = 0; value.Lanes[lane].Pan = 0; }
            }
            value.FxPreset = beat.Fx;
            value.FxMix = 0.15;
            value.FxBypass = false;
            for (int lane = 0; lane < Session.Names.Length; lane++)
            {
                Lane storedLane = value.Lanes[lane];
                // Every lane except lane 0 gets effects, so the kick stays out of the effect send.
                storedLane.Length = 16; storedLane.Mute = false; storedLane.Solo = false; storedLane.Fx = lane != 0;
                // Uses value.Kit, which is the groove's kit only when loadKit was true; otherwise
                // it is the kit already in current.
                storedLane.Volume = Drums.DefaultVolume(value.Kit, lane);
                // Clears all 64 step slots, so any notes beyond the two 16-step pages are removed
                // as well.
                Array.Clear(storedLane.Steps, 0, 64);
                for (int step = 0; step < 16; step++)
                {
                    // Each pattern string must have at least 16 characters, or this index throws.
                    char mark = beat.Pattern[lane][step];
                    // 'X' gives 116, 'x' 88, 'g' 42, and any other character, such as '-', gives
                    // 0. For example, "X-x-" writes 116, 0, 88, 0.
                    int velocity = mark == 'X' ? 116 : mark == 'x' ? 88 : mark == 'g' ? 42 : 0;
                    storedLane.Steps[step] = velocity;
                    // The same velocity is written to step + 16, so the second page repeats the
                    // first before the tweaks below.
                    storedLane.Steps[16 + step] = velocity;
                }
            }
            // Adds a pickup at the end of the second page: snare at step 31 with velocity 38 and
            // kick at step 30 with 76.
            if (beat.Category == "Hip-Hop / Breaks" || beat.Category == "Funk / Disco") { value.Lanes[1].Steps[31] = 38; value.Lanes[0].Steps[30] = 76; }
            // Reworks the second bar. The kick moves from step 26 (116 from the pattern, now 0) to
            // step 24 (100), the snare moves from step 28 to steps 26 (116) and 30 (100), and step
            // 31 keeps the 38 set above.
            if (beat.Title == "Amen, Brother") { value.Lanes[0].Steps[24] = 100; value.Lanes[0].Steps[26] = 0; value.Lanes[1].Steps[28] = 0; value.Lanes[1].Steps[26] = 116; value.Lanes[1].Steps[30] = 100; }
            if (beat.Title == "We Will Rock You") { value.Lanes[1].Steps[31] = 0; value.Lanes[0].Steps[30] = 0; }
            // Called last, after every step and lane setting is written, so nothing here
            // overwrites what it sets.
            SongMixes.Apply(beat, value);
            return value;
        }
        /// <summary>
        /// Arguments are title, artist, category, bpm, kit, then the kick, snare and hats strings,
        /// and optionally the extra string, its lane, swing and note. The extra lanes used reach
        /// index 6, so Session.Names needs at least seven entries.
        /// </summary>
        internal static readonly SongBeat[] All = new[]
        {
            B("Blue Monday","New Order","Electro / 80s",130,4,"X-xx--x-X-xx--x-","----X-------X---","x-x-x-x-x-x-x-x-","----x-------x---"),
            B("Sexual Healing","Marvin Gaye","Electro / 80s",94,0,"X-----x-X--x----","----X-------X---","x-g-x-g-x-g-x-g-","--x---x---x---x-",4),
            B("When Doves Cry","Prince","Electro / 80s",126,3,"X--x--x-X-x-----","----X-------X---","x-xgx-x-x-xgx-x-","----x-------x---",2,0,"Groove-Skizze · LM-2-Klangannäherung; keine LM-1-Hardware-Emulation"),
            B("Kiss","Prince","Electro / 80s",112,3,"X-----x---x--x--","----X-------X---","x-x-xgx-x-x-xgx-","--g---g---g---g-",5),
            B("1999","Prince","Electro / 80s",119,3,"X---x---X-x---x-","----X-------X---","x-x-x-x-x-x-x-x-","----x-------x---"),
            B("Don't You Want Me","The Human League","Electro / 80s",118,3,"X---X---X---X---","----X-------X---","--x---x---x---x-","----x-------x---"),
            B("Sweet Dreams (Are Made of This)","Eurythmics","Electro / 80s",125,4,"X---x---X---x---","----X-------X---","x-x-x-x-x-x-x-x-","----g-------g---"),
            B("Tainted Love","Soft Cell","Electro / 80s",144,3,"X-------X-------","----X-------X---","x---x---x---x---","----x-------x---"),
            B("Take On Me","a-ha","Electro / 80s",169,3,"X-----x-X---x---","----X-------X---","x-x-x-x-x-x-x-x-","--g---g---g---g-",6),
            B("West End Girls","Pet Shop Boys","Electro / 80s",113,3,"X-----x-X-----x-","----X-------X---","x-g-x-g-x-g-x-g-","----x-------x---"),
            B("Planet Rock","Afrika Bambaataa & Soulsonic Force","Hip-Hop / Breaks",127,0,"X--x--x-X--x--x-","----X-------X---","x-x-x-x-x-x-x-x-","----x-------x---"),
            B("The Message","Grandmaster Flash & The Furious Five","Hip-Hop / Breaks",101,4,"X-----x-X-x-----","----X-------X---","x-x-x-x-x-x-x-x-","--g---g---g---g-",5),
            B("Sucker M.C.'s","Run-D.M.C.","Hip-Hop / Breaks",99,4,"X--x----X-x-----","----X-------X---","x-x-x-x-x-x-x-x-","----g-------g---"),
            B("Walk This Way","Run-D.M.C. feat. Aerosmith","Hip-Hop / Breaks",106,4,"X-----x-X--x--x-","----X-------X---","X-x-X-x-X-x-X-x-","",2),
            B("Push It","Salt-N-Pepa","Hip-Hop / Breaks",128,0,"X---X---X-x-X---","----X-------X---","--x---x---x---x-","----x-------x---"),
            B("Paid in Full","Eric B. & Rakim","Hip-Hop / Breaks",100,4,"X-----x-X---x-x-","----X--g----X-g-","x-g-x-x-x-g-x-x-","--g-------g-----",5,.06),
            B("Nuthin' but a 'G' Thang","Dr. Dre feat. Snoop Doggy Dogg","Hip-Hop / Breaks",94,4,"X------xX--x----","----X-------X---","x-g-x-g-x-g-x-g-","----g-------g---",2,.08),
            B("C.R.E.A.M.","Wu-Tang Clan","Hip-Hop / Breaks",91,4,"X-----x-X--x----","----X--g----X-g-","x-x-x-x-x-x-x-x-","-------g-------g",4,.1),
            B("Amen, Brother","The Winstons","Hip-Hop / Breaks",136,4,"X-x-------X-----","----X--g-g--X--g","X-x-X-x-X-x-X-x-","--------------g-",4,0,"Ein Takt als Skizze des Break-Gefühls; nicht der vollständige viertaktige Amen-Break"),
            B("Funky Drummer","James Brown","Hip-Hop / Breaks",100,4,"X-----x---x--x--","--ggX-g--g-gX-g-","X-xgX-xgX-xgX-xg","-------g-------g",4,.04),
            B("Superstition","Stevie Wonder","Funk / Disco",100,4,"X--x----X-x--x--","----X--g----X-g-","X-x-X-x-X-x-X-x-","--g---g---g---g-",6,.05),
            B("Chameleon","Herbie Hancock","Funk / Disco",99,4,"X-----x---x-x---","----X-g-----X--g","x-g-x-x-x-g-x-x-","---g-------g----",4,.08),
            B("Cissy Strut","The Meters","Funk / Disco",92,4,"X--x--x---x-----","----X--g--g-X---","x-x-X-x-x-x-X-x-","-------g-------g",4,.07),
            B("Good Times","Chic","Funk / Disco",110,3,"X---X---X---X---","----X-------X---","X-g-x-g-X-g-x-g-","x---x---x---x---",6),
            B("Le Freak","Chic","Funk / Disco",119,3,"X---X---X---X---","----X-------X---","x-xgx-xgx-xgx-xg","--g---g---g---g-",6),
            B("Stayin' Alive","Bee Gees","Funk / Disco",104,3,"X---X---X---X---","----X-------X---","x-g-X-g-x-g-X-g-","--x---x---x---x-",6),
            B("September","Earth, Wind & Fire","Funk / Disco",126,3,"X---X---X---X---","----X-------X---","x-x-xgx-x-x-xgx-","x-g-x-g-x-g-x-g-",6),
            B("Get Lucky","Daft Punk feat. Pharrell Williams","Funk / Disco",116,3,"X---X---X---X---","----X-------X---","X-g-x-g-X-g-x-g-","--g---g---g---g-",5),
            B("Around the World","Daft Punk","Funk / Disco",121,2,"X---X---X---X---","----g-------g---","--X---X---X---X-","----X-------X---"),
            B("Music Sounds Better with You","Stardust","Funk / Disco",124,2,"X---X---X---X---","----X-------X---","--X---X---X---X-","x-g-x-g-x-g-x-g-",6),
            B("Billie Jean","Michael Jackson","Rock / Pop",117,3,"X-------X-------","----X-------X---","X-x-X-x-X-x-X-x-","--g---g---g---g-",5),
            B("We Will Rock You","Queen","Rock / Pop",81,4,"X---X-----------","--------X-------","----------------","--------x-------",2,0,"Stomp–Stomp–Clap: zwei Pulse und Klatschen, auf vier Zählzeiten reduziert"),
            B("Another One Bites the Dust","Queen","Rock / Pop",110,4,"X---x---X---x---","----X-------X---","X-x-X-x-X-x-X-x-","--------------g-",4),
            B("When the Levee Breaks","Led Zeppelin","Rock / Pop",71,4,"X-x-----X-x--x--","----X-------X---","X-x-X-x-X-x-X-x-","-------g-------g",4,.04),
            B("Back in Black","AC/DC","Rock / Pop",94,4,"X-------X-x-----","----X-------X---","X-x-X-x-X-x-X-x-","",2),
            B("Smells Like Teen Spirit","Nirvana","Rock / Pop",117,4,"X--x--x-X--x--x-","----X-------X---","X-x-X-x-X-x-X-x-","----g-------g---",2),
            B("Seven Nation Army","The White Stripes","Rock / Pop",124,4,"X---X---X---X---","----X-------X---","X---X---X---X---","--------g-------",4),
            B("Come Together","The Beatles","Rock / Pop",83,4,"X--x----X--x----","----g-------g---","xgg-xgg-xgg-xgg-","------g-------g-",4,0,"Groove-Reduktion ohne die charakteristischen Tom-Figuren des Originals"),
            B("Sunday Bloody Sunday","U2","Rock / Pop",103,4,"X-------X-------","X-ggX-ggX-ggX-gg","x---x---x---x---","",2),
            B("In the Air Tonight","Phil Collins","Rock / Pop",96,4,"X-----x-X--x----","----X-------X---","x-x-x-x-x-x-x-x-","-------g-------g",4,0,"Skizze des Backbeats nach dem Drum-Einsatz; das berühmte Tom-Fill ist nicht enthalten")
        };
    }
}
