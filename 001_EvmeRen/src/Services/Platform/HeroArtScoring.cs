/*
 * Scores an image size against a 16:9 frame 1600 pixels wide: twice the covered fraction,
 * min(width/1600, height/900) capped at 1, plus how close the aspect ratio is to 16:9. The best
 * possible score is 3.0, and 2.7 or more counts as good enough.
 */
using System;

namespace EvmeRen.Services.Platform
{
    public static class HeroArtScoring
    {
        public const double FrameAspect = 1.7777777777777777;

        public const double FrameNominalWidth = 1600.0;

        public const double GoodEnough = 2.7;

        public static double FillScore(int width, int height)
        {
            if (width <= 0 || height <= 0)
            {
                return double.MinValue;
            }

            double num = FrameNominalWidth;
            double num2 = num / FrameAspect;
            double num3 = Math.Max(num / (double)width, num2 / (double)height);
            double num4 = Math.Min(1.0 / num3, 1.0);
            double num5 = (double)width / (double)height;
            double num6 = Math.Min(num5, FrameAspect) / Math.Max(num5, FrameAspect);
            // 1920x1080 scores 1*2 + 1 = 3.0; 800x600 scores 0.5*2 + 0.75 = 1.75.
            return num4 * 2.0 + num6;
        }

        public static bool IsGoodEnough(double score)
        {
            return score >= GoodEnough;
        }
    }
}
