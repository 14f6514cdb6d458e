/*
 * Connects the vocal engine to a host through a native effect structure whose function pointers
 * route host callbacks into Set, Get and Process. Parameters live in one float array that the
 * audio thread and the editor share through volatile reads and writes, and Process copies it into
 * targets each block before handing audio to StudioEngine. Editor changes go through UserAction,
 * which brackets work in counted undo groups; only the outermost group closes an UndoEntry, and
 * only if something really changed. Magic capture feeds analysis on the audio thread under
 * magicGate, and ApplyMagic turns its result into one undoable edit. SaveState and LoadState
 * serialize program, parameters and an optional noise profile into a versioned chunk.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ZenraNor {
    sealed partial class VstPlugin {
        /// <summary>
        /// Written into the effect structure as its Id.
        /// </summary>
        const int VendorId = 0x41525658;
        /// <summary>
        /// Each saved chunk starts with one of these versions, and LoadState maps each one to the
        /// byte length of its parameter block.
        /// </summary>
        const int OldStateVersion = 0x41565801;
        const int PreviousStateVersion = 0x41565802;
        const int ProfileStateVersion = 0x41565803;
        const int LevelStateVersion = 0x41565804;
        const int PeakStateVersion = 0x41565805;
        const int EffectsStateVersion = 0x41565806;
        const int HumanizeStateVersion = 0x41565807;
        const int ToleranceStateVersion = 0x41565808;
        const int EqStateVersion = 0x41565809;
        const int DynamicsStateVersion = 0x4156580A;
        const int SignatureStateVersion = 0x4156580B;
        const int TuneStateVersion = 0x4156580C;
        const int ToneStateVersion = 0x4156580D;
        const int StateVersion = 0x4156580E;
        const int Version = 1006;
        internal const string Release = "1.0.6";
        /// <summary>
        /// Once this many entries exist, EndUndoGroup drops the oldest before adding a new one.
        /// </summary>
        const int UndoCapacity = 20;
        /// <summary>
        /// A header of version and program (8 bytes), then one 4-byte float per parameter. The
        /// chunk buffer adds 8 bytes for profile rate and count plus 4100 bytes for up to 1025
        /// profile floats.
        /// </summary>
        static readonly int StateSize = 8 + VocalEngine.Names.Length * 4;

        /// <summary>
        /// One undoable step: parameter values before and after, which indices were edited inside
        /// the group, the program change, and an optional noise profile snapshot to restore.
        /// </summary>
        sealed class UndoEntry {
            internal float[] Before, After, Noise;
            internal bool[] Touched;
            internal float NoiseRate;
            internal int PreviousProgram, Program;
        }

        /// <summary>
        /// Mirrors the native effect structure field by field, so field order and sizes must not
        /// change; the constructor copies an instance into unmanaged memory.
        /// </summary>
        struct EffectLayout {
            internal int Magic;
            internal IntPtr Dispatcher, Process, SetParam, GetParam;
            internal int Programs, Parameters, Inputs, Outputs, Flags;
            internal IntPtr Reserved1, Reserved2;
            internal int Delay, RealQualities, OfflineQualities;
            internal float IoRatio;
            internal IntPtr Instance, User;
            internal int Id, Version;
            internal IntPtr Replacing, DoubleReplacing;
            internal unsafe fixed byte Future[56];
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate IntPtr Dispatch(IntPtr effect, int opcode, int index, IntPtr value, IntPtr ptr, float opt);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void SetParameter(IntPtr effect, int index, float value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate float GetParameter(IntPtr effect, int index);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe delegate void Render(IntPtr effect, float** inputs, float** outputs, int frames);

        /// <summary>
        /// The delegates are kept in fields so they stay reachable while the host holds the
        /// function pointers made from them.
        /// </summary>
        readonly Dispatch host, dispatch;
        readonly SetParameter setter;
        readonly GetParameter getter;
        readonly Render render, renderAdditive;
        /// <summary>
        /// Unmanaged buffers owned by the plugin: rect holds four 16-bit values, and chunk is
        /// reused by every SaveState call.
        /// </summary>
        IntPtr rect, chunk;
        GCHandle lifetime;
        internal IntPtr Effect { get; private set; }
        VoxEditor editor;
        int program, clipped;
        /// <summary>
        /// Also serves as the lock for pendingEdit and editing.
        /// </summary>
        readonly List<UndoEntry> undo = new List<UndoEntry>(UndoCapacity);
        UndoEntry pendingEdit;
        /// <summary>
        /// Nesting depth of open undo groups; pendingEdit exists only while this is above zero.
        /// </summary>
        int editing;
        /// <summary>
        /// Values before and after the last ApplyMagic; UndoMagic needs both, and they are cleared
        /// whenever presets, loads or undo make them stale.
        /// </summary>
        float[] magicBefore, magicAfter;
        /// <summary>
        /// Scratch space for SaveState, sized to the largest profile the chunk can hold.
        /// </summary>
        readonly float[] profileBuffer = new float[NoiseReference.MaxBins];
        internal NoiseReference NoiseProfile { get { return engine.Reference; } }
        /// <summary>
        /// Starts from preset 0; each slot is clamped to 0..1 by Set.
        /// </summary>
        readonly float[] parameters = (float[])VocalEngine.Presets[0].Clone();
        readonly float[] targets = new float[VocalEngine.Names.Length];
        readonly StudioEngine engine = new StudioEngine();
        readonly MagicAnalysis magic = new MagicAnalysis();
        readonly object magicGate = new object();
        /// <summary>
        /// Written under magicGate but read without it by the audio thread, which checks it again
        /// after taking the lock.
        /// </summary>
        volatile bool capturing;
        volatile bool hostBypass;
        float rate = 44100, peakRelease;
        internal volatile float Reduction, DeEss, OutputPeak, NoiseReduction, PeakReduction;
        internal volatile int MeterFrame;
        internal volatile int DetectedNote = -1, TargetNote = -1;
        internal volatile float PitchDeviation;
        internal volatile int LiveKey;
        internal volatile float HostTempo;
        internal bool IsCapturing { get { return capturing; } }
        internal bool MagicDetectedMelody { get { lock (magicGate) return magic.DetectedMelody; } }
        internal string MagicPlan { get; private set; }
        internal bool CanUndoMagic { get { lock (magicGate) return magicBefore != null; } }
        internal float CapturedSeconds { get { return magic.Seconds; } }

        /// <summary>
        /// When the host answers the opcode 1 query with zero, construction stops early and Effect
        /// stays zero. Otherwise the effect structure is filled, the GCHandle lets the Instance
        /// pointer lead back to this object, and Prepare runs at the default 44100 Hz rate.
        /// </summary>
        internal unsafe VstPlugin(IntPtr hostPtr) {
            // Mono hands back the host's own delegate for a pointer made from one, whatever its
            // type, so such a delegate is bound through its Invoke.
            Delegate given = Marshal.GetDelegateForFunctionPointer(hostPtr, typeof(Dispatch));
            host = given as Dispatch ?? (Dispatch)Delegate.CreateDelegate(typeof(Dispatch), given, "Invoke");
            if (host(IntPtr.Zero, 1, 0, IntPtr.Zero, IntPtr.Zero, 0) == IntPtr.Zero) return;
            dispatch = DispatchSafely;
            setter = delegate (IntPtr effect, int index, float value) { Set(index, value); };
            getter = delegate (IntPtr effect, int index) { return Get(index); };
            render = delegate (IntPtr effect, float** inputs, float** outputs, int frames) {
                Process(inputs, outputs, frames, false);
            };
            renderAdditive = delegate (IntPtr effect, float** inputs, float** outputs, int frames) {
                Process(inputs, outputs, frames, true);
            };
            Effect = Marshal.AllocHGlobal(sizeof(EffectLayout));
            rect = Marshal.AllocHGlobal(8);
            chunk = Marshal.AllocHGlobal(StateSize + 8 + 4100);
            lifetime = GCHandle.Alloc(this);
            Marshal.WriteInt16(rect, 0, 0);
            Marshal.WriteInt16(rect, 2, 0);
            Marshal.WriteInt16(rect, 4, 558);
            Marshal.WriteInt16(rect, 6, 848);

            EffectLayout info = new EffectLayout();
            info.Magic = 0x56737450;
            info.Dispatcher = Marshal.GetFunctionPointerForDelegate(dispatch);
            info.SetParam = Marshal.GetFunctionPointerForDelegate(setter);
            info.GetParam = Marshal.GetFunctionPointerForDelegate(getter);
            info.Programs = VocalEngine.Presets.Length;
            info.Parameters = parameters.Length;
            info.Inputs = info.Outputs = 2;
            info.Flags = 1 | 16 | 32;
            info.Instance = GCHandle.ToIntPtr(lifetime);
            info.Id = VendorId;
            info.Version = Version;
            info.Delay = StudioEngine.DelayAt(rate);
            info.IoRatio = 1f;
            info.Replacing = Marshal.GetFunctionPointerForDelegate(render);
            // The overwriting callback goes into Replacing and the accumulating one into Process,
            // matching the accumulate flag each passes.
            info.Process = Marshal.GetFunctionPointerForDelegate(renderAdditive);
            *(EffectLayout*)Effect = info;
            Prepare();
        }

        /// <summary>
        /// Out-of-range indices read as 0 instead of throwing, because the host can ask for any
        /// index.
        /// </summary>
        internal float Get(int index) {
            if (index < 0 || index >= parameters.Length) return 0;
            return Volatile.Read(ref parameters[index]);
        }

        /// <summary>
        /// Ignores bad indices and NaN, and clamps everything else, so 1.7 is stored as 1 and -0.2
        /// as 0.
        /// </summary>
        void Set(int index, float value) {
            if (index < 0 || index >= parameters.Length || float.IsNaN(value)) return;
            Volatile.Write(ref parameters[index], Math.Max(0f, Math.Min(1f, value)));
        }

        /// <summary>
        /// Opens an undo group before telling the host, so value changes that follow are captured
        /// in one entry until EndEdit.
        /// </summary>
        internal void BeginEdit(int index) {
            BeginUndoGroup();
            host(Effect, 43, index, IntPtr.Zero, IntPtr.Zero, 0);
        }

        /// <summary>
        /// The finally block closes the undo group even when the host call throws, keeping the
        /// editing count balanced.
        /// </summary>
        internal void EndEdit(int index) {
            try { host(Effect, 44, index, IntPtr.Zero, IntPtr.Zero, 0); }
            finally { EndUndoGroup(); }
        }

        /// <summary>
        /// Marks the index as touched in any open group, then reports the stored, clamped value to
        /// the host through opcode 0.
        /// </summary>
        internal void Edit(int index, float value) {
            lock (undo) if (pendingEdit != null) pendingEdit.Touched[index] = true;
            Set(index, value);
            host(Effect, 0, index, IntPtr.Zero, IntPtr.Zero, Get(index));
        }

        /// <summary>
        /// With notify the preset is applied as one undoable action through host notifications.
        /// Without it, undo history is cleared and values are written silently.
        /// </summary>
        internal void SelectPreset(int selected, bool notify) {
            if (selected < 0 || selected >= VocalEngine.Presets.Length) return;
            if (notify) UserAction(delegate { ApplyPreset(selected, true); });
            else { ClearUndo(); ApplyPreset(selected, false); }
        }

        void ApplyPreset(int selected, bool notify) {
            // A preset replaces the values Magic would restore, so the Magic undo is dropped.
            lock (magicGate) { magicBefore = magicAfter = null; MagicPlan = null; }
            Volatile.Write(ref program, selected);
            float[] values = VocalEngine.Presets[selected];
            for (int i = 0; i < values.Length; i++) {
                if (notify) SetFromEditor(i, values[i]); else Set(i, values[i]);
            }
        }

        /// <summary>
        /// Captures every parameter through Get, so each value is read with the same volatile
        /// access the audio thread uses.
        /// </summary>
        float[] Snapshot() {
            float[] values = new float[parameters.Length];
            for (int i = 0; i < values.Length; i++) values[i] = Get(i);
            return values;
        }

        /// <summary>
        /// Only the outermost call (editing going 0 to 1) takes the Before snapshot and program, so
        /// nested UserAction calls merge into one entry.
        /// </summary>
        void BeginUndoGroup() {
            lock (undo) {
                if (editing++ == 0)
                    pendingEdit = new UndoEntry {
                        Before = Snapshot(), Touched = new bool[parameters.Length], PreviousProgram = Program
                    };
            }
        }

        void EndUndoGroup() {
            lock (undo) {
                // Ignores unbalanced closes and inner closes; only the call that brings editing
                // back to 0 finishes the entry.
                if (editing == 0 || --editing != 0) return;
                UndoEntry edit = pendingEdit; pendingEdit = null; edit.After = Snapshot(); edit.Program = Program;
                // Keyboard/automation bursts and neutral clicks must not consume finite undo slots.
                bool changed = edit.Program != edit.PreviousProgram || edit.Noise != null;
                // An entry counts only when a touched parameter differs. For example, clicking a
                // value to what it already was records nothing.
                for (int i = 0; i < edit.After.Length && !changed; i++) changed = edit.Touched[i] && edit.Before[i] != edit.After[i];
                if (!changed) return;
                // Keeps history at UndoCapacity by dropping the oldest entry.
                if (undo.Count == UndoCapacity) undo.RemoveAt(0);
                undo.Add(edit);
            }
        }

        /// <summary>
        /// Also resets nesting, so a later EndUndoGroup from an open group sees editing at 0 and
        /// returns.
        /// </summary>
        void ClearUndo() { lock (undo) { undo.Clear(); pendingEdit = null; editing = 0; } }

        /// <summary>
        /// The finally block closes the group even if the action throws.
        /// </summary>
        internal void UserAction(Action edit) {
            BeginUndoGroup(); try { edit(); } finally { EndUndoGroup(); }
        }

        /// <summary>
        /// Refuses while a group is open. It runs outside any group, so the revert is not recorded
        /// as a new entry.
        /// </summary>
        internal bool UndoEditorEdit() {
            UndoEntry edit;
            lock (undo) {
                if (editing != 0 || undo.Count == 0) return false;
                int last = undo.Count - 1; edit = undo[last]; undo.RemoveAt(last);
            }
            // The program goes back only if nothing has changed it since this entry.
            if (Program == edit.Program) Volatile.Write(ref program, edit.PreviousProgram);
            bool magicChanged = false;
            for (int i = 0; i < edit.Before.Length; i++) {
                // Restores only parameters whose current value still equals After, so changes made
                // later by the host or automation are kept.
                if (edit.Touched[i] && edit.Before[i] != edit.After[i] && Get(i) == edit.After[i]) {
                    // Indices below 14 are the range Magic writes, so reverting them makes the
                    // Magic undo stale.
                    NotifyEdit(i, edit.Before[i]); magicChanged |= i < 14;
                }
            }
            if (magicChanged) lock (magicGate) { magicBefore = magicAfter = null; MagicPlan = null; }
            // The saved noise profile comes back only if none has been learned since it was
            // cleared.
            if (edit.Noise != null && NoiseProfile.DisplayStatus == NoiseProfileStatus.Empty)
                NoiseProfile.Restore(edit.NoiseRate, edit.Noise);
            return true;
        }

        internal void RestoreFactoryDefaults() {
            // Magic cancel, preset reset and profile clear form a single undo entry.
            UserAction(delegate { CancelMagic(); ApplyPreset(0, true); ClearNoiseProfile(); });
        }

        internal void ClearNoiseProfile() {
            UserAction(delegate {
                lock (undo) {
                    // Snapshots the current profile into the open group. Only the first snapshot
                    // in a group is kept, and a non-null Noise alone makes EndUndoGroup keep the
                    // entry.
                    float[] before = new float[NoiseReference.MaxBins]; float rate;
                    int count = NoiseProfile.CopyProfile(before, out rate);  // snapshot for Undo
                    if (count != 0 && pendingEdit != null && pendingEdit.Noise == null) {
                        Array.Resize(ref before, count); pendingEdit.Noise = before; pendingEdit.NoiseRate = rate;
                    }
                }
                NoiseProfile.Restore(0f, null);
            });
        }

        void ReadTargets() {
            for (int i = 0; i < targets.Length; i++) targets[i] = Volatile.Read(ref parameters[i]);
            // Index 6 is reduced to exactly 0 or 1, and hostBypass forces it to 1 whatever the
            // parameter holds.
            targets[6] = hostBypass || targets[6] >= 0.5f ? 1f : 0f;
        }

        internal void StartMagic() {
            // Reset and the flag change happen under magicGate, so Process never feeds a
            // half-reset analysis.
            lock (magicGate) { magic.Reset(); capturing = true; }
        }

        internal bool ApplyMagic() {
            float[] suggestions = new float[parameters.Length];
            // The current key is passed to Suggest by reference.
            int key = PitchCorrection.KeyIndex(Get(10));
            lock (magicGate) {
                // Returns false without touching state when the analysis cannot suggest.
                if (!magic.Suggest(suggestions, ref key)) return false;
                // Magic never changes a creative intention. Protect switches outside its analysis.
                suggestions[5] = Get(5); suggestions[6] = Get(6);
                suggestions[VocalEngine.LevelParameter] = Get(VocalEngine.LevelParameter);
                suggestions[VocalEngine.PeakParameter] = Get(VocalEngine.PeakParameter);
                // When switch 12 is on, the key at index 10 is also kept.
                suggestions[PitchCorrection.AutoParameter] = Get(PitchCorrection.AutoParameter);
                if (suggestions[PitchCorrection.AutoParameter] >= 0.5f) suggestions[10] = Get(10);
                magicBefore = new float[parameters.Length];
                for (int i = 0; i < parameters.Length; i++) magicBefore[i] = Get(i);
                magicAfter = suggestions;
                var plan = new StringBuilder(magic.Measurements);
                // The plan text is built from the measurements plus a line for each Magic
                // parameter except switches 5 and 6, showing before, arrow, after and unit.
                plan.AppendLine().AppendLine().AppendLine("Ajustes aplicados pela Magia");
                for (int i = 0; i < 14; i++) {
                    if (i == 5 || i == 6) continue;
                    plan.Append(VocalEngine.Names[i]).Append("  ").Append(Display(i, magicBefore[i]))
                        .Append(" → ").Append(Display(i, suggestions[i])).Append(' ').AppendLine(Unit(i));
                }
                // Capture stops here, still under the lock, so the audio thread stops feeding the
                // analysis.
                MagicPlan = plan.ToString(); capturing = false;
            }
            UserAction(delegate {
                // Only the first 14 parameters are applied, all inside one undo group.
                for (int i = 0; i < 14; i++) SetFromEditor(i, suggestions[i]);
            });
            return true;
        }

        /// <summary>
        /// The Magic state is taken and cleared under the lock, so a second call returns false.
        /// </summary>
        internal bool UndoMagic() {
            float[] before, after;
            lock (magicGate) {
                if (magicBefore == null) return false;
                before = magicBefore; after = magicAfter; magicBefore = magicAfter = null; MagicPlan = null;
            }
            UserAction(delegate {
                // Restores only parameters still within 1e-5 of the Magic value, leaving anything
                // changed since then alone.
                for (int i = 0; i < 14; i++) if (Math.Abs(Get(i) - after[i]) < 1e-5f) SetFromEditor(i, before[i]);
            });
            return true;
        }

        internal void ResetParameter(int index) {
            // The default comes from the current program's preset, not always preset 0.
            SetFromEditor(index, VocalEngine.Presets[Program][index]);
        }

        internal void SetFromEditor(int index, float value) {
            // Compares against the clamped value, so setting 0.5 when 0.5 is stored, or 1.3 when 1
            // is stored, opens no group and sends no host notification.
            if (index < 0 || index >= parameters.Length || float.IsNaN(value) || Get(index) == Math.Max(0f, Math.Min(1f, value))) return;
            UserAction(delegate { NotifyEdit(index, value); });
        }

        // Reentrant host notification; callers own the undo transaction boundary.
        void NotifyEdit(int index, float value) {
            // Brackets the change with the same host opcodes as BeginEdit and EndEdit, but opens
            // no undo group itself.
            host(Effect, 43, index, IntPtr.Zero, IntPtr.Zero, 0);
            try { Edit(index, value); }
            finally { host(Effect, 44, index, IntPtr.Zero, IntPtr.Zero, 0); }
        }

        internal void CancelMagic() { lock (magicGate) capturing = false; }

        /// <summary>
        /// Reads and resets the clip flag in one atomic step, so each clip is reported once.
        /// </summary>
        internal bool TakeClip() { return Interlocked.Exchange(ref clipped, 0) != 0; }

        void Prepare() {
            ReadTargets();
            // A negative per-sample coefficient for the meter decay. At 44100 Hz, after 10584
            // frames (0.24 s) the held peak falls to about 37% (1/e).
            peakRelease = (float)(-1.0 / (0.24 * rate));
            // Clears meters and the clip flag before the engine is prepared with current targets.
            OutputPeak = 0; Interlocked.Exchange(ref clipped, 0);
            engine.Prepare(rate, targets);
        }

        unsafe void Process(float** inputs, float** outputs, int frames, bool accumulate) {
            // Missing outputs or a non-positive frame count skip the block, while null inputs are
            // passed to the engine as null channels.
            if (frames <= 0 || outputs == null) return;
            ReadTargets();
            // Tempo is queried only when switch 18 is on; otherwise HostTempo is 0.
            HostTempo = targets[MixEffects.Sync] >= 0.5f ? ReadTempo() : 0;
            // TryEnter keeps the audio thread from waiting on the editor. If magicGate is busy,
            // this block is simply not analysed.
            float reduction, deEss, peak; bool localCapture = capturing && Monitor.TryEnter(magicGate);
            try {
                engine.Process(inputs == null ? null : inputs[0], inputs == null ? null : inputs[1],
                    outputs[0], outputs[1], frames, targets, localCapture && capturing ? magic : null, out reduction, out deEss, out peak, accumulate, HostTempo);
            } finally { if (localCapture) Monitor.Exit(magicGate); }
            Reduction = reduction; DeEss = deEss;
            if (peak >= 1f) Interlocked.Exchange(ref clipped, 1);
            // The meter jumps up to a new peak and otherwise decays by exp(peakRelease * frames),
            // so bigger blocks decay more in one step.
            OutputPeak = Math.Max(peak, OutputPeak * (float)Math.Exp(peakRelease * frames));
            // Shows zero reduction when switch 6 is on, and otherwise scales the engine's value by
            // parameter 5.
            NoiseReduction = targets[6] >= 0.5f ? 0 : engine.NoiseReduction * targets[5];
            DetectedNote = engine.Note; TargetNote = engine.TargetNote;
            PitchDeviation = engine.PitchDeviation; LiveKey = engine.AutomaticKey;
            PeakReduction = engine.PeakReduction;
            // Increments once per block, so readers can see that new meter values were published.
            MeterFrame = MeterFrame + 1;
        }

        unsafe float ReadTempo() {
            // Asks the host for its info block through opcode 7 with 1024 as the value argument.
            IntPtr info = host(Effect, 7, 0, Number(1024), IntPtr.Zero, 0);
            // Returns 0 when the host gives nothing or the 1024 bit at offset 84 is clear.
            if (info == IntPtr.Zero || (Marshal.ReadInt32(info, 84) & 1024) == 0) return 0;
            double value = *(double*)((byte*)info + 32);
            // Only tempos from 30 to 400 are accepted; anything else reads as 0.
            return value >= 30 && value <= 400 ? (float)value : 0;
        }

        static IntPtr Number(int value) { return new IntPtr(value); }

        /// <summary>
        /// Copies at most capacity - 1 ASCII bytes and always adds a terminating zero. For example,
        /// "1.0.6" with capacity 8 writes 5 bytes plus the terminator. A null pointer returns zero
        /// instead of 1.
        /// </summary>
        static IntPtr WriteText(IntPtr ptr, string value, int capacity) {
            if (ptr == IntPtr.Zero) return IntPtr.Zero;
            byte[] bytes = Encoding.ASCII.GetBytes(value);
            int count = Math.Min(bytes.Length, capacity - 1);
            Marshal.Copy(bytes, 0, ptr, count); Marshal.WriteByte(ptr, count, 0);
            return Number(1);
        }

        /// <summary>
        /// Formats a normalized value for the parameter with this id. The signed formats print +, -
        /// or a bare 0.0. The default case shows percent, so 0.5 becomes "50".
        /// </summary>
        internal string Display(int id, float value) {
            switch (id) {
                case 0: return VocalEngine.CutHz(value).ToString("0");
                case 3: return VocalEngine.AirDb(value).ToString("0.0");
                case 4: return VocalEngine.OutputDb(value).ToString("+0.0;-0.0;0.0");
                case VocalEngine.BodyParameter: return VocalEngine.BodyDb(value).ToString("+0.0;-0.0;0.0");
                case VocalEngine.PresenceParameter: return VocalEngine.PresenceDb(value).ToString("+0.0;-0.0;0.0");
                case 6: case VocalEngine.LevelParameter: case PitchCorrection.AutoParameter: case VocalEngine.PeakParameter: return value >= 0.5f ? "ON" : "OFF";
                case MixEffects.Sync: return value >= 0.5f ? "ON" : "OFF";
                case MixEffects.Division: return MixEffects.Patterns[MixEffects.Pattern(value)];
                case MixEffects.Decay: return MixEffects.DecaySeconds(value).ToString("0.0");
                case PitchCorrection.ToleranceParameter: return PitchCorrection.ToleranceCents(value).ToString();
                case VocalEngine.ExpandParameter: return value != 0 ? VocalEngine.ExpandDb(value).ToString("0") : "OFF";
                case VocalEngine.AttackParameter: return VocalEngine.AttackMs(value).ToString("0.0");
                case VocalEngine.ReleaseParameter: return VocalEngine.ReleaseMs(value).ToString("0");
                case 9:
                    // Speed depends on the mode stored at index 31, so the same value can show
                    // different milliseconds.
                    return PitchCorrection.SpeedMs(value, PitchCorrection.ModeAt(Get(PitchCorrection.ModeParameter))).ToString("0.#");
                case 10: return PitchCorrection.KeyName(PitchCorrection.KeyIndex(value));
                case PitchCorrection.ModeParameter: return PitchCorrection.ShortModeNames[(int)PitchCorrection.ModeAt(value)];
                case PitchCorrection.GuideParameter: return PitchCorrection.NoteName(PitchCorrection.GuideAt(value));
                case SpectralNoise.ModeParameter: switch (SpectralNoise.ModeAt(value)) { case SpectralNoise.Mode.Restore: return "Restaur";
                    case SpectralNoise.Mode.Automatic: return "Auto"; default: return "Class"; }
                case VocalEngine.InputParameter: return VocalEngine.InputDb(value).ToString("+0.0;-0.0;0.0");
                case VocalEngine.BodyFreq: case VocalEngine.PresenceFreq: case VocalEngine.EssFreq: case VocalEngine.ResonanceFreq: case VocalEngine.AirFreq: return VocalEngine.ToneHz(id, value).ToString("0");
                default: return (100f * value).ToString("0");
            }
        }

        /// <summary>
        /// Units follow Display case by case; ids Display shows as ON/OFF or as names get an empty
        /// unit.
        /// </summary>
        static string Unit(int id) {
            switch (id) {
                case 0: return "Hz";
                case 3: case 4: case VocalEngine.BodyParameter: case VocalEngine.PresenceParameter: return "dB";
                case 6: case VocalEngine.LevelParameter: case PitchCorrection.AutoParameter: case VocalEngine.PeakParameter: return "";
                case VocalEngine.ExpandParameter: return "dB";
                case 9: case VocalEngine.AttackParameter: case VocalEngine.ReleaseParameter: return "ms";
                case 10: case MixEffects.Division: case MixEffects.Sync: case PitchCorrection.ModeParameter: case PitchCorrection.GuideParameter: case SpectralNoise.ModeParameter: return "";
                case MixEffects.Decay: return "s";
                case PitchCorrection.ToleranceParameter: return "cents";
                case VocalEngine.InputParameter: return "dB";
                case VocalEngine.BodyFreq: case VocalEngine.PresenceFreq: case VocalEngine.EssFreq: case VocalEngine.ResonanceFreq: case VocalEngine.AirFreq: return "Hz";
                default: return "%";
            }
        }

        internal string ValueLabel(int id) {
            float value = Get(id);
            // Expansion at zero returns a bare "OFF", without the " dB" that Display + Unit would
            // add.
            if (id == VocalEngine.ExpandParameter && value == 0) return "OFF";
            return Display(id, value) + " " + Unit(id);
        }

        internal int Program { get { return Volatile.Read(ref program); } }

        /// <summary>
        /// Fills the shared chunk, stores its address through ptr and returns the byte count. The
        /// chunk is overwritten by every call.
        /// </summary>
        unsafe IntPtr SaveState(IntPtr ptr) {
            if (ptr == IntPtr.Zero) return IntPtr.Zero;
            lock (parameters) {
                Marshal.WriteInt32(chunk, StateVersion); Marshal.WriteInt32(chunk, 4, Program);
                float* values = (float*)((byte*)chunk + 8);
                for (int i = 0; i < parameters.Length; i++) values[i] = Get(i);
                Marshal.WriteIntPtr(ptr, chunk);
                float profileRate; int count = engine.Reference.CopyProfile(profileBuffer, out profileRate);
                // With no profile, only the version, program and parameters are saved.
                if (count == 0) return Number(StateSize);
                byte* profile = (byte*)chunk + StateSize;
                *(float*)profile = profileRate; *(int*)(profile + 4) = count;
                for (int i = 0; i < count; i++) ((float*)(profile + 8))[i] = profileBuffer[i];
                // With a profile the size becomes StateSize + 8 + count * 4, so 513 bins add 2060
                // bytes.
                return Number(StateSize + 8 + count * 4);
            }
        }

        unsafe IntPtr LoadState(IntPtr ptr, long size) {
            // 36 bytes is the smallest valid version, and the upper bound is the full chunk
            // capacity.
            if (ptr == IntPtr.Zero || size < 36 || size > StateSize + 8 + 4100) return IntPtr.Zero;
            int version = Marshal.ReadInt32(ptr);
            int expected;
            switch (version) {
                case OldStateVersion: expected = 36; break;
                case PreviousStateVersion: case ProfileStateVersion: expected = 52; break;
                case LevelStateVersion: expected = 60; break;
                case PeakStateVersion: expected = 64; break;
                case EffectsStateVersion: expected = 92; break;
                case HumanizeStateVersion: expected = 96; break;
                case ToleranceStateVersion: expected = 100; break;
                case EqStateVersion: expected = 108; break;
                case DynamicsStateVersion: expected = 128; break;
                case SignatureStateVersion: expected = 132; break;
                case TuneStateVersion: expected = 140; break;
                case ToneStateVersion: expected = 168; break;
                case StateVersion: expected = StateSize; break;
                default: return IntPtr.Zero;
            }
            // Extra bytes are allowed only for versions that carry a profile, and only when at
            // least the 8-byte profile header fits. The exact size is then checked below.
            if (size < expected || (size > expected && (version == OldStateVersion || version == PreviousStateVersion || size < expected + 8))) return IntPtr.Zero;
            int selected = Marshal.ReadInt32(ptr, 4);
            if (selected < 0 || selected >= VocalEngine.Presets.Length) return IntPtr.Zero;
            // Only the parameters this version saved are read. For example, a ToneStateVersion
            // save of 168 bytes gives (168 - 8) / 4 = 40 values.
            float* values = (float*)((byte*)ptr + 8); int count = (expected - 8) / 4;
            // Any NaN or infinite value rejects the whole load before anything is changed.
            for (int i = 0; i < count; i++) if (float.IsNaN(values[i]) || float.IsInfinity(values[i])) return IntPtr.Zero;
            float savedRate = 0; float[] profile = null;
            if (size > expected) {
                byte* body = (byte*)ptr + expected; savedRate = *(float*)body; int countSaved = *(int*)(body + 4);
                // The bin count must match the window length for the saved rate, and the size must
                // match it exactly; otherwise nothing is loaded.
                if (float.IsNaN(savedRate) || savedRate < 8000 || savedRate > 384000
                    || countSaved != SpectralNoise.WindowLength(savedRate) / 2 + 1 || size != expected + 8 + 4 * countSaved) return IntPtr.Zero;
                float* spectrum = (float*)(body + 8);
                for (int i = 0; i < countSaved; i++)
                    if (float.IsNaN(spectrum[i]) || spectrum[i] < 0 || spectrum[i] > 1e9f) return IntPtr.Zero;
                profile = new float[countSaved];
                for (int i = 0; i < countSaved; i++) profile[i] = spectrum[i];
            }
            // Writing happens only after every check has passed, so a rejected chunk never leaves
            // settings half loaded.
            for (int i = 0; i < count; i++) Set(i, values[i]);
            // Older saves lack later parameters. Their featureless behaviour must stay featureless,
            // independently of the last opened preset.
            for (int i = count; i < parameters.Length; i++)
                Set(i, i == 9 || (i >= 14 && i < 21) || i >= 23 ? VocalEngine.Presets[0][i] : 0f);
            // History and Magic state from before the load no longer apply, so they are cleared.
            Volatile.Write(ref program, selected); ClearUndo();
            lock (magicGate) { magicBefore = magicAfter = null; MagicPlan = null; capturing = false; }
            // A saved profile supports re-learning; old or absent data leaves Magic empty.
            engine.Reference.Restore(savedRate, profile);
            return Number(1);
        }
        /// <summary>
        /// The field is cleared before Dispose, so code that runs during disposal sees no editor.
        /// </summary>
        void CloseEditor() { VoxEditor current = editor; editor = null; if (current != null) current.Dispose(); }
    }
}
