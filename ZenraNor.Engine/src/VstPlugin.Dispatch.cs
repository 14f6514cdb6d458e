/*
 * The dispatcher half of VstPlugin: the host reaches programs, parameter texts, chunks, bypass,
 * the sample rate and the editor through one opcode call, answered here from the members in
 * VstPlugin.cs. No exception may unwind into the host, so every failure answers 0.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenraNor {
    sealed partial class VstPlugin {
        /// <summary>
        /// The name the host shows for the effect, its vendor and its product.
        /// </summary>
        const string EffectName = "ZenraNor";

        /// <summary>
        /// Handed to the host as the effect's dispatcher; opcodes it does not serve answer 0.
        /// </summary>
        IntPtr DispatchSafely(IntPtr effect, int opcode, int index, IntPtr value, IntPtr ptr, float opt) {
            try { return Serve(opcode, index, value, ptr, opt); }
            catch (Exception) { return IntPtr.Zero; }
        }

        unsafe IntPtr Serve(int opcode, int index, IntPtr value, IntPtr ptr, float opt) {
            switch (opcode) {
                case 1: Close(); return IntPtr.Zero;
                case 2: SelectPreset(value.ToInt32(), false); return IntPtr.Zero;
                case 3: return Number(Program);
                case 5: return WriteText(ptr, VocalEngine.PresetNames[Program], 24);
                case 6: return WriteText(ptr, Unit(index), 8);
                case 7: return WriteText(ptr, Display(index, Get(index)), 8);
                case 8: return WriteText(ptr, VocalEngine.Names[index], 8);
                case 10:
                    rate = opt; Prepare();
                    // The delay follows the rate, and the host is told when it moves.
                    int delay = StudioEngine.DelayAt(rate);
                    if (((EffectLayout*)Effect)->Delay != delay) {
                        ((EffectLayout*)Effect)->Delay = delay;
                        host(Effect, 13, 0, IntPtr.Zero, IntPtr.Zero, 0);
                    }
                    return IntPtr.Zero;
                case 12: if (value != IntPtr.Zero) Prepare(); return IntPtr.Zero;
                case 13:
                    if (ptr == IntPtr.Zero) return IntPtr.Zero;
                    Marshal.WriteIntPtr(ptr, rect);
                    return Number(1);
                case 14:
                    CloseEditor();
                    editor = new VoxEditor(this, ptr, Marshal.ReadInt16(rect, 6) - Marshal.ReadInt16(rect, 2),
                        Marshal.ReadInt16(rect, 4) - Marshal.ReadInt16(rect, 0));
                    return Number(1);
                case 15: CloseEditor(); return IntPtr.Zero;
                // The editor keeps itself current on its own timer.
                case 19: return Number(editor != null ? 1 : 0);
                case 23: return SaveState(ptr);
                case 24: return LoadState(ptr, value.ToInt64());
                case 26: return Number(1);
                case 29: return index < VocalEngine.PresetNames.Length ? WriteText(ptr, VocalEngine.PresetNames[index], 24) : IntPtr.Zero;
                case 35: return Number(1);
                case 44: hostBypass = value != IntPtr.Zero; return Number(1);
                case 45: return WriteText(ptr, EffectName, 32);
                case 47: case 48: return WriteText(ptr, EffectName, 64);
                case 49: return Number(Version);
                case 51:
                    if (ptr == IntPtr.Zero) return IntPtr.Zero;
                    string question = Marshal.PtrToStringAnsi(ptr);
                    return Number(question == "bypass" || question == "receiveVstTimeInfo" ? 1 : 0);
                case 52: return Number(TailSamples());
                case 58: return Number(2400);
                default: return IntPtr.Zero;
            }
        }

        /// <summary>
        /// The longest tail the echo and the reverb leave at the current settings, in samples; 1
        /// tells the host that there is none.
        /// </summary>
        int TailSamples() {
            double seconds = 0;
            if (Get(MixEffects.Delay) > 0)
                seconds = MixEffects.EchoTail(Get(MixEffects.Division), Get(MixEffects.Sync), HostTempo, Get(MixEffects.Feedback));
            if (Get(MixEffects.Reverb) > 0) seconds = Math.Max(seconds, MixEffects.DecaySeconds(Get(MixEffects.Decay)));
            return seconds > 0 ? (int)Math.Ceiling(seconds * rate) : 1;
        }

        /// <summary>
        /// The host never uses the effect again, so everything the constructor allocated is freed.
        /// </summary>
        void Close() {
            CloseEditor();
            Marshal.FreeHGlobal(Effect); Marshal.FreeHGlobal(rect); Marshal.FreeHGlobal(chunk);
            Effect = rect = chunk = IntPtr.Zero;
            if (lifetime.IsAllocated) lifetime.Free();
        }
    }
}
