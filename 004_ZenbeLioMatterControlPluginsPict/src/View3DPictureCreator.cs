using System;
using ZenbeLio.Agg;
using ZenbeLio.MatterControl.SlicerConfiguration;
using ZenbeLio.VectorMath;

namespace ZenbeLio.MatterControl.Plugins.PictureCreator
{
    public class View3DPictureCreator : GuiWidget
    {
        public View3DPictureCreator(Vector3 viewerVolume, Vector2 bedCenter, BedShape bedShape)
        {
        }
    }
}
