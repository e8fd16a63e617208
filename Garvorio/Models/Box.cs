/*
 * Detection box: the constructor sets class index, score and rectangle and leaves Label and
 * Confidence null; Rectangle means the Garvorio.Models type and serializes as "coordinates".
 */
using System.Drawing;
using Xamarin.Forms;
using Newtonsoft.Json;

namespace Garvorio.Models
{
    public class Box
    {
        public int ClassIndex { get; set; }
        public string Label { get; set; }
        public string Confidence { get; set; }
        public double Score { get; set; }

        [JsonProperty("coordinates")]
        public Rectangle Rectangle { get; set; }

        public Box(int index, double score, Rectangle rect)
        {
            ClassIndex = index;
            Score = score;
            Rectangle = rect;
        }
    }
}
