/*
 * Holds a model's detection output as class counts and bounding boxes and turns the boxes into
 * InferenceItem records for a given Inference.
 */
using System;
using System.Collections.Generic;
using Garvorio.Utils;

namespace Garvorio.Models
{
    public class Detection : NameBase
    {
        public string Kind { get; set; }
        public List<ClassCount> Count { get; set; }
        public List<Box> Boxes { get; set; }

        public Detection()
        {
            Count = new List<ClassCount>();
            Boxes = new List<Box>();
        }

        /// <summary>
        /// Each box becomes exactly one item with the box's label, score and rectangle coordinate
        /// string, linked to the inference through inf.Id. Count is not used here. Both timestamps
        /// are taken at conversion time. Empty Boxes gives an empty list.
        /// </summary>
        public List<InferenceItem> InferenceItems(Inference inf)
        {
            List<InferenceItem> items = new List<InferenceItem>();
            foreach (Box b in Boxes)
            {
                InferenceItem item = new InferenceItem
                {
                    Prediction = b.Label,
                    Confidence = b.Score,
                    InferenceId = inf.Id,
                    Coordinates = b.Rectangle.CoordinateString,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                };
                items.Add(item);
            }
            return items;
        }
    }
}
