/*
 * Box held in both corner and center-plus-size form; only the constructor keeps the two in step,
 * since each property can be set on its own afterwards.
 */
using System.Drawing;
using Newtonsoft.Json;

namespace Garvorio.Models
{
    public class Rectangle
    {
        [JsonProperty("x_min")]
        public double XMin { get; set; }
        [JsonProperty("y_min")]
        public double YMin { get; set; }
        [JsonProperty("x_max")]
        public double XMax { get; set; }
        [JsonProperty("y_max")]
        public double YMax { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }

        public string CoordinateString => $"{XMin} {YMin} {XMax} {YMax}";

        /// <summary>
        /// Example: center (10, 20), width 4 and height 6 give XMin 8, XMax 12, YMin 17, YMax 23,
        /// Area 24 and CoordinateString "8 17 12 23".
        /// </summary>
        public Rectangle(double centerX, double centerY, double width, double height)
        {
            XMin = centerX - (width / 2);
            XMax = centerX + (width / 2);
            YMin = centerY - (height / 2);
            YMax = centerY + (height / 2);
            Width = width;
            Height = height;
            CenterX = centerX;
            CenterY = centerY;
        }
        public double Area => Width * Height;
    }
}
