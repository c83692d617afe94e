/*
 * Thresholds a pixel by its brightest channel: pure blue (0, 0, 255) passes 255 to
 * GetThresholded0To1, and alpha plays no part.
 */
using System;
using ZenbeLio.Agg;
using ZenbeLio.MatterControl.Plugins.PictureCreator;

namespace ZenbeLio.Plugins.Picture_Creator
{
    public class MapOnMaxIntensity : ThresholdMapping
    {
        public MapOnMaxIntensity(int start0To255, int end0To255)
            : base(start0To255, end0To255)
        {
        }

        public override double Threshold0To1(RGBA_Bytes color)
        {
            int maxIntensity = Math.Max(color.red, Math.Max(color.green, color.blue));
            return GetThresholded0To1(maxIntensity);
        }
    }
}
