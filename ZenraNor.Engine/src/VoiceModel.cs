/*
 * Scores melody with a tiny fixed network. The six features are clamped to 0..1 and mapped to
 * -1..1, then feed five tanh hidden units. A sigmoid output returns a value strictly between 0 and
 * 1.
 */
using System;

namespace ZenraNor
{
    internal static class VoiceModel
    {
        /// <summary>
        /// Each row holds six feature weights followed by its bias in column 6.
        /// </summary>
        private static readonly float[,] Hidden =
        {
            { .484882f, .2631837f, -.5524674f, -.4822672f, .3452247f, -.3781269f, -.5749066f },
            { .5105127f, 1.1605707f, -1.1192576f, -.5204263f, .9237709f, -1.4263161f, -3.2520208f },
            { .5287259f, .8956516f, -1.1245362f, -.4998045f, .8979502f, -.5359226f, -1.935929f },
            { -.223038f, -.8648533f, 1.0027862f, .3570563f, -.8522338f, .8362209f, 2.043579f },
            { .5066115f, .4766253f, -.7798072f, -.5791305f, .8052736f, -.4330959f, -1.2452424f }
        };
        /// <summary>
        /// The first five values weight the hidden units, and the last is the output bias.
        /// </summary>
        private static readonly float[] Output = { .90497f, 2.617086f, 1.7330154f, -1.6795413f, 1.4109174f, -.5731905f };
        internal static float MelodyScore(float voiced, float stable, float changes,
            float detune, float periodicity, float motion)
        {
            double sum = Output[5];
            for (int hidden = 0; hidden < Hidden.GetLength(0); hidden++)
            {
                float value = Hidden[hidden, 6] +
                    Hidden[hidden, 0] * Normalize(voiced) +
                    Hidden[hidden, 1] * Normalize(stable) +
                    Hidden[hidden, 2] * Normalize(changes) +
                    Hidden[hidden, 3] * Normalize(detune) +
                    Hidden[hidden, 4] * Normalize(periodicity) +
                    Hidden[hidden, 5] * Normalize(motion);
                sum += Output[hidden] * Math.Tanh(value);
            }
            return (float)(1.0 / (1.0 + Math.Exp(-sum)));
        }
        /// <summary>
        /// Example: 0.25 becomes -0.5, and anything above 1 counts as 1.
        /// </summary>
        private static float Normalize(float value) { return 2f * Math.Max(0f, Math.Min(1f, value)) - 1f; }
    }
}
