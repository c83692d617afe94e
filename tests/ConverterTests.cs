/*
 * Tests for the image converter, driven through screen commands. Load types a file path into the
 * converter's dialog and then returns the newest View3DPictureCreator found under the open
 * converter windows. The tests check that image's polygon areas, that the mesh is closed, and the
 * part's volume. They also check what the demo and permission screens offer. Each test closes
 * every window but the main one, so the next test starts from the main screen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClipperLib;
using Xunit;
using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.Agg.UI;
using ZenbeLio.MatterControl;
using ZenbeLio.MatterControl.DataStorage;
using ZenbeLio.MatterControl.Plugins.AuthenticationPlugin;
using ZenbeLio.MatterControl.Plugins.PictureCreator;
using ZenbeLio.MatterControl.PrintQueue;
using ZenbeLio.Plugins.Picture_Creator;

namespace ZenbeLio.Tests
{
	/// <summary>
	/// Joining the "Host" collection shares one running program with the other test classes. With
	/// parallelization turned off, the tests run one after another.
	/// </summary>
	[Collection("Host")]
	public class ConverterTests
	{
		/// <summary>
		/// Asking for HostFixture makes xunit start the shared program before these tests run.
		/// </summary>
		public ConverterTests(HostFixture host)
		{
		}

		[Fact]
		public void MapOnMaxIntensityTakesTheBrightestChannelThroughTheThresholds()
		{
			// The brightest channel is compared with the thresholds. (90,20,99) peaks at 99, below
			// 100, giving 0. (0,201,0) peaks at 201, above 200, giving 1. (10,20,150) gives
			// (150-100)/(200-100) = 0.5.
			var map = new MapOnMaxIntensity(100, 200);
			Assert.Equal(0, map.Threshold0To1(new RGBA_Bytes(90, 20, 99)));
			Assert.Equal(1, map.Threshold0To1(new RGBA_Bytes(0, 201, 0)));
			Assert.Equal(0.5, map.Threshold0To1(new RGBA_Bytes(10, 20, 150)));
		}

		[Fact]
		public void ASquareWithAHoleBecomesAClosedPartAndTheDemoSavesNothing()
		{
			View3DPictureCreator view = Load(Temp(".png", path => ImageIO.SaveImageData(path, SquareWithHole())));
			// The expected areas match pixel coordinates scaled by 1000, so a 40-pixel side gives
			// 40*40*1e6. The hole has the opposite orientation, so Clipper.Area reports it as
			// negative.
			Assert.Equal(new[] { -16 * 16 * 1e6, 40 * 40 * 1e6 }, view.ImageData.polygonShape.Select(Clipper.Area).OrderBy(a => a));
			// Each face adds its three directed edges. The set has 3 × TriangleCount entries only
			// if no directed edge repeats.
			var edges = new HashSet<(int, int)>(view.PartMesh.Faces.SelectMany(f => new[] { (f[0], f[1]), (f[1], f[2]), (f[2], f[0]) }));
			Assert.Equal(3 * view.PartMesh.TriangleCount, edges.Count);
			// Every edge must have its reverse in the set, so each edge is shared by exactly two
			// faces with opposite winding. That makes the mesh closed.
			Assert.All(edges, e => Assert.Contains((e.Item2, e.Item1), edges));
			// Summing signed tetrahedra against the origin gives the enclosed volume of a closed
			// mesh. Here that is (6400 - 1024) × PartHeightMm.
			double volume = view.PartMesh.Faces.Sum(f => Volume(view.PartMesh, f));
			Assert.Equal((80 * 80 - 32 * 32) * View3DPictureCreator.PartHeightMm, volume, 6);

			string screen = Screen.Show();
			// The text is cut at the converter's header so later asserts see only that window.
			// IndexOf returns -1 if the header is missing, and then Substring throws.
			string converter = screen.Substring(screen.IndexOf("=== MatterControl: Image Converter (demo) ==="));
			Assert.Contains("triangles, 80 x 80 x 5 mm", converter);
			Assert.Contains("[Unlock]", converter);
			Assert.DoesNotContain("[Add to Queue]", converter);
			// Without permission, Unlock goes to checkout. No STL is written to the library and
			// nothing is queued.
			Ui.Do("click Unlock");
			Assert.True(Ui.WaitFor("=== MatterControl: Checkout ==="));
			Assert.Empty(Directory.GetFiles(ApplicationDataStorage.Instance.ApplicationLibraryDataPath, "*.stl"));
			Assert.Equal(0, QueueData.Instance.Count);
			Ui.CloseAllButMain();
		}

		[Fact]
		public void APdfGivesAPartAndAnUnreadableFileAMessage()
		{
			// A one-page PDF: MediaBox 100×50, and a 17-byte content stream that fills a 40×20
			// rectangle at (10,10).
			string pdf = "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n"
				+ "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 100 50]/Contents 4 0 R>>endobj\n"
				+ "4 0 obj<</Length 17>>stream\n10 10 40 20 re f\nendstream endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n";
			View3DPictureCreator view = Load(Temp(".pdf", path => File.WriteAllText(path, pdf)));
			// 40 * 100 / 102 ≈ 39.215686, compared to six decimal places.
			Assert.Equal(40 * 100 / 102.0, view.PartMesh.GetBounds().Size.X, 6);
			Assert.Equal(20 * 100 / 102.0, view.PartMesh.GetBounds().Size.Y, 6);

			// A path that cannot be read shows a message and leaves the same converter view open.
			// Close then removes it, so Converter returns null.
			Ui.Do("click Load Image");
			Ui.Do("type File Path = /nonexistent/picture.png");
			Ui.Do("click Open");
			Assert.True(Ui.WaitFor("Could not read the image '/nonexistent/picture.png'."));
			Assert.Same(view, Converter());
			Ui.Do("click Close");
			Assert.Null(Converter());
			Ui.CloseAllButMain();
		}

		[Fact]
		public void WithPermissionAddToQueuePutsTheStlInTheQueue()
		{
			string user = "conv" + Guid.NewGuid().ToString("N").Substring(0, 8);
			// The test creates an empty file in the user cache folder, named by the string hash of
			// the user and the key text. With the session set below, this is the setup under which
			// the converter shows Add to Queue.
			string cache = Path.Combine(ApplicationDataStorage.ApplicationUserDataPath, "cache", (user + ":YOUR_PERMISSION_KEY").GetHashCode() + ".bin");
			Directory.CreateDirectory(Path.GetDirectoryName(cache));
			File.Create(cache).Dispose();
			AuthenticationData.Instance.SetActiveSession(user, user + "@example.com", user);
			try
			{
				View3DPictureCreator view = Load(Temp(".png", path => ImageIO.SaveImageData(path, SquareWithHole())));
				// With permission, the header has no "(demo)" suffix.
				Assert.True(Ui.WaitFor("=== MatterControl: Image Converter ==="));
				Ui.Do("click Add to Queue");
				PrintItemWrapper item = Assert.Single(QueueData.Instance.Items);
				Assert.Equal(ApplicationDataStorage.Instance.ApplicationLibraryDataPath, Path.GetDirectoryName(item.FileLocation));
				// A binary STL is an 80-byte header, a 4-byte triangle count and 50 bytes per
				// triangle. For example, 100 triangles give 5084 bytes.
				Assert.Equal(84 + 50 * view.PartMesh.TriangleCount, new FileInfo(item.FileLocation).Length);
			}
			finally
			{
				// The cleanup runs even when an assert fails, so later tests in the shared program
				// start signed out, with an empty queue and only the main window.
				File.Delete(cache);
				AuthenticationData.Instance.ClearActiveSession();
				QueueData.Instance.RemoveAll();
				Ui.CloseAllButMain();
			}
		}

		private static View3DPictureCreator Load(string path)
		{
			Ui.Do("click Image Converter");
			Ui.Do("click Load Image");
			Ui.Do("type File Path = " + path);
			Ui.Do("click Open");
			// "triangles" appears only once a mesh is built. On timeout, the screen dump becomes
			// the failure message.
			Assert.True(Ui.WaitFor("triangles"), Screen.Show());
			return Converter();
		}

		private static View3DPictureCreator Converter()
		{
			// Only direct children of converter windows are searched. LastOrDefault picks the most
			// recently added view, or null when no converter is open.
			return SystemWindow.OpenWindows.OfType<PictureCreatorMainWindow>().SelectMany(w => w.Children).OfType<View3DPictureCreator>().LastOrDefault();
		}

		private static string Temp(string extension, Action<string> write)
		{
			// A GUID name keeps files from different tests and runs apart.
			string path = Path.Combine(Path.GetTempPath(), "converter-" + Guid.NewGuid().ToString("N") + extension);
			write(path);
			return path;
		}

		// 48 x 48 white, a black 40 x 40 square with a white 16 x 16 hole: 80 and 32 mm once bordered to 50 pixels.
		private static ImageBuffer SquareWithHole()
		{
			// The hole is drawn into the square before the square is drawn into the image. In the
			// other order, the black square would cover the hole. The hole ends up at pixels
			// 16–31, centred like the square at 4–43.
			var image = Filled(48, RGBA_Bytes.White);
			var square = Filled(40, RGBA_Bytes.Black);
			square.NewGraphics2D().Render(Filled(16, RGBA_Bytes.White), 12, 12);
			image.NewGraphics2D().Render(square, 4, 4);
			return image;
		}

		private static ImageBuffer Filled(int size, RGBA_Bytes color)
		{
			// A 32-bit BGRA buffer.
			var image = new ImageBuffer(size, size, 32, new BlenderBGRA());
			image.NewGraphics2D().Clear(color);
			return image;
		}

		private static double Volume(ZenbeLio.PolygonMesh.Mesh mesh, int[] face)
		{
			var a = mesh.Vertices[face[0]];
			var b = mesh.Vertices[face[1]];
			var c = mesh.Vertices[face[2]];
			// The scalar triple product a·(b×c)/6 is the signed volume of the tetrahedron (origin,
			// a, b, c). Its sign follows the face's winding.
			return (a.X * (b.Y * c.Z - b.Z * c.Y) - a.Y * (b.X * c.Z - b.Z * c.X) + a.Z * (b.X * c.Y - b.Y * c.X)) / 6;
		}
	}
}
