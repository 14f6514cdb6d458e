/*
 * The editor window: a Windows Forms control created as a child of the window the host passes,
 * sized from the plug-in's rect, and gone on Dispose. Sliders, check boxes and lists edit every
 * parameter through VstPlugin's editor members, so each change reaches the host and the undo
 * history; the noise profile, Magic, meters, tuner and principles sit beside them. A timer brings
 * every control back in line when the host, a preset or an undo changes a value, and moves the
 * meters whenever the audio thread has published a new block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZenraNor {
    sealed class VoxEditor : UserControl {
        /// <summary>
        /// A slider's integer range for the 0..1 value.
        /// </summary>
        const int Steps = 1000;
        /// <summary>
        /// Parameters shown as check boxes and as lists; every other one is a slider.
        /// </summary>
        static readonly int[] Switches = {
            6, VocalEngine.LevelParameter, PitchCorrection.AutoParameter, VocalEngine.PeakParameter, MixEffects.Sync
        };
        static readonly int[] Choices = {
            10, MixEffects.Division, PitchCorrection.ModeParameter, PitchCorrection.GuideParameter, SpectralNoise.ModeParameter
        };

        readonly VstPlugin plugin;
        readonly IntPtr parent;
        readonly Timer timer = new Timer();
        readonly Dictionary<int, TrackBar> sliders = new Dictionary<int, TrackBar>();
        readonly Dictionary<int, Label> values = new Dictionary<int, Label>();
        readonly Dictionary<int, CheckBox> switches = new Dictionary<int, CheckBox>();
        readonly Dictionary<int, ComboBox> choices = new Dictionary<int, ComboBox>();
        readonly ComboBox presets;
        readonly Button learn, clear, start, cancel, apply, undoMagic;
        readonly ProgressBar profile, reduction, deEss, output, noise, peak;
        readonly Label profileStatus, captured, melody, clip, tuner, liveKey, tempo;
        readonly TextBox plan;
        /// <summary>
        /// Set while the timer writes the controls, so their change events do not edit back.
        /// </summary>
        bool updating;
        /// <summary>
        /// The slider held by the mouse, whose moves go inside the host's begin and end edit.
        /// </summary>
        int dragging = -1;
        int meterFrame = -1, clipHold;

        internal VoxEditor(VstPlugin plugin, IntPtr parent, int width, int height) {
            this.plugin = plugin; this.parent = parent;
            Size = new Size(width, height);
            Add(this, new Label { Text = "ZenraNor " + VstPlugin.Release }, 8, 10, 120, 18);
            presets = Add(this, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 130, 6, 170, 24);
            presets.Items.AddRange(VocalEngine.PresetNames);
            presets.SelectedIndexChanged += delegate { if (!updating) plugin.SelectPreset(presets.SelectedIndex, true); };
            Add(this, new Button { Text = "Desfazer" }, 310, 5, 90, 26).Click += delegate { plugin.UndoEditorEdit(); };
            Add(this, new Button { Text = "Padrão de fábrica" }, 406, 5, 130, 26).Click += delegate { plugin.RestoreFactoryDefaults(); };
            liveKey = Add(this, new Label(), 546, 10, 150, 18);
            tempo = Add(this, new Label(), 700, 10, 140, 18);

            TabControl tabs = Add(this, new TabControl(), 4, 36, width - 8, 400);
            TabPage voice = new TabPage("Voz"), tools = new TabPage("Ruído e Magia"), principles = new TabPage("Princípios");
            tabs.TabPages.AddRange(new[] { voice, tools, principles });
            int slot = 0;
            for (int id = 0; id < VocalEngine.Names.Length; id++) {
                int column = Array.IndexOf(Switches, id), list = Array.IndexOf(Choices, id);
                if (column >= 0) AddSwitch(voice, id, 6 + column * 110, 294);
                else if (list >= 0) AddChoice(voice, id, 6 + list * 165, 322);
                else { AddSlider(voice, id, 6 + slot / 11 * 276, 6 + slot % 11 * 26); slot++; }
            }

            GroupBox noiseBox = Add(tools, new GroupBox { Text = "Perfil de ruído" }, 6, 6, 400, 120);
            learn = Add(noiseBox, new Button { Text = "Aprender ruído" }, 10, 22, 140, 26);
            learn.Click += delegate { if (plugin.NoiseProfile.DisplayStatus == NoiseProfileStatus.Empty) plugin.NoiseProfile.Toggle(); };
            clear = Add(noiseBox, new Button { Text = "Limpar perfil" }, 160, 22, 140, 26);
            clear.Click += delegate { plugin.ClearNoiseProfile(); };
            profile = Add(noiseBox, new ProgressBar(), 10, 58, 380, 18);
            profileStatus = Add(noiseBox, new Label(), 10, 84, 380, 30);

            GroupBox magicBox = Add(tools, new GroupBox { Text = "Magia" }, 6, 132, 400, 230);
            start = Add(magicBox, new Button { Text = "Capturar" }, 10, 22, 90, 26);
            start.Click += delegate { plugin.StartMagic(); plan.Text = ""; melody.Text = "Cante ou fale; depois toque em Aplicar."; };
            cancel = Add(magicBox, new Button { Text = "Cancelar" }, 104, 22, 90, 26);
            cancel.Click += delegate { plugin.CancelMagic(); melody.Text = "Captura cancelada."; };
            apply = Add(magicBox, new Button { Text = "Aplicar" }, 198, 22, 90, 26);
            apply.Click += delegate { ApplyMagic(); };
            undoMagic = Add(magicBox, new Button { Text = "Desfazer Magia" }, 292, 22, 100, 26);
            undoMagic.Click += delegate { if (plugin.UndoMagic()) { plan.Text = ""; melody.Text = "Magia desfeita."; } };
            captured = Add(magicBox, new Label(), 10, 60, 380, 18);
            melody = Add(magicBox, new Label(), 10, 84, 380, 60);
            plan = Add(tools, new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical }, 414, 10, 410, 352);
            Add(principles, new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Text = Lines(VoiceTreatment.Principles()) }, 6, 6, width - 30, 356);

            reduction = AddMeter("Compressão", 8, 444);
            deEss = AddMeter("De-esser", 8, 468);
            output = AddMeter("Saída", 8, 492);
            clip = Add(this, new Label { Text = "CLIP", TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.DimGray }, 250, 492, 40, 18);
            noise = AddMeter("Ruído", 300, 444);
            peak = AddMeter("Pico", 300, 468);
            tuner = Add(this, new Label(), 592, 444, 250, 40);

            // The host's window becomes the parent once the handle exists.
            CreateControl();
            timer.Interval = 50;
            timer.Tick += delegate { UpdateControls(); };
            UpdateControls();
            timer.Start();
        }

        /// <summary>
        /// Makes the editor a child window of the host's window.
        /// </summary>
        protected override CreateParams CreateParams {
            get {
                CreateParams value = base.CreateParams;
                value.Parent = parent; value.Style |= 0x40000000;
                return value;
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }

        static T Add<T>(Control into, T control, int x, int y, int width, int height) where T : Control {
            control.SetBounds(x, y, width, height);
            into.Controls.Add(control);
            return control;
        }

        /// <summary>
        /// A press opens the host's edit gesture, moves edit inside it and the release ends it; a
        /// move without the mouse, from the keyboard, is one whole edit of its own. A double-click
        /// on the slider or its name goes back to the preset's value.
        /// </summary>
        void AddSlider(Control page, int id, int x, int y) {
            Label name = Add(page, new Label { Text = VocalEngine.Names[id] }, x, y + 4, 58, 18);
            TrackBar slider = Add(page, new TrackBar { AutoSize = false, Maximum = Steps, TickStyle = TickStyle.None,
                SmallChange = 10, LargeChange = 100, Name = VocalEngine.Names[id] }, x + 58, y, 140, 24);
            values[id] = Add(page, new Label(), x + 200, y + 4, 72, 18);
            sliders[id] = slider;
            slider.MouseDown += delegate { dragging = id; plugin.BeginEdit(id); };
            slider.ValueChanged += delegate {
                if (updating) return;
                if (dragging == id) plugin.Edit(id, slider.Value / (float)Steps);
                else plugin.SetFromEditor(id, slider.Value / (float)Steps);
                values[id].Text = plugin.ValueLabel(id);
            };
            slider.MouseUp += delegate { if (dragging != id) return; dragging = -1; plugin.EndEdit(id); };
            slider.MouseDoubleClick += delegate { plugin.ResetParameter(id); };
            name.DoubleClick += delegate { plugin.ResetParameter(id); };
        }

        void AddSwitch(Control page, int id, int x, int y) {
            CheckBox box = Add(page, new CheckBox { Text = VocalEngine.Names[id], Name = VocalEngine.Names[id] }, x, y, 105, 22);
            switches[id] = box;
            box.CheckedChanged += delegate { if (!updating) plugin.SetFromEditor(id, box.Checked ? 1f : 0f); };
        }

        /// <summary>
        /// The items of list id, in the order its value steps through them.
        /// </summary>
        static string[] Items(int id) {
            List<string> items = new List<string>();
            switch (id) {
                case 10: for (int key = 0; key < PitchCorrection.KeyOptions; key++) items.Add(PitchCorrection.KeyName(key)); break;
                case MixEffects.Division: items.AddRange(MixEffects.Patterns); break;
                case PitchCorrection.ModeParameter: items.AddRange(PitchCorrection.ModeNames); break;
                case PitchCorrection.GuideParameter:
                    items.Add("Nenhuma");
                    for (int note = PitchCorrection.GuideFirst; note <= PitchCorrection.GuideLast; note++) items.Add(PitchCorrection.NoteName(note));
                    break;
                default: items.AddRange(SpectralNoise.ModeNames); break;
            }
            return items.ToArray();
        }

        /// <summary>
        /// Each list's items are evenly spaced over 0..1, which is how KeyIndex, Pattern, ModeAt and
        /// GuideAt read the value back.
        /// </summary>
        void AddChoice(Control page, int id, int x, int y) {
            Add(page, new Label { Text = VocalEngine.Names[id] }, x, y, 155, 16);
            ComboBox list = Add(page, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Name = VocalEngine.Names[id] }, x, y + 16, 155, 24);
            list.Items.AddRange(Items(id));
            choices[id] = list;
            list.SelectedIndexChanged += delegate {
                if (!updating && list.SelectedIndex >= 0) plugin.SetFromEditor(id, list.SelectedIndex / (float)(list.Items.Count - 1));
            };
        }

        ProgressBar AddMeter(string name, int x, int y) {
            Add(this, new Label { Text = name }, x, y, 90, 18);
            return Add(this, new ProgressBar(), x + 92, y, 150, 16);
        }

        static string Lines(string text) { return text.Replace("\r\n", "\n").Replace("\n", "\r\n"); }

        static int Percent(float value) { return (int)(100 * Math.Max(0f, Math.Min(1f, value))); }

        void ApplyMagic() {
            if (!plugin.ApplyMagic()) {
                melody.Text = "O trecho ficou curto demais, baixo demais ou sem variação: capture de novo.";
                return;
            }
            plan.Text = Lines(plugin.MagicPlan ?? "");
            melody.Text = plugin.MagicDetectedMelody ? "Melodia encontrada: a afinação foi ajustada."
                : "Nenhuma melodia encontrada: a afinação ficou desligada.";
        }

        void UpdateControls() {
            updating = true;
            try {
                foreach (KeyValuePair<int, TrackBar> pair in sliders) {
                    int position = (int)Math.Round(plugin.Get(pair.Key) * Steps);
                    if (pair.Value.Value != position && dragging != pair.Key) pair.Value.Value = position;
                    values[pair.Key].Text = plugin.ValueLabel(pair.Key);
                }
                foreach (KeyValuePair<int, CheckBox> pair in switches) pair.Value.Checked = plugin.Get(pair.Key) >= 0.5f;
                foreach (KeyValuePair<int, ComboBox> pair in choices) {
                    int index = (int)(plugin.Get(pair.Key) * (pair.Value.Items.Count - 1) + 0.5f);
                    if (pair.Value.SelectedIndex != index) pair.Value.SelectedIndex = index;
                }
                if (presets.SelectedIndex != plugin.Program) presets.SelectedIndex = plugin.Program;
            } finally { updating = false; }

            int status = plugin.NoiseProfile.DisplayStatus;
            learn.Enabled = status == NoiseProfileStatus.Empty;
            clear.Enabled = status != NoiseProfileStatus.Empty;
            profile.Value = status == NoiseProfileStatus.Capturing ? Percent(plugin.NoiseProfile.Progress)
                : status == NoiseProfileStatus.Learned ? 100 : 0;
            profileStatus.Text = status == NoiseProfileStatus.Empty ? "Nenhum perfil: toque em Aprender com só o ruído tocando."
                : status == NoiseProfileStatus.Capturing ? "Aprendendo o ruído… " + Percent(plugin.NoiseProfile.Progress) + "%"
                : "Perfil de ruído aprendido.";

            bool capturing = plugin.IsCapturing;
            start.Enabled = !capturing; cancel.Enabled = apply.Enabled = capturing;
            undoMagic.Enabled = plugin.CanUndoMagic;
            captured.Text = capturing ? "Capturando: " + plugin.CapturedSeconds.ToString("0.0") + " s" : "";

            liveKey.Text = plugin.Get(PitchCorrection.AutoParameter) >= 0.5f ? "Tom: " + PitchCorrection.KeyName(plugin.LiveKey) : "";
            tempo.Text = plugin.Get(MixEffects.Sync) >= 0.5f ? "Tempo: " + plugin.HostTempo.ToString("0.0") + " BPM" : "";
            // A clip lights the lamp for a second.
            if (plugin.TakeClip()) clipHold = 20;
            clip.BackColor = clipHold > 0 ? Color.Red : Color.DimGray;
            if (clipHold > 0) clipHold--;
            if (plugin.MeterFrame == meterFrame) return;
            meterFrame = plugin.MeterFrame;
            reduction.Value = Percent(plugin.Reduction);
            deEss.Value = Percent(plugin.DeEss);
            output.Value = Percent(plugin.OutputPeak);
            noise.Value = Percent(plugin.NoiseReduction);
            peak.Value = Percent(plugin.PeakReduction);
            tuner.Text = "Nota: " + PitchCorrection.NoteName(plugin.DetectedNote) + "   Alvo: " + PitchCorrection.NoteName(plugin.TargetNote)
                + "\r\nDesvio: " + plugin.PitchDeviation.ToString("+0;-0;0") + " cents";
        }
    }
}
