/*
 * Runs TensorFlow Lite models on Android photos, either picking the single best label for an image
 * or detecting and counting labelled objects in it. InitDownloadedModel has to run first: it opens
 * the interpreter on the downloaded model file, reads the label list, records the input size and
 * allocates the output buffers for the model kind. ClassifyImage and ObjectDetection then read the
 * stream into bytes, turn them into a normalized float buffer through GetPhotoAsByteBuffer, and
 * run the interpreter into those buffers. For detection, ComputeBoundingBoxes decodes every output
 * head into boxes, which are reduced by non-max suppression and tallied per label. The interpreter
 * and the output buffers are fields, so every call writes into the same objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Garvorio.Models;
using Android.Graphics;
using Java.IO;
using Java.Lang;
using Java.Nio;
using Garvorio.Droid;
using Garvorio.Services;
using Xamarin.TensorFlow.Lite;
using Array = System.Array;
using Object = Java.Lang.Object;
using Runtime = Java.Lang.Runtime;
using Garvorio.Utils;
using Rectangle = Garvorio.Models.Rectangle;

namespace Garvorio.Droid
{
    public class PredictionService : IPredictionService
    {
        /// <summary>
        /// Bytes per float and colour channels per pixel; together they size the input buffer, for
        /// example 4 × 224 × 224 × 3 = 602,112 bytes for a 224 × 224 input.
        /// </summary>
        public const int FloatSize = 4;
        public const int PixelSize = 3;
        public const int batchSize = 1;

        /// <summary>
        /// A packed pixel int holds each channel in 8 bits; masking with 0xff isolates one channel
        /// and dividing by 255 maps it to [0, 1].
        /// </summary>
        private const float divider = 255.0f;
        private const int channelMask = 0xff;

        /// <summary>
        /// Grid size of the first detection output; InitDownloadedModel doubles it for each further
        /// output tensor, giving 13, 26 and 52 cells per side.
        /// </summary>
        private const int minimalYoloSquareCount = 13;
        /// <summary>
        /// Four coordinates per box; with one objectness value and one score per label they make up
        /// predictionSize.
        /// </summary>
        private const int rectPredsYolo = 4;
        /// <summary>
        /// Two gates: the objectness value must exceed 0.25, then objectness times a class score
        /// must exceed 0.60 for that class to count.
        /// </summary>
        private const float minimalPredictionConfidence = 0.25f;
        private const float confidenceThreshold = 0.60f;

        /// <summary>
        /// Created anew by each InitDownloadedModel; _outputs serves classification and
        /// _objectDetectionDict serves detection, keyed by output tensor index.
        /// </summary>
        private Interpreter _interpreter;
        private Object _outputs;
        private IDictionary<Integer, Object> _objectDetectionDict;
        private float[][][][] headOutput;
        /// <summary>
        /// Setting this converts the Java output object into a managed 4-D array; every read of
        /// headOutput sees the last head assigned.
        /// </summary>
        private Object HeadOutput { set => headOutput = value.ToArray<float[][][]>(); }

        private List<string> _labels;
        private int _labelCount;

        /// <summary>
        /// The outputs argument only chooses the anchor set by its count; the heads decoded are the
        /// entries of _objectDetectionDict, the same dictionary ObjectDetection passes in.
        /// </summary>
        List<Box> ComputeBoundingBoxes(IDictionary<Integer, Object> outputs)
        {
            List<Box> boxes = new List<Box>();

            double[,] anchorsYolo;
            int[,] maskYolo;

            // Two heads use six anchors, with mask rows {3,4,5} and {1,2,3}; any other head count
            // uses nine anchors in rows {6,7,8}, {3,4,5} and {0,1,2}.
            if (outputs.Count() == 2)
            {
                maskYolo = new int[,] { { 3, 4, 5 }, { 1, 2, 3 } };
                anchorsYolo = new double[,] {
                    {0.02403846, 0.03365385}, // Anchor #1
                    {0.05528846, 0.06490385}, // Anchor #2
                    {0.08894230, 0.13942307}, // Anchor #3
                    {0.19471154, 0.19711539}, // Anchor #4
                    {0.32451922, 0.40625000}, // Anchor #5
                    {0.82692310, 0.76682690}  // Anchor #6
                    };
            }
            else
            {
                maskYolo = new int[,] { { 6, 7, 8 }, { 3, 4, 5 }, { 0, 1, 2 } };
                anchorsYolo = new double[,] {
                { 0.01973684, 0.02631579 }, // Anchor #1
                { 0.03125000, 0.05921053 }, // Anchor #2
                { 0.06578948, 0.04605263 }, // Anchor #3
                { 0.05921053, 0.12335526 }, // Anchor #4
                { 0.12500000, 0.09046052 }, // Anchor #5
                { 0.11842106, 0.24013157 }, // Anchor #6
                { 0.23355263, 0.18092105 }, // Anchor #7
                { 0.31578946, 0.39967105 }, // Anchor #8
                { 0.75493420, 0.65953946 }  // Anchor #9
                };
            }

            // For example, 80 labels give 80 + 4 + 1 = 85 values per box.
            var predictionSize = _labelCount + rectPredsYolo + 1; // Prediction size for each bounding box
            // headIndex indexes rows of maskYolo in dictionary enumeration order, so the heads
            // must enumerate in the same order as the mask rows.
            var headIndex = 0;
            foreach (var output in _objectDetectionDict)
            {
                //Prepare the output
                HeadOutput = output.Value;
                // Index 0 takes the only batch item; predictions[y][x] is then a flat vector
                // holding BOXES_PER_CELL boxes one after another.
                var predictions = headOutput[0];

                for (int y = 0, lenY = predictions.Length; y < lenY; y++)
                    for (int x = 0, lenX = predictions[y].Length; x < lenX; x++)
                        for (int layer = 0; layer < Constants.BOXES_PER_CELL; layer++)
                        {
                            //Each cell holds 3 bounding boxes of {predictionSize} values each
                            var box = predictions[y][x]
                                .Skip(layer * predictionSize)
                                .Take(predictionSize)
                                .ToArray();

                            // Value 4 is the box's objectness; class scores start at index 5.
                            var confidenceInClass = box[4];
                            // The anchor depends on which head is being read and which of the
                            // cell's boxes, so the same anchor row is never shared across heads
                            // within a mask.
                            var anchorIndex = maskYolo[headIndex, layer];

                            bool detectedObject = false;
                            if (confidenceInClass > minimalPredictionConfidence)
                            {
                                var confidenceInClasses = new float[_labelCount];
                                for (int detectedClass = 0; detectedClass < _labelCount; detectedClass++)
                                {
                                    var confidenceInDetectedClass = box[5 + detectedClass] * confidenceInClass;

                                    // Scores at or below the threshold are zeroed, so the later
                                    // Max only sees classes that passed.
                                    if (confidenceInDetectedClass > confidenceThreshold)
                                    {
                                        detectedObject = true;
                                        confidenceInClasses[detectedClass] = confidenceInDetectedClass;
                                    }
                                    else
                                    {
                                        confidenceInClasses[detectedClass] = 0;
                                    }
                                }

                                if (detectedObject)
                                {
                                    var bestClassScore = confidenceInClasses.Max();
                                    // IndexOf returns the first match, so on a tie the lower class
                                    // index wins.
                                    var bestClassScoreIndex = confidenceInClasses.ToList().IndexOf(bestClassScore);
                                    var baseX = box[0];
                                    var baseY = box[1];
                                    var baseW = box[2];
                                    var baseH = box[3];

                                    // The offset is added to the cell index and scaled by grid
                                    // size: baseX 0.5 in column 6 of a 13-wide grid gives 6.5 / 13
                                    // = 0.5.
                                    var cx = (baseX + x) / lenX;  // Center / grid width
                                    var cy = (baseY + y) / lenY;  // Center / grid height
                                    // The predicted size is exponentiated and multiplied by the
                                    // anchor: baseW 0 with the third anchor of the nine-anchor set
                                    // gives a width of 0.0658.
                                    var w = System.Math.Exp(baseW) * anchorsYolo[anchorIndex, 0];
                                    var h = System.Math.Exp(baseH) * anchorsYolo[anchorIndex, 1];

                                    Rectangle prediction = new Rectangle(cx, cy, w, h);

                                    Box b = new Box(bestClassScoreIndex, bestClassScore, prediction);
                                    boxes.Add(b);
                                }
                            }
                        }
                headIndex++;
            }

            return boxes;
        }

         /// <summary>
         /// The work runs on the thread pool; the input is scaled to the inputWidth and inputHeight
         /// that InitDownloadedModel read from the model.
         /// </summary>
         public async Task<Detection> ObjectDetection(Stream imageStream)
         {
             return await Task.Run(async () =>
             {
                Detection detection = new Detection();
                  
                byte[] bytesArray =  await Utils.Utils.StreamToBytes(imageStream);
                var input = await GetPhotoAsByteBuffer(bytesArray, inputWidth, inputHeight );

                // The interpreter fills each dictionary entry from the output tensor with the same
                // index, overwriting the previous call's values.
                _interpreter.RunForMultipleInputsOutputs( new Object[] {input}, _objectDetectionDict);

                var boxes = ComputeBoundingBoxes(_objectDetectionDict);

                // Only the boxes kept by NonMaxSuppression are labelled and counted.
                List<Box> orderedBoxes = Utils.Utils.NonMaxSuppression(boxes, 30, 0.231F);

                // One counter per label, starting at zero, so Count lists every label even when
                // nothing of that class was found.
                ClassCount[] classCounter = new ClassCount[_labels.Count];
                for (int i = 0; i < _labels.Count; i ++)
                    classCounter[i] = new ClassCount {Label = _labels[i], Total = 0};

                foreach (var box in orderedBoxes)
                {
                    box.Label = _labels[box.ClassIndex];
                    classCounter[box.ClassIndex].Total += 1;

                    detection.Boxes.Add(box);
                }
                
                detection.Count = classCounter.ToList();

                return detection;
            });
        }

        public async Task<Inference> ClassifyImage(Stream imageStream)
        {
            return await Task.Run(async () =>
            {
                byte[] bytesArray =  await Utils.Utils.StreamToBytes(imageStream);
                // Classification normalizes each channel with the given means and standard
                // deviations and lays the input out channel-first.
                var input = await GetPhotoAsByteBuffer(bytesArray, inputWidth, inputHeight, new float[] {0.485f, 0.456f, 0.406f},  new float[] {0.229f, 0.224f, 0.225f}, channelsFirst: true);

                // Run writes into the shared _outputs; after conversion, outputs[0] is the single
                // batch row with one score per label.
                _interpreter.Run(input, _outputs);

                var outputs = _outputs.ToArray<float[]>();

                var inferences = new List<Inference>();

                for (int i = 0; i < _labels.Count; i++)
                {
                    var label = _labels[i];
                    inferences.Add(new Inference {Prediction = label, Confidence = outputs[0][i]});
                }

                // OrderByDescending is stable, so equal scores keep label order; First throws when
                // there are no labels.
                var orderedInferences = inferences
                    .OrderByDescending(x => x.Confidence);

                return orderedInferences.First();
            });
        }

        public string CompileStream(Stream stream, string fromFilename, string toFilename)
        {
            return string.Empty;
        }

        /// <summary>
        /// Each overload builds a zero-filled jagged array one level shallower than the last; (1,
        /// 13, 13, 255) yields one batch of a 13 × 13 grid of 255-value vectors.
        /// </summary>
        private static float[][][][] NestedArray(int layer1, int layer2, int layer3, int layer4)
        {
            var outer = new float[layer1][][][];
            for (int i = 0; i < layer1; i++)
            {
                outer[i] = NestedArray(layer2, layer3, layer4);
            }

            return outer;
        }

        private static float[][][] NestedArray(int layer1, int layer2, int layer3)
        {
            var outer = new float[layer1][][];
            for (int i = 0; i < layer1; i++)
            {
                outer[i] = NestedArray(layer2, layer3);
            }

            return outer;
        }

        private static float[][] NestedArray(int layer1, int layer2)
        {
            var outer = new float[layer1][];
            for (int i = 0; i < layer1; i++)
            {
                outer[i] = new float[layer2];
            }

            return outer;
        }



        public void InitDownloadedModel(Models.Model model)
        {


            // performance-optimization https://www.tensorflow.org/lite/performance/best_practices
            int cores = System.Math.Max(1, System.Math.Min(8, Runtime.GetRuntime().AvailableProcessors()));
            // The thread count set here is the processor count clamped between 1 and 8.
            var options = new Interpreter.Options();
            options = options.SetNumThreads(cores);
            
            // Create the interpreter and load the model.
            var model_file = new Java.IO.File(model.DownloadFileName(model.InstalledVersionId));
            // The previous interpreter is closed before it is replaced; on the first call the
            // null-conditional skips it.
            _interpreter?.Close();
            _interpreter = new Interpreter(model_file,options);

            // Get the only input from the model
            var input = _interpreter.GetInputTensor(0);
            // The shape of input tensor 0 supplies the image size used for every later call.
            var shape = input.Shape();

            // Loading the version of the labels downloaded.
            using TextReader reader = new StreamReader(model.LabelsFileName(model.InstalledVersionId));
            // Lines are trimmed, which also drops a trailing carriage return, and blank lines are
            // skipped, so a label's index is its position among non-empty lines and must match the
            // model's class order.
            _labels = reader
                .ReadToEnd()
                .Split('\n')
                .Select(s => s.Trim())
                .Where(s => !string.IsNullOrEmpty(s))
                .ToList();
            _labelCount = _labels.Count;

            switch (model.Kind)
            {
                case "object_detection":

                    // Detection models take the size from shape positions 1 and 2, classification
                    // models from positions 2 and 3.
                    inputWidth = shape[1];
                    inputHeight = shape[2];

                    // Matrix (Batchs) of vector of Location that yields 5 elements (4 * position + level of confidence)
                    int outputTensorCount = _interpreter.OutputTensorCount;
                    // Each grid cell's vector holds BOXES_PER_CELL boxes of 5 + labels values;
                    // three boxes and 80 labels would give 255.
                    var relevantInfo = Constants.BOXES_PER_CELL * (5 + _labelCount);
                    _objectDetectionDict = new Dictionary<Integer, Object>();

                    for (var outputTensorNumber = 0; outputTensorNumber < outputTensorCount; outputTensorNumber++)
                    {
                        // Tensor n gets a grid of 13 × 2^n cells per side, so a two-head model
                        // expects 13 and 26 and a three-head model 13, 26 and 52; these must match
                        // the model's real output shapes.
                        var nestedCount = (int) System.Math.Pow(2, outputTensorNumber);
                        var squareCount = nestedCount * minimalYoloSquareCount;
                        var obj = NestedArray(1, squareCount, squareCount, relevantInfo);

                        Integer tensorIndex = new Integer(outputTensorNumber);
                        _objectDetectionDict.Add(tensorIndex, Object.FromArray(obj));
                    }

                    break;
                default:
                    inputWidth = shape[2]; // resnet :224;
                    inputHeight = shape[3]; // resnet 224;

                    // Vector of probabilities for each class
                    float[][] tflOut =
                    {
                        new float[_labelCount]
                    };

                    // A [1][labels] array wrapped as a Java object so the interpreter can write
                    // one score per label into it.
                    _outputs = Object.FromArray(tflOut);

                    break;
            }
        }

        public string IoSBundle()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// These defaults hold until InitDownloadedModel reads the size from the model.
        /// </summary>
        private int inputWidth = 224;
        private int inputHeight = 224;

        /// <summary>
        /// Decodes the image, scales it to width × height, converts every pixel to three normalized
        /// floats and returns them as a direct byte buffer in native byte order.
        /// </summary>
        async Task<ByteBuffer> GetPhotoAsByteBuffer(byte[] bytes, int width, int height, float[] means = null,
            float[] stds = null, bool channelsFirst = false)
        {
            // Preparing vectors for normalization Means and Standard Deviations
            if (means == null)
            {
                // With the default means of 0 and deviations of 1, values stay in [0, 1].
                means = new[] {0.0f, 0.0f, 0.0f};
            }

            if (stds == null)
            {
                stds = new[] {1.0f, 1.0f, 1.0f};
            }

            int modelInputSize = FloatSize * height * width * PixelSize;

            // Binary buffer for storing the pixels to process
            var byteBuffer = ByteBuffer.AllocateDirect(modelInputSize);
            byteBuffer.Order(ByteOrder.NativeOrder());
            ((Java.Nio.Buffer)byteBuffer).Rewind();

            //This will store the normalized RGB pixels
            var imgData = ByteBuffer.AllocateDirect(modelInputSize);

            using (var bitmap = await BitmapFactory.DecodeByteArrayAsync(bytes, 0, bytes.Length))
            {
                using (var resizedBitmap = Bitmap.CreateScaledBitmap(bitmap, width, height, true))
                {
                    int[] pixels = new int[width * height];

                    // GetPixels fills one packed ARGB int per pixel, row by row, with a stride
                    // equal to the bitmap width.
                    resizedBitmap.GetPixels(pixels, 0, resizedBitmap.Width, 0, 0, resizedBitmap.Width, resizedBitmap.Height);

                    int picturePixels = width * height;

                    // Allocating bitmap according to model input-size
                    var floats = new float[height * width * PixelSize];

                    // Extracting x red green blue (RGB) float values from the bitmap into the float array normalized to values [0;1]
                    // and adjusted by the mean and standard deviation values provided for training the model
                    Parallel.For(0, picturePixels, (i) =>
                    {
                        var pixelValue = pixels[i];

                        // A red channel of 51 gives 51 / 255 = 0.2; with mean 0.485 and deviation
                        // 0.229 that becomes (0.2 − 0.485) / 0.229 ≈ −1.245.
                        float r = ((((pixelValue >> 16) & channelMask) / divider) - means[0]) / stds[0];
                        float g = ((((pixelValue >> 8) & channelMask) / divider) - means[1]) / stds[1];
                        float b = (((pixelValue & channelMask) / divider) - means[2]) / stds[2];

                        // Channel-first (NCHW) input holds all red values, then all green, then all
                        // blue; otherwise (NHWC) each pixel's three values sit together.
                        var idx = channelsFirst ? i : i * PixelSize;
                        // Channel-first puts pixel i's green at i + width × height, so on a 224 ×
                        // 224 input at i + 50,176; interleaved puts it at 3i + 1.
                        var step = channelsFirst ? picturePixels : 1;

                        floats[idx] = r;
                        floats[idx + step] = g;
                        floats[idx + 2 * step] = b;
                    }); // Full performance

                    // Converting the array of floating points into bytes array as float is 4 bytes (32 bits), will use ByteBuffer for help
                    var rearranged = new byte[floats.Length * FloatSize];
                    // BlockCopy copies the floats' raw bytes in the machine's byte order, which is
                    // why both buffers are set to native order.
                    System.Buffer.BlockCopy(floats, 0, rearranged, 0, rearranged.Length);

                    // The wrapped bytes are copied into the direct buffer allocated above, and
                    // that direct buffer is what the interpreter receives.
                    imgData = ByteBuffer.Wrap(rearranged, 0, modelInputSize);
                    imgData.Order(ByteOrder.NativeOrder());

                    resizedBitmap.Recycle();
                }

                bitmap.Recycle();
            }

            // Filling the buffer containing the final normalized pixels
            byteBuffer.Put(imgData);

            return byteBuffer;
        }
    }
}
