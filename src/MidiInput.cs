/*
 * Lists the system MIDI input devices through winmm and opens one with a function callback.
 * Incoming short messages reach Received on the driver's MIDI thread as the packed 32-bit value.
 * Open closes any earlier device first, and Dispose stops, resets and closes the handle. Check
 * turns nonzero winmm results into exceptions with readable text.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace VeldeRel {
    /// <summary>
    /// Id is the winmm device index to pass to Open; ToString returns Name.
    /// </summary>
    internal sealed class MidiDevice {
        public uint Id; public string Name;
        public override string ToString() { return Name; }
    }

    // winmm.dll calls the callback from its own MIDI thread, so the delegate
    // is kept in a field for the lifetime of this object and cannot be
    // collected while the device is open.
    internal sealed class MidiInput : IDisposable {
        /// <summary>
        /// Its signature matches the winmm input callback, with pointer-sized parameters for the
        /// instance and message data.
        /// </summary>
        delegate void MidiCallback(IntPtr handle, uint message, UIntPtr instance, UIntPtr data, UIntPtr timestamp);
        const uint CALLBACK_FUNCTION = 0x30000, MIM_DATA = 0x3c3;
        readonly MidiCallback callback;
        IntPtr handle;
        public Action<uint> Received;

        /// <summary>
        /// Sequential Unicode layout with a fixed 32-character name, so Marshal.SizeOf matches what
        /// midiInGetDevCaps expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct MidiCaps { public ushort Manufacturer, Product; public uint Version; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name; public uint Support; }
        [DllImport("winmm.dll")] static extern uint midiInGetNumDevs();
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)] static extern uint midiInGetDevCaps(UIntPtr device, out MidiCaps caps, uint size);
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)] static extern uint midiInOpen(out IntPtr handle, uint device, MidiCallback callback, UIntPtr instance, uint flags);
        [DllImport("winmm.dll")] static extern uint midiInStart(IntPtr handle);
        [DllImport("winmm.dll")] static extern uint midiInStop(IntPtr handle);
        [DllImport("winmm.dll")] static extern uint midiInReset(IntPtr handle);
        [DllImport("winmm.dll")] static extern uint midiInClose(IntPtr handle);
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)] static extern uint midiInGetErrorText(uint error, StringBuilder text, int size);

        public MidiInput() { callback = OnData; }
        public static List<MidiDevice> Devices() {
            var list = new List<MidiDevice>();
            uint count = midiInGetNumDevs();
            for (uint i = 0; i < count; i++) {
                MidiCaps caps; uint result = midiInGetDevCaps(new UIntPtr(i), out caps, (uint)Marshal.SizeOf(typeof(MidiCaps)));
                // Devices whose query fails are skipped, so the Ids in the list can have gaps.
                if (result == 0) list.Add(new MidiDevice { Id = i, Name = caps.Name });
            }
            return list;
        }
        public void Open(uint device) {
            Dispose();
            Check(midiInOpen(out handle, device, callback, UIntPtr.Zero, CALLBACK_FUNCTION));
            // A device that opened but failed to start is closed again before the error is
            // rethrown.
            try { Check(midiInStart(handle)); } catch { Dispose(); throw; }
        }
        void OnData(IntPtr source, uint message, UIntPtr instance, UIntPtr data, UIntPtr time) {
            // Only short data messages are forwarded. The packed status and data bytes fit in 32
            // bits.
            if (message == MIM_DATA && Received != null) Received((uint)data.ToUInt64());
        }
        public void Dispose() {
            // A second Dispose, or one without an open device, does nothing.
            if (handle == IntPtr.Zero) return;
            midiInStop(handle); midiInReset(handle); midiInClose(handle); handle = IntPtr.Zero;
            // Keeps the delegate reachable until after close, so the driver never calls a
            // collected delegate.
            GC.KeepAlive(callback);
        }
        static void Check(uint error) {
            if (error == 0) return;
            // Code 4 gets a fixed message saying the input is in use. Other codes use winmm's own
            // text.
            if (error == 4) throw new InvalidOperationException("Dieser MIDI-Eingang ist belegt. Andere MIDI-Apps (z. B. MIDI Spark) schließen und erneut verbinden.");
            StringBuilder text = new StringBuilder(256); midiInGetErrorText(error, text, text.Capacity);
            throw new InvalidOperationException("MIDI: " + text);
        }
    }
}
