/*
 * Jobs 10 to 15: what the editor does, through its own controls where a test can reach them and
 * otherwise through the VstPlugin members its controls call, while audio runs through the host.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ZenraNor.Tests {
    /// <summary>
    /// Drives the editor's jobs on hosts opened through TestHost. These cover the Magic capture
    /// that suggests parameter changes and undoes them, the noise profile's capture, clear and
    /// undo, and the meters. They also cover two real controls inside the editor, pressed through
    /// Control's protected event methods. Changes are checked by reading all 41 parameters back
    /// through the host getter. Editors open on a throwaway Form's handle, are reached through
    /// VstPlugin's private editor field, and are closed with dispatcher call 15 before the form is
    /// disposed.
    /// </summary>
    public class EditorJobTests {
        /// <summary>
        /// Parameters 0 to 40 in index order, as the host getter returns them.
        /// </summary>
        static float[] Values(TestHost host) { return Enumerable.Range(0, 41).Select(host.Get).ToArray(); }

        [Fact]
        public void MagicAppliesItsSuggestionsAndUndoesThem() {
            TestHost host = TestHost.Open();
            // Parameters 10, 12, 13 and 20 are moved off the preset first, so the check below can
            // show Magic leaves them as they were.
            host.Set(12, 1); host.Set(10, 0.5f); host.Set(13, 1); host.Set(20, 0.9f);
            host.Resume();
            VstPlugin plugin = host.Plugin;
            float[] before = Values(host);
            plugin.StartMagic();
            // Four seconds of Voice over light noise must give more than 3.5 seconds of capture.
            host.Run(TestHost.Voice(4, 0.003f));
            Assert.True(plugin.CapturedSeconds > 3.5f);
            Assert.True(plugin.ApplyMagic());
            Assert.False(plugin.IsCapturing);
            float[] after = Values(host);
            Assert.Contains("Ajustes aplicados pela Magia", plugin.MagicPlan);
            // Range(14, 27) covers 14 to 40, so only parameters 0 to 4 and 7 to 9 may change, and
            // at least one of 0 to 13 must.
            Assert.Contains(Enumerable.Range(0, 14), i => after[i] != before[i]);
            foreach (int i in new[] { 5, 6, 10, 11, 12, 13 }.Concat(Enumerable.Range(14, 27))) Assert.Equal(before[i], after[i]);
            Assert.True(plugin.UndoMagic());
            Assert.Equal(before, Values(host));
            // One undo restores all 41 values and uses the undo up.
            Assert.False(plugin.CanUndoMagic);
        }

        [Fact]
        public void MagicOnSilenceChangesNothing() {
            TestHost host = TestHost.Open();
            host.Resume();
            float[] before = Values(host);
            host.Plugin.StartMagic();
            // Three seconds of zeros leave Magic nothing to suggest, so it reports false and no
            // value moves.
            host.Run(new float[TestHost.Rate * 3]);
            Assert.False(host.Plugin.ApplyMagic());
            Assert.Equal(before, Values(host));
        }

        [Fact]
        public void PrinciplesAreTwentyNumberedItems() {
            string[] lines = VoiceTreatment.Principles().Split('\n');
            // The trailing dot and space keep "1. " from matching "11. ", and each of 1 to 20 must
            // head exactly one line.
            for (int i = 1; i <= 20; i++) Assert.Single(lines, line => line.StartsWith(i + ". "));
            Assert.DoesNotContain(lines, line => line.StartsWith("21. "));
        }

        [Fact]
        public void NoiseProfileLearnsClearsAndComesBackOnUndo() {
            TestHost host = TestHost.Open();
            host.Resume();
            VstPlugin plugin = host.Plugin;
            plugin.NoiseProfile.Toggle();
            // Half a second of noise alone leaves the capture between 10 and 90 percent, and
            // another 1.5 seconds finishes it.
            host.Run(TestHost.Voice(0.5, 0.05f, level: 0));
            Assert.Equal(NoiseProfileStatus.Capturing, plugin.NoiseProfile.DisplayStatus);
            Assert.InRange(plugin.NoiseProfile.Progress, 0.1f, 0.9f);
            host.Run(TestHost.Voice(1.5, 0.05f, level: 0));
            Assert.Equal(NoiseProfileStatus.Learned, plugin.NoiseProfile.DisplayStatus);
            plugin.ClearNoiseProfile();
            Assert.Equal(NoiseProfileStatus.Empty, plugin.NoiseProfile.DisplayStatus);
            Assert.True(plugin.UndoEditorEdit());
            Assert.Equal(NoiseProfileStatus.Learned, plugin.NoiseProfile.DisplayStatus);
            // A factory reset after picking preset 2 clears the profile and returns to preset 0,
            // yet a single undo brings back program, values and profile together.
            plugin.SelectPreset(2, true);
            plugin.RestoreFactoryDefaults();
            Assert.Equal(VocalEngine.Presets[0], Values(host));
            Assert.Equal(NoiseProfileStatus.Empty, plugin.NoiseProfile.DisplayStatus);
            Assert.True(plugin.UndoEditorEdit());
            Assert.Equal(2, plugin.Program);
            Assert.Equal(VocalEngine.Presets[2], Values(host));
            Assert.Equal(NoiseProfileStatus.Learned, plugin.NoiseProfile.DisplayStatus);
        }

        [Fact]
        public void MetersShowClipsAndTheSungNote() {
            TestHost host = TestHost.Open();
            host.Set(8, 1); host.Set(4, 1);
            host.Resume();
            VstPlugin plugin = host.Plugin;
            int frame = plugin.MeterFrame;
            // A 0.3 s note 57 at level 1.5 with no noise.
            host.Run(TestHost.Voice(0.3, 0, new[] { 57 }, 1.5f));
            Assert.True(plugin.MeterFrame > frame);
            Assert.Equal(57, plugin.DetectedNote);
            Assert.Equal(57, plugin.TargetNote);
            Assert.InRange(plugin.PitchDeviation, -20, 20);
            // The loud note must push the output peak to at least 1; the clip it raises is
            // reported once by TakeClip and then cleared.
            Assert.True(plugin.OutputPeak >= 1);
            Assert.True(plugin.TakeClip());
            Assert.False(plugin.TakeClip());
        }

        /// <summary>
        /// Raises a control's protected event method, as Windows Forms does for a real press.
        /// </summary>
        static void Raise(Control control, string method, EventArgs args) {
            // Finds the non-public instance method on Control by name and invokes it with the
            // given arguments.
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { args });
        }

        static Control OpenEditor(TestHost host, Form window) {
            // The open call must return 1 before the private editor field is read.
            Assert.Equal(1, host.Dispatch(14, 0, 0, window.Handle));
            return (Control)typeof(VstPlugin).GetField("editor", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.Plugin);
        }

        [Fact]
        public void MovingASliderEditsItsParameterInsideTheHostsGesture() {
            TestHost host = TestHost.Open();
            using (Form window = new Form()) {
                Control editor = OpenEditor(host, window);
                TrackBar slider = (TrackBar)editor.Controls.Find("Comp", true).Single();
                // Clearing the record leaves only the calls the slider makes.
                host.Calls.Clear();
                MouseEventArgs press = new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0);
                Raise(slider, "OnMouseDown", press);
                slider.Value = 800;
                Raise(slider, "OnMouseUp", press);
                Assert.Equal(0.8f, host.Get(1));
                // A slider value of 800 reads back as 0.8. Press and release must frame the
                // automation: host opcodes 43, 0 and 44 in order, each for parameter 1, with one
                // automated value recorded from opcode 0.
                Assert.Equal(new[] { 43, 0, 44 }, host.Calls.Select(call => call[0]).ToArray());
                Assert.All(host.Calls, call => Assert.Equal(1, call[1]));
                Assert.Equal(new[] { 0.8f }, host.Automated);
                host.Dispatch(15);
            }
        }

        [Fact]
        public void ChoosingAPresetAndThenDesfazerBringsTheValuesBack() {
            TestHost host = TestHost.Open();
            using (Form window = new Form()) {
                Control editor = OpenEditor(host, window);
                // The preset list is whichever combo box holds "Rap na Frente", searched through
                // the editor's whole tree.
                ComboBox presets = Controls(editor).OfType<ComboBox>().Single(list => list.Items.Contains("Rap na Frente"));
                presets.SelectedIndex = 1;
                Assert.Equal(VocalEngine.Presets[1], Values(host));
                // Desfazer must undo the preset change, putting back preset 0's values and program
                // 0.
                Raise(Controls(editor).OfType<Button>().Single(button => button.Text == "Desfazer"), "OnClick", EventArgs.Empty);
                Assert.Equal(VocalEngine.Presets[0], Values(host));
                Assert.Equal(0, host.Dispatch(3));
                host.Dispatch(15);
            }
        }

        static System.Collections.Generic.IEnumerable<Control> Controls(Control parent) {
            // Depth first: each child comes before its own descendants, at any depth of nesting.
            return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Controls(child)));
        }
    }
}
