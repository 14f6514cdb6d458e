/*
 * Jobs 4 to 7 and 9: what the host reaches through the dispatcher and the parameter pointers.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace ZenraNor.Tests {
    /// <summary>
    /// Exercises the effect as a native host would, through TestHost's dispatcher and parameter
    /// pointers. It covers program selection and names, parameter clamping and text, and answers to
    /// host queries. It also covers state chunks saved and loaded through unmanaged memory,
    /// sample-rate changes, tail size and the editor window. The chunk helpers pass raw pointers
    /// and a separate size the way a host does, so a test can give a size that disagrees with the
    /// bytes.
    /// </summary>
    public class HostInterfaceTests {
        [Fact]
        public void ProgramsAreSelectedAndNamed() {
            TestHost host = TestHost.Open();
            host.Dispatch(2, value: 2);
            Assert.Equal(2, host.Dispatch(3));
            // Opcode 5 names the current program, and opcode 29 names any program by index.
            Assert.Equal("Trap Brilhante", host.Text(5));
            Assert.Equal(VocalEngine.Presets[2][1], host.Get(1));
            Assert.Equal("Rap na Frente", host.Text(29, 1));
            // With three programs, 7 is out of range and program 2 stays selected.
            host.Dispatch(2, value: 7);
            Assert.Equal(2, host.Dispatch(3));
        }

        [Fact]
        public void ParametersAreClampedAndNamedWithTextAndUnit() {
            TestHost host = TestHost.Open();
            // Values above 1 clamp to 1 and below 0 to 0; NaN is ignored, leaving the previous 1.
            host.Set(1, 1.7f); Assert.Equal(1f, host.Get(1));
            host.Set(1, float.NaN); Assert.Equal(1f, host.Get(1));
            host.Set(2, -0.2f); Assert.Equal(0f, host.Get(2));
            host.Set(4, 0.75f);
            string[][] expected = {
                new[] { "Corte", "61", "Hz" }, new[] { "Saida", "+6.0", "dB" },
                new[] { "Bypass", "OFF", "" }, new[] { "Modo", "Suave", "" } };
            // Opcodes 8, 7 and 6 give a parameter's name, value text and unit, here for a default
            // frequency, a gain at 0.75 (+6.0 dB), a switch and a mode.
            int[] ids = { 0, 4, 6, 31 };
            for (int i = 0; i < ids.Length; i++)
                Assert.Equal(expected[i], new[] { host.Text(8, ids[i]), host.Text(7, ids[i]), host.Text(6, ids[i]) });
        }

        [Fact]
        public void HostQueriesAreAnswered() {
            TestHost host = TestHost.Open();
            Assert.Equal(1, host.Dispatch(35));
            Assert.Equal(1, host.Dispatch(26, 3));
            Assert.Equal(1006, host.Dispatch(49));
            Assert.Equal(2400, host.Dispatch(58));
            Assert.NotEmpty(host.Text(45));
            Assert.NotEmpty(host.Text(47));
            Assert.NotEmpty(host.Text(48));
            // Through CanDo, the effect must answer 1 for bypass and time info and 0 for sending
            // MIDI events.
            Assert.Equal(new long[] { 1, 1, 0 }, new[] { "bypass", "receiveVstTimeInfo", "sendVstMidiEvent" }.Select(CanDo(host)).ToArray());
            Assert.Equal(0, host.Dispatch(99));
        }

        static Func<string, long> CanDo(TestHost host) {
            return delegate (string question) {
                // The question sits in unmanaged ANSI memory, freed in finally even if the
                // dispatcher throws.
                IntPtr text = Marshal.StringToHGlobalAnsi(question);
                try { return host.Dispatch(51, 0, 0, text); } finally { Marshal.FreeHGlobal(text); }
            };
        }

        static byte[] SaveChunk(TestHost host) {
            // Opcode 23 writes the chunk's address into this pointer-sized slot and returns the
            // size; the bytes are copied out, and only the slot is freed here.
            IntPtr address = Marshal.AllocHGlobal(IntPtr.Size);
            try {
                int size = (int)host.Dispatch(23, 0, 0, address);
                byte[] chunk = new byte[size];
                Marshal.Copy(Marshal.ReadIntPtr(address), chunk, 0, size);
                return chunk;
            } finally { Marshal.FreeHGlobal(address); }
        }

        static long LoadChunk(TestHost host, byte[] chunk, int size) {
            // Math.Max(1, ...) keeps a valid allocation for an empty chunk; size travels apart
            // from the bytes, so a test can claim more or fewer than it passes.
            IntPtr data = Marshal.AllocHGlobal(Math.Max(1, chunk.Length));
            try {
                Marshal.Copy(chunk, 0, data, chunk.Length);
                return host.Dispatch(24, 0, size, data);
            } finally { Marshal.FreeHGlobal(data); }
        }

        /// <summary>
        /// Learns a noise profile through the noise reduction, as the editor's learn button does.
        /// </summary>
        internal static void LearnNoise(TestHost host) {
            host.Plugin.NoiseProfile.Toggle();
            // Two and a half seconds of noise with no voice must be enough to finish the capture.
            host.Run(TestHost.Voice(2.5, 0.05f, level: 0));
            Assert.Equal(NoiseProfileStatus.Learned, host.Plugin.NoiseProfile.DisplayStatus);
        }

        [Fact]
        public void StateLoadsIntoANewInstanceWithTheNoiseProfile() {
            TestHost host = TestHost.Open();
            host.Resume();
            host.Dispatch(2, value: 1);
            // Program 1 with edits to parameters 20 and 40 and a learned profile makes the saved
            // state differ from any preset.
            host.Set(20, 0.9f); host.Set(40, 1);
            LearnNoise(host);
            byte[] chunk = SaveChunk(host);
            TestHost other = TestHost.Open();
            Assert.Equal(1, LoadChunk(other, chunk, chunk.Length));
            Assert.Equal(1, other.Dispatch(3));
            for (int i = 0; i < 41; i++) Assert.Equal(host.Get(i), other.Get(i));
            Assert.Equal(NoiseProfileStatus.Learned, other.Plugin.NoiseProfile.DisplayStatus);
            // Saving the loaded instance must give back identical bytes.
            Assert.Equal(chunk, SaveChunk(other));
        }

        [Fact]
        public void AnOlderChunkLoadsWithLaterParametersAtTheirDefaults() {
            TestHost host = TestHost.Open();
            host.Set(8, 1); host.Set(21, 1); host.Set(33, 1);
            byte[] chunk = new byte[36];
            BitConverter.GetBytes(0x41565801).CopyTo(chunk, 0);
            // 36 bytes: a 4-byte header, four zero bytes, then seven floats from offset 8 holding
            // 0, 0.1 up to 0.6 for parameters 0 to 6.
            for (int i = 0; i < 7; i++) BitConverter.GetBytes(0.1f * i).CopyTo(chunk, 8 + 4 * i);
            Assert.Equal(1, LoadChunk(host, chunk, 36));
            // Parameter 6 takes 0.6 from the chunk; 8, 9, 21 and 33 must not keep what was set
            // before the load.
            Assert.Equal(0.6f, host.Get(6), 6);
            Assert.Equal(0f, host.Get(8));
            Assert.Equal(0f, host.Get(21));
            Assert.Equal(VocalEngine.Presets[0][9], host.Get(9));
            Assert.Equal(VocalEngine.Presets[0][33], host.Get(33));
        }

        [Fact]
        public void ABadChunkIsRefusedAndChangesNothing() {
            TestHost host = TestHost.Open();
            byte[] chunk = SaveChunk(host);
            // The chunk holds program 0's state, so any accepted load would visibly change things
            // after program 2 is chosen.
            host.Dispatch(2, value: 2);
            float[] before = Enumerable.Range(0, 41).Select(host.Get).ToArray();
            byte[] broken = (byte[])chunk.Clone();
            // Offset 8 + 4 * 40 is parameter 40's float.
            BitConverter.GetBytes(float.NaN).CopyTo(broken, 8 + 4 * 40);
            Assert.Equal(0, LoadChunk(host, broken, broken.Length));
            // Three extra bytes, and a size four short, must be refused as well; after all three
            // refusals, program 2 and its values must remain.
            Assert.Equal(0, LoadChunk(host, chunk.Concat(new byte[3]).ToArray(), chunk.Length + 3));
            Assert.Equal(0, LoadChunk(host, chunk, chunk.Length - 4));
            Assert.Equal(before, Enumerable.Range(0, 41).Select(host.Get).ToArray());
            Assert.Equal(2, host.Dispatch(3));
        }

        [Fact]
        public void ASampleRateChangeMovesTheDelay() {
            TestHost host = TestHost.Open();
            host.Calls.Clear();
            // Opcode 10 with 96000 in opt changes the rate; the effect must report the new delay
            // and call the host with opcode 13.
            host.Dispatch(10, opt: 96000);
            Assert.Equal(StudioEngine.DelayAt(96000), host.View.Delay);
            Assert.True(StudioEngine.DelayAt(96000) > StudioEngine.DelayAt(44100));
            Assert.Contains(host.Calls, call => call[0] == 13);
        }

        [Fact]
        public void TailSizeFollowsDelayAndReverb() {
            TestHost host = TestHost.Open();
            Assert.Equal(1, host.Dispatch(52));
            host.Set(19, 0.5f); host.Set(20, 1);
            // Parameters 19 and 20 make the tail the decay time rounded up to whole samples;
            // raising 15 to 17 then makes it the echo tail at parameter 18's current value.
            Assert.Equal((long)Math.Ceiling(MixEffects.DecaySeconds(1) * TestHost.Rate), host.Dispatch(52));
            host.Set(15, 1); host.Set(16, 1); host.Set(17, 1);
            Assert.Equal((long)Math.Ceiling(MixEffects.EchoTail(1, host.Get(18), 0, 1) * TestHost.Rate), host.Dispatch(52));
        }

        [Fact]
        public void EditorOpensInTheHostWindowAndClosesWithIt() {
            TestHost host = TestHost.Open();
            IntPtr address = Marshal.AllocHGlobal(IntPtr.Size);
            Assert.Equal(1, host.Dispatch(13, 0, 0, address));
            IntPtr rect = Marshal.ReadIntPtr(address);
            Marshal.FreeHGlobal(address);
            // Opcode 13 hands back the address of four 16-bit values, read as 0, 0, 558 and 848.
            Assert.Equal(new short[] { 0, 0, 558, 848 }, Enumerable.Range(0, 4).Select(i => Marshal.ReadInt16(rect, 2 * i)).ToArray());
            using (Form window = new Form()) {
                Assert.Equal(1, host.Dispatch(14, 0, 0, window.Handle));
                // Opcode 19 answers 1 while the editor is open and 0 after opcode 15 closes it.
                Assert.Equal(1, host.Dispatch(19));
                host.Dispatch(15);
                Assert.Equal(0, host.Dispatch(19));
            }
            host.Dispatch(1);
        }
    }
}
