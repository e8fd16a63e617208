// Stand-in for Xamarin.TensorFlow.Lite (no served package runs TensorFlow Lite here). Its model file is a JSON
// text, {"input":[1,3,224,224],"outputs":1} (classifier, NCHW) or {"input":[1,416,416,3],"outputs":3} (detector),
// and its outputs are computed from the input: label i stands for colour channel i (0 red, 1 green, 2 blue).
// A classifier scores label i with a softmax over the channels' means, as a model ending in a softmax does; a
// detector writes one YOLO prediction into output 0 (the 13x13 head) for the bounding box of the pixels that
// each channel clearly dominates.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Java.Lang;
using Java.Nio;

namespace Xamarin.TensorFlow.Lite
{
    public sealed class Tensor : Java.Lang.Object
    {
        readonly int[] _shape;
        internal Tensor(int[] shape) => _shape = shape;
        public int[] Shape() => (int[])_shape.Clone();
    }

    public sealed class Interpreter : Java.Lang.Object
    {
        public sealed class Options : Java.Lang.Object
        {
            public Options SetNumThreads(int numThreads) => this;
        }

        // The anchor that the app's YOLO decoder pairs with head 0, slot 0 (nine-anchor table, anchor #7).
        const double AnchorW = 0.23355263, AnchorH = 0.18092105;

        readonly int[] _input;
        bool _closed;

        public Interpreter(Java.IO.File modelFile, Options options)
        {
            using var json = JsonDocument.Parse(System.IO.File.ReadAllText(modelFile.Path));
            _input = json.RootElement.GetProperty("input").EnumerateArray().Select(e => e.GetInt32()).ToArray();
            OutputTensorCount = json.RootElement.GetProperty("outputs").GetInt32();
        }

        public int OutputTensorCount { get; }

        public Tensor GetInputTensor(int inputIndex) => new Tensor(_input);

        // Releases the model; as on Android, the interpreter cannot run after that.
        public void Close() => _closed = true;

        public void Run(Java.Lang.Object input, Java.Lang.Object output) =>
            RunForMultipleInputsOutputs(new[] { input }, new Dictionary<Integer, Java.Lang.Object> { { new Integer(0), output } });

        public void RunForMultipleInputsOutputs(Java.Lang.Object[] inputs, IDictionary<Integer, Java.Lang.Object> outputs)
        {
            if (_closed) throw new InvalidOperationException("Internal error: The Interpreter has already been closed.");
            var floats = ((ByteBuffer)inputs[0]).ReadFloats();
            foreach (var output in outputs.Values) Clear(output.Array);
            var first = outputs.First(o => o.Key.Value == 0).Value.Array;
            if (first is float[][] scores) Classify(floats, scores[0]);
            else Detect(floats, _input[2], _input[1], (float[][][][])first);
        }

        static void Clear(Array array)
        {
            if (array is float[] f) Array.Clear(f);
            else foreach (Array inner in array) Clear(inner);
        }

        static void Classify(float[] rgb, float[] scores)
        {
            int pixels = rgb.Length / 3, channels = System.Math.Min(3, scores.Length);
            var exp = new double[channels];
            for (int c = 0; c < channels; c++)
            {
                double sum = 0;
                for (int i = 0; i < pixels; i++) sum += rgb[c * pixels + i];
                exp[c] = System.Math.Exp(sum / pixels);
            }
            double total = exp.Sum();
            for (int c = 0; c < channels; c++) scores[c] = (float)(exp[c] / total);
        }

        // rgb holds the width x height picture row by row (values in [0, 1]); head is [1][rows][columns][3 * (5 + labels)].
        static void Detect(float[] rgb, int width, int height, float[][][][] head)
        {
            int rows = head[0].Length, columns = head[0][0].Length, labels = head[0][0][0].Length / 3 - 5;
            for (int c = 0; c < 3 && c < labels; c++)
            {
                int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        int i = (y * width + x) * 3;
                        if (rgb[i + c] > 0.5f && rgb[i + (c + 1) % 3] < 0.4f && rgb[i + (c + 2) % 3] < 0.4f)
                        {
                            minX = System.Math.Min(minX, x); maxX = System.Math.Max(maxX, x);
                            minY = System.Math.Min(minY, y); maxY = System.Math.Max(maxY, y);
                        }
                    }
                if (maxX < 0) continue;
                double w = (maxX + 1.0 - minX) / width, h = (maxY + 1.0 - minY) / height;
                double cx = (minX + maxX + 1.0) / 2 / width * columns, cy = (minY + maxY + 1.0) / 2 / height * rows;
                int col = System.Math.Min((int)cx, columns - 1), row = System.Math.Min((int)cy, rows - 1);
                var box = head[0][row][col];
                box[0] = (float)(cx - col);
                box[1] = (float)(cy - row);
                box[2] = (float)System.Math.Log(w / AnchorW);
                box[3] = (float)System.Math.Log(h / AnchorH);
                box[4] = 1;
                box[5 + c] = 1;
            }
        }
    }
}
