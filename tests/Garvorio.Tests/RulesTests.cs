// Pure rules the phone's jobs rest on: box overlap and suppression for detection.
using System.Collections.Generic;
using Garvorio.Models;
using Xunit;
using U = Garvorio.Utils.Utils;

namespace Garvorio.Tests
{
    public class RulesTests
    {
        // Rectangle takes centre x, centre y, width, height.
        static Box Box(double score, double x, double w = 2) => new Box(0, score, new Rectangle(x, 1, w, 2));

        [Fact]
        public void IntersectionOverUnionIsOneForIdenticalZeroForDisjointAndTheSharedShareOtherwise()
        {
            Assert.Equal(1f, U.IntersectionOverUnion(new Rectangle(1, 1, 2, 2), new Rectangle(1, 1, 2, 2)));
            Assert.Equal(0f, U.IntersectionOverUnion(new Rectangle(1, 1, 2, 2), new Rectangle(5, 1, 2, 2)));
            // [0,2]x[0,2] and [1,3]x[0,2] share 2 of 6.
            Assert.Equal(1f / 3, U.IntersectionOverUnion(new Rectangle(1, 1, 2, 2), new Rectangle(2, 1, 2, 2)), 5);
        }

        [Fact]
        public void NonMaxSuppressionKeepsTheHighestScoresDropsOverlapsBeyondTheThresholdAndRespectsTheLimit()
        {
            var best = Box(0.9, 1);
            var overlapping = Box(0.8, 1.2); // IoU with best 1.8/2.2 = 0.82
            var touching = Box(0.7, 2);      // IoU with best 1/3, below the threshold
            var disjoint = Box(0.6, 10);
            var boxes = new List<Box> { disjoint, overlapping, touching, best };

            Assert.Equal(new[] { best, touching, disjoint }, U.NonMaxSuppression(boxes, 30, 0.5f));
            Assert.Equal(new[] { best, disjoint }, U.NonMaxSuppression(boxes, 30, 0.231f));
            Assert.Equal(new[] { best, touching }, U.NonMaxSuppression(boxes, 2, 0.5f));
            Assert.Empty(U.NonMaxSuppression(new List<Box>(), 30, 0.5f));

            // Three boxes overlap both kept ones; each is cleared once, so the scan still reaches the
            // last box, which overlaps the second kept one.
            var second = Box(0.8, 2.5);
            var last = Box(0.6, 3);
            boxes = new List<Box> { best, second, Box(0.7, 1.75), Box(0.69, 1.75), Box(0.68, 1.75), last };
            Assert.Equal(new[] { best, second }, U.NonMaxSuppression(boxes, 30, 0.231f));
        }
    }
}
