// Stand-in for the host application's 3D mesh viewer: it draws nothing; on the screen it says how
// many triangles the mesh it would show has and the mesh's size in millimetres.
using System.Globalization;
using ZenbeLio.Agg;
using ZenbeLio.PolygonMesh;
using ZenbeLio.VectorMath;

namespace ZenbeLio.MatterControl.PartPreviewWindow
{
	public class MeshViewerWidget : GuiWidget
	{
		private Mesh mesh;

		public MeshViewerWidget()
		{
			Text = "no part";
		}

		public Mesh Mesh
		{
			get
			{
				return mesh;
			}
			set
			{
				mesh = value;
				Vector3 size = value.GetBounds().Size;
				Text = string.Format(CultureInfo.InvariantCulture, "mesh: {0} triangles, {1:0.##} x {2:0.##} x {3:0.##} mm", value.TriangleCount, size.X, size.Y, size.Z);
			}
		}
	}
}
