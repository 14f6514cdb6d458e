/*
 * Jobs 2, 3 and 8: audio through the effect's callbacks, as a host runs it.
 */
using System;
using System.Linq;
using Xunit;

namespace ZenraNor.Tests {
    /// <summary>
    /// Runs sung lines, tones and clicks through TestHost's render callbacks and checks the output
    /// sample by sample. Bypass must give back the input shifted by exactly the reported delay.
    /// Noise reduction must cut the power in Voice's note gaps, and the accumulating callback must
    /// add to what the output already held. Bad input samples must not reach the output, pitch
    /// correction must move a tone, and host tempo must set the echo time. Each test opens its own
    /// host, sets parameters by index and, in most tests, resumes before any audio runs.
    /// </summary>
    public class AudioTests {
        [Fact]
        public void BypassBeforeResumeGivesTheInputDelayedByTheReportedDelay() {
            TestHost host = TestHost.Open();
            host.Set(6, 1);
            host.Resume();
            float[] input = TestHost.Voice(1, 0.01f);
            float[][] output = host.Run(input);
            int delay = host.View.Delay;
            // The reported delay must equal the engine's own figure for the test rate.
            Assert.Equal(StudioEngine.DelayAt(TestHost.Rate), delay);
            // The first delay samples are not checked; from there, output sample n must match
            // input sample n minus delay on both channels.
            for (int n = delay; n < input.Length; n++) {
                Assert.Equal(input[n - delay], output[0][n], 1e-4f);
                Assert.Equal(input[n - delay], output[1][n], 1e-4f);
            }
        }

        [Fact]
        public void HostBypassGivesTheDelayedInput() {
            TestHost host = TestHost.Open();
            host.Resume();
            Assert.Equal(1, host.Dispatch(44, value: 1));
            // The call must return 1, and a tenth of a second of silence goes through before the
            // compared block.
            host.Run(new float[TestHost.Rate / 10]);
            float[] input = TestHost.Voice(0.5, 0.01f);
            float[][] output = host.Run(input);
            int delay = host.View.Delay;
            for (int n = delay; n < input.Length; n++) Assert.Equal(input[n - delay], output[0][n], 1e-4f);
        }

        /// <summary>
        /// Mean square of the left channel in the note gaps from two seconds on, aligned by the
        /// reported delay, for four seconds of Voice over 0.02 noise with parameter 7 at the given
        /// amount.
        /// </summary>
        static double NoiseBetweenNotes(float amount) {
            TestHost host = TestHost.Open();
            host.Set(7, amount);
            host.Resume();
            return TestHost.GapPower(host.Run(TestHost.Voice(4, 0.02f))[0], host.View.Delay, 2);
        }

        [Fact]
        public void NoiseReductionLowersTheNoiseBetweenNotes() {
            // Full reduction must leave less than half the gap power of none.
            Assert.True(NoiseBetweenNotes(1) < NoiseBetweenNotes(0) * 0.5);
        }

        [Fact]
        public void AccumulatingCallbackAddsToTheOutputs() {
            float[] input = TestHost.Voice(0.5, 0.01f);
            // The reference comes from the replacing callback on a fresh host with the same input
            // on both channels; neither host is resumed.
            float[][] replaced = TestHost.Open().Run(input, input);
            TestHost host = TestHost.Open();
            // Outputs start at 0.25 on the left and -0.5 on the right, so each accumulated sample
            // must be the replacing result plus that start value.
            float[][] start = { Enumerable.Repeat(0.25f, input.Length).ToArray(), Enumerable.Repeat(-0.5f, input.Length).ToArray() };
            float[][] added = host.Run(input, input, true, start);
            for (int n = 0; n < input.Length; n++) {
                Assert.Equal(replaced[0][n] + 0.25f, added[0][n], 1e-4f);
                Assert.Equal(replaced[1][n] - 0.5f, added[1][n], 1e-4f);
            }
        }

        [Fact]
        public void BadInputSamplesLeaveTheOutputFinite() {
            TestHost host = TestHost.Open();
            host.Set(8, 1);
            host.Resume();
            float[] input = TestHost.Voice(1, 0.01f);
            // Run(input) feeds the same array to both channels, so the NaN and the infinity reach
            // both.
            input[1000] = float.NaN; input[5000] = float.PositiveInfinity;
            float[][] output = host.Run(input);
            Assert.All(output[0].Concat(output[1]), value => Assert.False(float.IsNaN(value) || float.IsInfinity(value)));
            // A nonzero left sample shows the output was not simply silenced.
            Assert.Contains(output[0], value => value != 0);
        }

        /// <summary>
        /// The frequency of a sine from its upward zero crossings between two times.
        /// </summary>
        static double Frequency(float[] signal, double from, double to) {
            double first = 0, last = 0; int count = 0;
            // Because the loop reads signal[n - 1], from must be at least one sample past zero.
            for (int n = (int)(from * TestHost.Rate); n < to * TestHost.Rate; n++) {
                if (signal[n - 1] >= 0 || signal[n] < 0) continue;
                // Linear interpolation places the crossing: -0.1 then 0.3 puts it a quarter of the
                // way, at n - 0.75.
                double at = n - 1 + signal[n - 1] / (signal[n - 1] - signal[n]);
                if (count++ == 0) first = at; else last = at;
            }
            // The crossings from first to last enclose count - 1 whole periods, so dividing by
            // their span and multiplying by the rate gives hertz; fewer than two crossings leave
            // no span.
            return (count - 1) * TestHost.Rate / (last - first);
        }

        [Fact]
        public void PitchCorrectionPullsASharpNoteToItsSemitone() {
            TestHost host = TestHost.Open();
            host.Set(8, 1); host.Set(9, 1);
            host.Resume();
            // 0.3 semitone above 220 Hz is about 223.85 Hz; both checks measure from 1 to 1.5
            // seconds, and the output must land at 219 to 221.
            double hz = 220 * Math.Pow(2, 0.3 / 12);
            float[] tone = Enumerable.Range(0, TestHost.Rate * 2).Select(n => 0.3f * (float)Math.Sin(2 * Math.PI * hz * n / TestHost.Rate)).ToArray();
            float[] output = host.Run(tone)[0];
            Assert.InRange(Frequency(tone, 1, 1.5), 223.5, 224.5);
            Assert.InRange(Frequency(output, 1, 1.5), 219, 221);
        }

        /// <summary>
        /// The sample at which the first echo of a click peaks, with the effects fully up.
        /// </summary>
        static int EchoAt(bool sync, double tempo) {
            TestHost host = TestHost.Open();
            host.Tempo = tempo;
            host.Set(15, 1); host.Set(16, 0.4f); host.Set(18, sync ? 1 : 0); host.Set(29, 0);
            host.Resume();
            float[] click = new float[TestHost.Rate * 2];
            // A 64-sample burst of 1 kHz at the start, then silence, so later peaks can only be
            // echo.
            for (int n = 0; n < 64; n++) click[n] = 0.5f * (float)Math.Sin(2 * Math.PI * 1000 * n / TestHost.Rate);
            float[] output = host.Run(click)[0];
            // The search starts a tenth of a second (4410 samples) past the delay to skip the
            // click, and the result is counted from the click's own position.
            int start = host.View.Delay + TestHost.Rate / 10, best = start;
            for (int n = start; n < output.Length; n++) if (Math.Abs(output[n]) > Math.Abs(output[best])) best = n;
            return best - host.View.Delay;
        }

        [Fact]
        public void HostTempoDrivesTheEchoWhenSyncIsOn() {
            // A quarter note lasts 0.5 s at 120 bpm and 0.75 s at 80 bpm; without sync 120 holds.
            Assert.InRange(EchoAt(true, 80), 0.74 * TestHost.Rate, 0.77 * TestHost.Rate);
            // With sync, 0.75 s is 33075 samples, inside 32634 to 33957; without it, 22050 sits
            // inside 21609 to 22932.
            Assert.InRange(EchoAt(false, 80), 0.49 * TestHost.Rate, 0.52 * TestHost.Rate);
        }
    }
}
