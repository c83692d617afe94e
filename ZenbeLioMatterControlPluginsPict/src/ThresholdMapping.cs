/*
 * Maps a pixel color to a value between 0 and 1 using a linear ramp between two thresholds on a
 * 0–255 scale. Subclasses decide how a color becomes the 0–255 input passed to GetThresholded0To1.
 */
using System;
using System.Linq;
using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;

namespace ZenbeLio.MatterControl.Plugins.PictureCreator
{
    public abstract class ThresholdMapping
    {
        protected int start0To255;
        protected int end0To255;

        public abstract double Threshold0To1(RGBA_Bytes color);

        public ThresholdMapping(int start0To255, int end0To255)
	    {
            AdjustThresholds(start0To255, end0To255);
	    }

        protected double GetThresholded0To1 (int inValue0To255)
        {
            double output;
            if (inValue0To255 < start0To255)
            {
                output = 0;
            }
            else if(inValue0To255 > end0To255)
            {
                output = 1;
            }
            else
            {
                // With start 100 and end 200, an input of 150 gives 50 / 100 = 0.5.
                output = (double)(inValue0To255 - start0To255) / (end0To255 - start0To255);
                if (output < 0 || output > 255)
                {
                    throw new ArgumentOutOfRangeException();
                }
            }

            return output;
        }

        public void AdjustThresholds(int start0To255, int end0To255)
        {
            this.start0To255 = Math.Min(start0To255, 254);
            // The end is always forced above the stored start, so the ramp's divisor is never
            // zero; for example, start 100 and end 50 become 100 and 101.
            this.end0To255 = Math.Max(end0To255, start0To255 + 1);
        }
    }
}
