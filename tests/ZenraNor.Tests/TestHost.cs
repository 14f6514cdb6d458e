/*
 * Plays the host for the tests: a host callback that answers version 2400 and the time info, and
 * records every call; the effect it opens through VstEntry.Open is driven only through the
 * pointers in the effect structure, as a native host drives it. Signals are made here in code.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ZenraNor.Tests {
    /// <summary>
    /// The host's view of the effect structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct EffectView {
        internal int Magic;
        internal IntPtr Dispatcher, Process, SetParam, GetParam;
        internal int Programs, Parameters, Inputs, Outputs, Flags;
        internal IntPtr Reserved1, Reserved2;
        internal int Delay, RealQualities, OfflineQualities;
        internal float IoRatio;
        internal IntPtr Instance, User;
        internal int Id, Version;
        internal IntPtr Replacing, DoubleReplacing;
    }

    sealed class TestHost {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate IntPtr Callback(IntPtr effect, int opcode, int index, IntPtr value, IntPtr ptr, float opt);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe delegate void Render(IntPtr effect, float** inputs, float** outputs, int frames);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void SetParameter(IntPtr effect, int index, float value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate float GetParameter(IntPtr effect, int index);

        internal const int Rate = 44100;
        readonly Callback callback;
        readonly IntPtr timeInfo = Marshal.AllocHGlobal(88);
        internal readonly IntPtr Pointer;
        internal readonly List<int[]> Calls = new List<int[]>();
        internal readonly List<float> Automated = new List<float>();
        internal int Version = 2400;
        internal double Tempo = 120;
        internal IntPtr Effect;
        Callback dispatcher;
        Render replacing, accumulating;
        SetParameter setter;
        GetParameter getter;

        internal TestHost() {
            callback = Answer;
            Pointer = Marshal.GetFunctionPointerForDelegate(callback);
        }

        IntPtr Answer(IntPtr effect, int opcode, int index, IntPtr value, IntPtr ptr, float opt) {
            lock (Calls) { Calls.Add(new[] { opcode, index }); if (opcode == 0) Automated.Add(opt); }
            if (opcode == 1) return new IntPtr(Version);
            if (opcode != 7) return opcode == 13 ? new IntPtr(1) : IntPtr.Zero;
            for (int i = 0; i < 88; i += 4) Marshal.WriteInt32(timeInfo, i, 0);
            Marshal.WriteInt64(timeInfo, 32, BitConverter.DoubleToInt64Bits(Tempo));
            Marshal.WriteInt32(timeInfo, 84, 1024);
            return timeInfo;
        }

        /// <summary>
        /// Opens an effect through the engine's entry, suspended at the test rate.
        /// </summary>
        internal static TestHost Open() {
            TestHost host = new TestHost();
            host.Attach(VstEntry.Open(host.Pointer));
            host.Dispatch(10, opt: Rate);
            return host;
        }

        internal void Attach(IntPtr effect) {
            Effect = effect;
            EffectView view = View;
            dispatcher = Bind<Callback>(view.Dispatcher);
            replacing = Bind<Render>(view.Replacing);
            accumulating = Bind<Render>(view.Process);
            setter = Bind<SetParameter>(view.SetParam);
            getter = Bind<GetParameter>(view.GetParam);
        }

        /// <summary>
        /// Mono gives back the plug-in's own delegate for its pointers, so it is bound through Invoke.
        /// </summary>
        static T Bind<T>(IntPtr pointer) where T : class {
            Delegate given = Marshal.GetDelegateForFunctionPointer(pointer, typeof(T));
            return given as T ?? (T)(object)Delegate.CreateDelegate(typeof(T), given, "Invoke");
        }

        internal EffectView View { get { return (EffectView)Marshal.PtrToStructure(Effect, typeof(EffectView)); } }

        /// <summary>
        /// The plug-in object behind the structure's Instance handle, for the editor's calls.
        /// </summary>
        internal VstPlugin Plugin { get { return (VstPlugin)GCHandle.FromIntPtr(View.Instance).Target; } }

        internal long Dispatch(int opcode, int index = 0, long value = 0, IntPtr ptr = default(IntPtr), float opt = 0) {
            return dispatcher(Effect, opcode, index, new IntPtr(value), ptr, opt).ToInt64();
        }

        internal string Text(int opcode, int index = 0) {
            IntPtr buffer = Marshal.AllocHGlobal(256);
            try {
                Marshal.WriteByte(buffer, 0, 0);
                Dispatch(opcode, index, 0, buffer);
                return Marshal.PtrToStringAnsi(buffer);
            } finally { Marshal.FreeHGlobal(buffer); }
        }

        internal void Set(int index, float value) { setter(Effect, index, value); }
        internal float Get(int index) { return getter(Effect, index); }

        internal void Resume() { Dispatch(12, value: 1); }

        /// <summary>
        /// Runs a stereo signal through the replacing or accumulating callback in host blocks;
        /// output starts as a copy of start when one is given.
        /// </summary>
        internal unsafe float[][] Run(float[] left, float[] right, bool accumulate = false, float[][] start = null, int block = 512) {
            float[][] output = { new float[left.Length], new float[left.Length] };
            if (start != null) { start[0].CopyTo(output[0], 0); start[1].CopyTo(output[1], 0); }
            fixed (float* inL = left, inR = right, outL = output[0], outR = output[1]) {
                for (int offset = 0; offset < left.Length; offset += block) {
                    float** inputs = stackalloc float*[2];
                    float** outputs = stackalloc float*[2];
                    inputs[0] = inL + offset; inputs[1] = inR + offset;
                    outputs[0] = outL + offset; outputs[1] = outR + offset;
                    (accumulate ? accumulating : replacing)(Effect, inputs, outputs, Math.Min(block, left.Length - offset));
                }
            }
            return output;
        }

        internal float[][] Run(float[] mono) { return Run(mono, mono); }

        /// <summary>
        /// A sung line: notes with harmonics and vibrato, each a half second with a short gap, over
        /// steady seeded noise at the given level.
        /// </summary>
        internal static float[] Voice(double seconds, float noise, int[] notes = null, float level = 0.3f) {
            notes = notes ?? new[] { 57, 60, 62, 64, 62, 60 };
            Random random = new Random(7);
            float[] signal = new float[(int)(seconds * Rate)];
            double phase = 0;
            for (int n = 0; n < signal.Length; n++) {
                double time = n / (double)Rate, within = time % 0.5;
                int note = notes[(int)(time / 0.5) % notes.Length];
                double hz = 440 * Math.Pow(2, (note - 69) / 12.0) * (1 + 0.004 * Math.Sin(2 * Math.PI * 5.5 * time));
                phase += 2 * Math.PI * hz / Rate;
                double envelope = within < 0.4 ? Math.Min(1, Math.Min(within, 0.4 - within) / 0.02) : 0;
                double tone = 0;
                for (int h = 1; h <= 6; h++) tone += Math.Sin(h * phase) / h;
                signal[n] = (float)(level * envelope * tone * 0.6 + noise * (random.NextDouble() * 2 - 1));
            }
            return signal;
        }

        /// <summary>
        /// The mean square of the signal over the gaps between Voice's notes, skipping delay samples.
        /// </summary>
        internal static double GapPower(float[] signal, int delay, double from) {
            double sum = 0; int count = 0;
            for (int n = (int)(from * Rate); n + delay < signal.Length; n++) {
                double within = n / (double)Rate % 0.5;
                if (within < 0.42 || within > 0.48) continue;
                sum += signal[n + delay] * (double)signal[n + delay]; count++;
            }
            return sum / count;
        }
    }
}
