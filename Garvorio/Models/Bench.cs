/*
 * Holds one benchmark result as strings; Correct is true only when Prediction and Actual are equal
 * strings, so differences in case or spacing count as wrong.
 */
using SQLite;
using Newtonsoft.Json;

namespace Garvorio.Models
{
    public class Bench
    {
        public string Prediction { get; set; }
        public string Actual { get; set; }
        public bool Correct => Prediction == Actual;
        public string FileName { get; set; }
        public string LoadTime { get; set; }
        public string InferenceTime { get; set; }
        public string TotalTime { get; set; }
        public string Confidence { get; set; }

        public void Print()
        {
        }
    }
}
