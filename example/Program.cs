/*
 * The example host. No VST host runs on these machines, so this program plays the host's part and
 * no more: it loads ZenraNor.dll from the path it is given, finds Module.VstEntry by reflection
 * (where a native host would look up the export) and calls it with its own host callback, so the
 * engine comes from ZenraNor.Engine.bin as a host gets it. "render" runs a WAV file through the
 * effect into another; "editor" shows the plug-in's editor in a window while the file plays in a
 * loop, with no sound device, so the output is discarded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using NAudio.Wave;

namespace ZenraNorHost {
    /// <summary>
    /// The host's view of the effect structure, up to the replacing callback.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct EffectView {
        /// <summary>
        /// Fields follow the effect structure's order so that Marshal.PtrToStructure can read it.
        /// The result is a copy taken at that moment, so a later change the plug-in makes, such as
        /// to Delay, needs a fresh read.
        /// </summary>
        internal int Magic;
        internal IntPtr Dispatcher, Process, SetParam, GetParam;
        internal int Programs, Parameters, Inputs, Outputs, Flags;
        internal IntPtr Reserved1, Reserved2;
        internal int Delay, RealQualities, OfflineQualities;
        internal float IoRatio;
        internal IntPtr Instance, User;
        internal int Id, Version;
        internal IntPtr Replacing;
    }

    static class Program {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate IntPtr Dispatcher(IntPtr effect, int opcode, int index, IntPtr value, IntPtr ptr, float opt);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe delegate void Render(IntPtr effect, float** inputs, float** outputs, int frames);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void SetParameter(IntPtr effect, int index, float value);

        /// <summary>
        /// The host's block size.
        /// </summary>
        const int Block = 512;
        /// <summary>
        /// The delegate is held in a static field so that the garbage collector keeps it alive for
        /// as long as the plug-in holds the function pointer made from it.
        /// </summary>
        static readonly Dispatcher callback = Answer;
        /// <summary>
        /// One buffer is allocated once and handed back on every time-info request. Each request
        /// overwrites it, so the plug-in sees the current tempo.
        /// </summary>
        static readonly IntPtr timeInfo = Marshal.AllocHGlobal(88);
        static double tempo = 120;
        static IntPtr effect;
        static Dispatcher dispatcher;
        static Render replacing;
        static SetParameter setter;

        /// <summary>
        /// The host callback: version, automation and edit gestures, and the time info.
        /// </summary>
        static IntPtr Answer(IntPtr from, int opcode, int index, IntPtr value, IntPtr ptr, float opt) {
            // Opcode 1 answers 2400, the same number the plug-in's dispatcher gives for its opcode
            // 58. Opcodes 0, 43, 44 and 13 answer 1, and any other opcode answers 0.
            switch (opcode) {
                case 1: return new IntPtr(2400);
                case 0: case 43: case 44: case 13: return new IntPtr(1);
                case 7:
                    // All 88 bytes are cleared four at a time, in 22 writes, before the two fields
                    // below are set.
                    for (int i = 0; i < 88; i += 4) Marshal.WriteInt32(timeInfo, i, 0);
                    // The tempo from --tempo, or 120 by default, is written as the raw bits of a
                    // double at offset 32.
                    Marshal.WriteInt64(timeInfo, 32, BitConverter.DoubleToInt64Bits(tempo));
                    Marshal.WriteInt32(timeInfo, 84, 1024);
                    return timeInfo;
                default: return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Mono hands back the plug-in's own delegate for its pointers, so it is bound through Invoke.
        /// </summary>
        static T Bind<T>(IntPtr pointer) where T : class {
            Delegate given = Marshal.GetDelegateForFunctionPointer(pointer, typeof(T));
            // If the delegate that comes back is already a T, it is used as it is. Otherwise a T
            // is bound to that delegate's Invoke method.
            return given as T ?? (T)(object)Delegate.CreateDelegate(typeof(T), given, "Invoke");
        }

        /// <summary>
        /// The value travels as a long and is widened into the IntPtr argument, so callers can pass
        /// byte counts and flags directly.
        /// </summary>
        static IntPtr Dispatch(int opcode, int index = 0, long value = 0, IntPtr ptr = default(IntPtr), float opt = 0) {
            return dispatcher(effect, opcode, index, new IntPtr(value), ptr, opt);
        }

        static string Text(int opcode, int index) {
            IntPtr buffer = Marshal.AllocHGlobal(256);
            // The first byte is zeroed so that an opcode the plug-in does not answer reads back as
            // an empty string. 256 bytes is more than the 8, 24 and 64 limits the plug-in writes.
            try { Marshal.WriteByte(buffer, 0); Dispatch(opcode, index, 0, buffer); return Marshal.PtrToStringAnsi(buffer); }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        [STAThread]
        static int Main(string[] args) {
            // "render" needs an output path and so four arguments. "editor" needs three. Any other
            // mode word prints the usage text and returns 2.
            if (args.Length < 3 || (args[1] == "render" ? args.Length < 4 : args[1] != "editor")) {
                Console.Error.WriteLine("usage: ZenraNorHost.exe ZenraNor.dll render IN.wav OUT.wav [--program N] [--set INDEX=VALUE]... [--bypass] [--state FILE] [--save FILE] [--tempo BPM]");
                Console.Error.WriteLine("       ZenraNorHost.exe ZenraNor.dll editor IN.wav [--state FILE] [--save FILE] [--tempo BPM]");
                return 2;
            }
            Dictionary<string, string> options = new Dictionary<string, string>();
            List<string> sets = new List<string>();
            // Options start after the positional arguments. --bypass takes no value, and --set may
            // repeat, so it is gathered into a list. Any other flag takes the argument that
            // follows it. A final flag with no value after it is ignored.
            for (int i = args[1] == "render" ? 4 : 3; i < args.Length; i++) {
                if (args[i] == "--bypass") options["--bypass"] = "";
                else if (i + 1 < args.Length && args[i] == "--set") sets.Add(args[++i]);
                else if (i + 1 < args.Length) { options[args[i]] = args[i + 1]; i++; }
            }
            if (options.ContainsKey("--tempo")) tempo = double.Parse(options["--tempo"], CultureInfo.InvariantCulture);

            // The assembly is loaded by its full path. GetType with true throws if there is no
            // Module type.
            MethodInfo entry = Assembly.LoadFrom(Path.GetFullPath(args[0])).GetType("Module", true)
                .GetMethod("VstEntry", BindingFlags.Public | BindingFlags.Static);
            // The entry point receives the host callback's pointer and returns the effect
            // structure, or zero if the plug-in refuses to open.
            effect = (IntPtr)entry.Invoke(null, new object[] { Marshal.GetFunctionPointerForDelegate(callback) });
            if (effect == IntPtr.Zero) { Console.Error.WriteLine("The plug-in refused to open."); return 1; }
            EffectView view = (EffectView)Marshal.PtrToStructure(effect, typeof(EffectView));
            dispatcher = Bind<Dispatcher>(view.Dispatcher);
            setter = Bind<SetParameter>(view.SetParam);
            replacing = Bind<Render>(view.Replacing);

            // The file is read first because its sample rate is the one passed with opcode 10.
            float[][] input = Read(args[2], out int rate);
            Dispatch(0);
            // In the plug-in's dispatcher, this call prepares the engine for the rate. It also
            // updates Delay and calls the host with opcode 13 if Delay moved.
            Dispatch(10, opt: rate);
            Dispatch(11, 0, Block);
            // A nonzero value makes the plug-in's dispatcher run Prepare again.
            Dispatch(12, 0, 1);
            // The state is loaded before --program, --set and --bypass, so each of those acts on
            // top of it.
            if (options.ContainsKey("--state")) {
                byte[] state = File.ReadAllBytes(options["--state"]);
                IntPtr data = Marshal.AllocHGlobal(state.Length);
                Marshal.Copy(state, 0, data, state.Length);
                // The plug-in's LoadState answer is zero on refusal, and the dispatcher also
                // answers zero if an exception is thrown.
                if (Dispatch(24, 0, state.Length, data) == IntPtr.Zero) Console.Error.WriteLine("The plug-in refused the state in " + options["--state"]);
                Marshal.FreeHGlobal(data);
            }
            if (options.ContainsKey("--program")) Dispatch(2, 0, int.Parse(options["--program"]));
            foreach (string set in sets) {
                string[] pair = set.Split('=');
                // Parameters go straight through the set-parameter pointer, not the dispatcher.
                // For example, "3=0.5" splits into index 3 and value 0.5, with the value parsed in
                // invariant culture.
                setter(effect, int.Parse(pair[0]), float.Parse(pair[1], CultureInfo.InvariantCulture));
            }
            // The plug-in's dispatcher sets its host bypass flag to whether this value is nonzero.
            if (options.ContainsKey("--bypass")) Dispatch(44, 0, 1);

            if (args[1] == "render") {
                float[][] output = { new float[input[0].Length], new float[input[0].Length] };
                // Each block pins the arrays and points into them at the offset, so no block is
                // copied. For example, 1000 samples run as 512 and then 488.
                for (int offset = 0; offset < input[0].Length; offset += Block) Run(input, output, offset, Math.Min(Block, input[0].Length - offset));
                // The output is a stereo 32-bit float WAV at the input's rate, written as
                // interleaved left and right samples.
                using (WaveFileWriter writer = new WaveFileWriter(args[3], WaveFormat.CreateIeeeFloatWaveFormat(rate, 2)))
                    for (int n = 0; n < output[0].Length; n++) { writer.WriteSample(output[0][n]); writer.WriteSample(output[1][n]); }
                // The structure is read again because the view taken before opcode 10 holds the
                // Delay from before the rate was set.
                view = (EffectView)Marshal.PtrToStructure(effect, typeof(EffectView));
                Console.WriteLine("Delay: " + view.Delay + " samples; program: " + Text(5, 0));
                // Each line shows the index, the name, the displayed value and the unit, from
                // opcodes 8, 7 and 6.
                for (int i = 0; i < view.Parameters; i++)
                    Console.WriteLine("{0,2} {1,-8} {2} {3}", i, Text(8, i), Text(7, i), Text(6, i));
                Save(options);
            } else ShowEditor(input, rate, options);
            // Once closed, the plug-in frees its effect structure, so nothing may touch the effect
            // after this call.
            Dispatch(1);
            return 0;
        }

        /// <summary>
        /// With --save, stores the plug-in's state chunk in that file.
        /// </summary>
        static void Save(Dictionary<string, string> options) {
            if (!options.ContainsKey("--save")) return;
            IntPtr address = Marshal.AllocHGlobal(IntPtr.Size);
            // Opcode 23 stores a pointer to the plug-in's chunk at address and returns the chunk's
            // length. The bytes are then copied out of the plug-in's memory.
            int size = (int)Dispatch(23, 0, 0, address);
            byte[] state = new byte[size];
            Marshal.Copy(Marshal.ReadIntPtr(address), state, 0, size);
            File.WriteAllBytes(options["--save"], state);
            Marshal.FreeHGlobal(address);
        }

        static float[][] Read(string path, out int rate) {
            using (WaveFileReader reader = new WaveFileReader(path)) {
                // The reader's samples come out as interleaved floats whatever the file's format.
                ISampleProvider samples = reader.ToSampleProvider();
                int channels = samples.WaveFormat.Channels;
                rate = samples.WaveFormat.SampleRate;
                List<float> all = new List<float>();
                float[] buffer = new float[4096 * channels];
                for (int read; (read = samples.Read(buffer, 0, buffer.Length)) > 0;)
                    for (int i = 0; i < read; i++) all.Add(buffer[i]);
                // A trailing partial frame is dropped by the integer division.
                float[][] result = { new float[all.Count / channels], new float[all.Count / channels] };
                for (int n = 0; n < result[0].Length; n++) {
                    result[0][n] = all[n * channels];
                    // Mono gives channels minus one equal to 0, so both sides read the one
                    // channel. Files with more than two channels use only their first two.
                    result[1][n] = all[n * channels + Math.Min(1, channels - 1)];
                }
                return result;
            }
        }

        static unsafe void Run(float[][] input, float[][] output, int offset, int frames) {
            fixed (float* inL = input[0], inR = input[1], outL = output[0], outR = output[1]) {
                // The two pointer arrays live on the stack and only for this call, while the fixed
                // block keeps the arrays from moving.
                float** inputs = stackalloc float*[2];
                float** outputs = stackalloc float*[2];
                inputs[0] = inL + offset; inputs[1] = inR + offset;
                outputs[0] = outL + offset; outputs[1] = outR + offset;
                replacing(effect, inputs, outputs, frames);
            }
        }

        /// <summary>
        /// The editor in a window sized from its rect, while the file loops through the effect on a
        /// background thread in blocks timed like playback; closing the window ends both, saves and
        /// closes the editor while its window still stands.
        /// </summary>
        static void ShowEditor(float[][] input, int rate, Dictionary<string, string> options) {
            IntPtr address = Marshal.AllocHGlobal(IntPtr.Size);
            // Opcode 13 writes the address of the plug-in's rect. Its four 16-bit values give the
            // width as offset 6 minus 2 and the height as offset 4 minus 0, matching how the
            // plug-in sizes its editor.
            Dispatch(13, 0, 0, address);
            IntPtr rect = Marshal.ReadIntPtr(address);
            Marshal.FreeHGlobal(address);
            Form window = new Form {
                Text = "ZenraNor", FormBorderStyle = FormBorderStyle.FixedSingle, MaximizeBox = false,
                ClientSize = new Size(Marshal.ReadInt16(rect, 6) - Marshal.ReadInt16(rect, 2), Marshal.ReadInt16(rect, 4) - Marshal.ReadInt16(rect, 0))
            };
            bool playing = true;
            Thread audio = new Thread(delegate () {
                float[][] output = { new float[Block], new float[Block] };
                float[][] block = { new float[Block], new float[Block] };
                Stopwatch clock = Stopwatch.StartNew();
                // The input is played in a loop by taking each index modulo its length, so a file
                // shorter than one block still fills the block.
                for (long played = 0; playing; played += Block) {
                    for (int n = 0; n < Block; n++) {
                        int at = (int)((played + n) % input[0].Length);
                        block[0][n] = input[0][at]; block[1][n] = input[1][at];
                    }
                    Run(block, output, 0, Block);
                    // The wait is how far the sound played so far runs ahead of real time. For
                    // example, at 48000 Hz the first block ends at 10 ms; if 2 ms have passed, the
                    // thread sleeps 8.
                    int wait = (int)((played + Block) * 1000 / rate - clock.ElapsedMilliseconds);
                    if (wait > 0) Thread.Sleep(wait);
                }
            }) { IsBackground = true };
            System.Windows.Forms.Timer idle = new System.Windows.Forms.Timer { Interval = 50 };
            // In the plug-in's dispatcher, opcode 19 only answers whether the editor exists,
            // because the editor updates itself on its own timer.
            idle.Tick += delegate { Dispatch(19); };
            // The window's handle becomes the editor's parent, and playback starts only once the
            // editor is open.
            window.Load += delegate { Dispatch(14, 0, 0, window.Handle); audio.Start(); idle.Start(); };
            // The audio thread is joined before saving, so no block runs while the state is read.
            // The editor is closed while the window still exists.
            window.FormClosing += delegate { idle.Stop(); playing = false; audio.Join(); Save(options); Dispatch(15); };
            Application.Run(window);
        }
    }
}
