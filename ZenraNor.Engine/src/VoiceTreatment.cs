/*
 * Suggests settings with a network loaded from the embedded resource ZenraNor.Treatment. Its
 * four-integer header must read 1, 6, 16 and 5. The type initializer then reads 20 tab-separated
 * lines from ZenraNor.Knowledge for Principles. Suggest blends five network outputs into parameters
 * 0 to 3 and 7.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace ZenraNor
{
    internal static class VoiceTreatment
    {
        private const int Inputs = 6, Hidden = 16, Outputs = 5;
        private static readonly float[,] Weights;
        private static readonly float[,] Output;
        private static readonly string[][] Knowledge;

        static VoiceTreatment()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (BinaryReader reader = new BinaryReader(assembly.GetManifestResourceStream("ZenraNor.Treatment")))
            {
                // Any header mismatch throws in the static constructor, so every later use of the
                // type fails with a type initialization error.
                if (reader.ReadInt32() != 1 || reader.ReadInt32() != Inputs ||
                    reader.ReadInt32() != Hidden || reader.ReadInt32() != Outputs)
                    throw new InvalidDataException("Modelo de tratamento incompatível.");
                // Matrices are read row by row, and each row's last column is its bias.
                Weights = ReadMatrix(reader, Hidden, Inputs + 1);
                Output = ReadMatrix(reader, Outputs, Hidden + 1);
            }
            Knowledge = new string[20][];
            using (StreamReader reader = new StreamReader(
                assembly.GetManifestResourceStream("ZenraNor.Knowledge")))
                for (int i = 0; i < Knowledge.Length; i++)
                    Knowledge[i] = reader.ReadLine().Split('\t');
        }

        private static float[,] ReadMatrix(BinaryReader reader, int rows, int columns)
        {
            float[,] values = new float[rows, columns];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                    values[r, c] = reader.ReadSingle();
            return values;
        }

        internal static void Suggest(float[] parameters, float bass, float highs,
            float range, float floor, float contrast, float articulation)
        {
            float[] inputs = { bass, highs, range, floor, contrast, articulation };
            double[] hidden = new double[Hidden];
            for (int h = 0; h < Hidden; h++)
            {
                double sum = Weights[h, Inputs];
                for (int i = 0; i < Inputs; i++) sum += Weights[h, i] * (2 * Clamp(inputs[i]) - 1);
                hidden[h] = Math.Tanh(sum);
            }
            for (int o = 0; o < Outputs; o++)
            {
                double sum = Output[o, Hidden];
                for (int h = 0; h < Hidden; h++) sum += Output[o, h] * hidden[h];
                // Output 4 goes to parameter 7, leaving parameter 4 untouched.
                int id = o == 4 ? 7 : o;
                float value = (float)(1.0 / (1.0 + Math.Exp(-sum)));
                // Keeps 40 percent of the old value: old 0.5 and network 0.8 give 0.2 + 0.48 =
                // 0.68.
                parameters[id] = .4f * parameters[id] + .6f * value;
            }
        }

        internal static string Principles()
        {
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < Knowledge.Length; i++)
            {
                string[] item = Knowledge[i];
                // Each line needs at least three tab-separated fields: a title and two lines of
                // text.
                result.Append(i + 1).Append(". ").AppendLine(item[0]);
                result.AppendLine(item[1]).AppendLine(item[2]).AppendLine();
            }
            return result.ToString();
        }

        private static float Clamp(float x) { return Math.Max(0, Math.Min(1, x)); }
    }
}
