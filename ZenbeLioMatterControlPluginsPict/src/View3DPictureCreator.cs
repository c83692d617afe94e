/*
 * Window content for turning a picture into a part. Load Image picks a file and converts it at
 * once. Convert reads the two threshold boxes, runs AllDataFromImage and extrudes its outlines
 * with CreateMesh into a PartHeightMm-high mesh in the viewer. Add to Queue saves that mesh as an
 * STL in the library data folder and queues it. Whether Add to Queue or Unlock shows follows
 * PictureCreatorPlugin.PermissionFunction; ShowPermission refreshes this after each conversion and
 * on the plug-in's unlock event, whose registration is undone on close. Every button runs its
 * action on the UI thread's next idle pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClipperLib;
using ZenbeLio.Agg;
using ZenbeLio.Agg.UI;
using ZenbeLio.Localizations;
using ZenbeLio.MatterControl.DataStorage;
using ZenbeLio.MatterControl.PartPreviewWindow;
using ZenbeLio.MatterControl.PrintQueue;
using ZenbeLio.MatterControl.SlicerConfiguration;
using ZenbeLio.PolygonMesh;
using ZenbeLio.VectorMath;

namespace ZenbeLio.MatterControl.Plugins.PictureCreator
{
    public class View3DPictureCreator : GuiWidget
    {
        public const double PartHeightMm = 5;

        MeshViewerWidget meshViewer = new MeshViewerWidget();
        TextEditWidget startThreshold = new TextEditWidget("64") { Name = "Start Threshold" };
        TextEditWidget endThreshold = new TextEditWidget("192") { Name = "End Threshold" };
        Button addToQueueButton;
        Button unlockButton;
        string imagePathAndFile;
        /// <summary>
        /// Set through the ref argument of RegisterForUnlockEvent; OnClosed calls it to undo that
        /// registration.
        /// </summary>
        event EventHandler unregisterEvents;

        public AllDataFromImage ImageData { get; private set; }

        public Mesh PartMesh
        {
            get { return meshViewer.Mesh; }
        }

        public View3DPictureCreator(Vector3 viewerVolume, Vector2 bedCenter, BedShape bedShape)
        {
            AnchorAll();
            FlowLayoutWidget buttons = new FlowLayoutWidget();
            buttons.AddChild(MakeButton("Load Image", LoadImage));
            buttons.AddChild(new TextWidget("Thresholds (0-255):".Localize()));
            buttons.AddChild(startThreshold);
            buttons.AddChild(endThreshold);
            buttons.AddChild(MakeButton("Convert", Convert));
            addToQueueButton = MakeButton("Add to Queue", AddToQueue);
            buttons.AddChild(addToQueueButton);
            unlockButton = MakeButton("Unlock", PictureCreatorPlugin.UnlockFunction);
            buttons.AddChild(unlockButton);
            buttons.AddChild(MakeButton("Close", Close));

            FlowLayoutWidget column = new FlowLayoutWidget(FlowDirection.TopToBottom);
            column.AddChild(buttons);
            column.AddChild(meshViewer);
            AddChild(column);

            // The unlock notice is handled on the next idle pass, so ShowPermission runs through
            // UiThread rather than inside the event.
            PictureCreatorPlugin.RegisterForUnlockEvent((sender, e) => UiThread.RunOnIdle(ShowPermission), ref unregisterEvents);
            ShowPermission();
        }

        static Button MakeButton(string label, Action action)
        {
            Button button = new TextImageButtonFactory().Generate(label.Localize());
            button.Click += (sender, e) => UiThread.RunOnIdle(action);
            return button;
        }

        void ShowPermission()
        {
            bool hasPermission = PictureCreatorPlugin.PermissionFunction();
            // Add to Queue shows only with permission and is enabled only once a mesh with at
            // least one triangle exists; Unlock shows only without permission.
            addToQueueButton.Visible = hasPermission;
            addToQueueButton.Enabled = meshViewer.Mesh != null && meshViewer.Mesh.TriangleCount > 0;
            unlockButton.Visible = !hasPermission;
        }

        void LoadImage()
        {
            OpenFileDialogParams openParams = new OpenFileDialogParams("Images and PDF|*.png;*.jpg;*.jpeg;*.bmp;*.pdf") { Title = "Load Image".Localize() };
            FileDialog.OpenFileDialog(openParams, (chosen) =>
            {
                // A cancelled dialog gives an empty name and leaves the current image and mesh as
                // they are.
                if (!string.IsNullOrEmpty(chosen.FileName))
                {
                    imagePathAndFile = chosen.FileName;
                    Convert();
                }
            });
        }

        void Convert()
        {
            int start;
            int end;
            if (imagePathAndFile == null)
            {
                return;
            }
            if (!int.TryParse(startThreshold.Text, out start) || !int.TryParse(endThreshold.Text, out end))
            {
                StyledMessageBox.ShowMessageBox(null, "The thresholds are whole numbers from 0 to 255.".Localize(), "Image Converter".Localize());
                return;
            }

            AllDataFromImage imageData = new AllDataFromImage(imagePathAndFile, start, end);
            // polygonShape stays null when the image couldn't be loaded, and then ImageData and
            // the shown mesh keep their previous values.
            if (imageData.polygonShape == null)
            {
                StyledMessageBox.ShowMessageBox(null, "Could not read the image '{0}'.".Localize().FormatWith(imagePathAndFile), "Image Converter".Localize());
                return;
            }

            ImageData = imageData;
            meshViewer.Mesh = CreateMesh(imageData.polygonShape, imageData.Scale, PartHeightMm);
            ShowPermission();
        }

        void AddToQueue()
        {
            // Permission and the mesh are checked again here rather than relying on the button's
            // state.
            if (!PictureCreatorPlugin.PermissionFunction() || meshViewer.Mesh == null || meshViewer.Mesh.TriangleCount == 0)
            {
                return;
            }

            string partName = Path.GetFileNameWithoutExtension(imagePathAndFile);
            // The random part keeps repeated adds of one image from overwriting each other:
            // photo.png gives photo_ followed by eight random characters, then .stl.
            string stlPathAndFile = Path.Combine(ApplicationDataStorage.Instance.ApplicationLibraryDataPath,
                "{0}_{1}.stl".FormatWith(partName, Path.GetFileNameWithoutExtension(Path.GetRandomFileName())));
            StlWriter.Save(meshViewer.Mesh, stlPathAndFile);
            QueueData.Instance.AddItem(new PrintItemWrapper(new PrintItem(partName, stlPathAndFile)));
        }

        public override void OnClosed(EventArgs e)
        {
            if (unregisterEvents != null)
            {
                unregisterEvents(this, null);
            }

            base.OnClosed(e);
        }

        // The area inside the outlines (even-odd) raised to height. The plane is cut into slabs at
        // every x of the outlines; in a slab the inside runs between pairs of the horizontal edges
        // that cross it. Each rectangle so found is fanned from its centre, and every edge on a slab
        // line is split where the slabs on either side have corners, so the top, the bottom and the
        // walls share their edges and the mesh is closed.
        public static Mesh CreateMesh(List<List<IntPoint>> outlines, double scale, double height)
        {
            Mesh mesh = new Mesh();
            // Outline points and slab corners are shared through this map, keyed by integer x, y
            // and level (0 bottom, 1 top), so the fans and the walls meet at the same indices; fan
            // centres are added outside it.
            Dictionary<Tuple<long, long, int>, int> vertices = new Dictionary<Tuple<long, long, int>, int>();
            Func<long, long, int, int> vertex = (x, y, level) =>
            {
                Tuple<long, long, int> key = Tuple.Create(x, y, level);
                int index;
                if (!vertices.TryGetValue(key, out index))
                {
                    index = mesh.AddVertex(new Vector3(x * scale, y * scale, level * height));
                    vertices.Add(key, index);
                }
                return index;
            };

            List<Tuple<IntPoint, IntPoint>> edges = new List<Tuple<IntPoint, IntPoint>>();
            foreach (List<IntPoint> outline in outlines)
            {
                for (int i = 0; i < outline.Count; i++)
                {
                    // The modulo closes each outline from its last point back to its first.
                    edges.Add(Tuple.Create(outline[i], outline[(i + 1) % outline.Count]));
                }
            }

            // Every point starts some edge, so this holds every x of the outlines, sorted; slab i
            // lies between xs[i] and xs[i+1].
            long[] xs = edges.Select(edge => edge.Item1.X).Distinct().OrderBy(x => x).ToArray();
            // With no outlines, xs is empty, and Max turns the length −1 into 0.
            List<long>[] slabCrossings = new List<long>[Math.Max(0, xs.Length - 1)];
            for (int i = 0; i < slabCrossings.Length; i++)
            {
                // Only horizontal edges that span the whole slab count. For the square
                // (0,0)-(10,0)-(10,10)-(0,10), xs is {0, 10} and slab 0 gets the crossings {0,
                // 10}.
                slabCrossings[i] = edges.Where(edge => edge.Item1.Y == edge.Item2.Y
                    && Math.Min(edge.Item1.X, edge.Item2.X) <= xs[i] && Math.Max(edge.Item1.X, edge.Item2.X) >= xs[i + 1])
                    .Select(edge => edge.Item1.Y).OrderBy(y => y).ToList();
            }
            List<long>[] lineCuts = new List<long>[xs.Length];
            for (int i = 0; i < xs.Length; i++)
            {
                // These are the heights where a slab on either side has a corner: if slab 0 has
                // {0, 10} and slab 1 has {0, 5}, the line between them gets {0, 5, 10}.
                lineCuts[i] = (i > 0 ? slabCrossings[i - 1] : new List<long>()).Concat(i < slabCrossings.Length ? slabCrossings[i] : new List<long>())
                    .Distinct().OrderBy(y => y).ToList();
            }

            // top and bottom
            for (int i = 0; i < slabCrossings.Length; i++)
            {
                // Crossings are taken in even-odd pairs: {0, 4, 6, 10} gives the inside runs 0–4
                // and 6–10, and an unpaired last value is skipped.
                for (int j = 0; j + 1 < slabCrossings[i].Count; j += 2)
                {
                    long left = xs[i], right = xs[i + 1], bottom = slabCrossings[i][j], top = slabCrossings[i][j + 1];
                    List<IntPoint> ring = new List<IntPoint>();
                    ring.Add(new IntPoint(left, bottom));
                    // The ring runs counter-clockwise (x right, y up) from the bottom-left corner,
                    // up the right line through its cuts, then down the left line. With right cuts
                    // {0, 5, 10}, left cuts {0, 10}, bottom 0 and top 10, it is (L,0), (R,0),
                    // (R,5), (R,10), (L,10).
                    ring.AddRange(lineCuts[i + 1].Where(y => y >= bottom && y <= top).Select(y => new IntPoint(right, y)));
                    ring.AddRange(lineCuts[i].Where(y => y > bottom && y <= top).Reverse().Select(y => new IntPoint(left, y)));
                    for (int level = 0; level < 2; level++)
                    {
                        int centre = mesh.AddVertex(new Vector3((left + right) / 2.0 * scale, (bottom + top) / 2.0 * scale, level * height));
                        for (int k = 0; k < ring.Count; k++)
                        {
                            int a = vertex(ring[k].X, ring[k].Y, level);
                            int b = vertex(ring[(k + 1) % ring.Count].X, ring[(k + 1) % ring.Count].Y, level);
                            // The top fan keeps the ring's order and the bottom fan reverses it,
                            // so each is counter-clockwise when seen from outside the part.
                            if (level == 1)
                            {
                                mesh.AddTriangle(centre, a, b);
                            }
                            else
                            {
                                mesh.AddTriangle(centre, b, a);
                            }
                        }
                    }
                }
            }

            // walls: the inside is on the left of each edge
            foreach (Tuple<IntPoint, IntPoint> edge in edges)
            {
                IntPoint from = edge.Item1;
                IntPoint to = edge.Item2;
                List<IntPoint> points = new List<IntPoint>() { from };
                if (from.X == to.X)
                {
                    // BinarySearch finds the line because every edge start is in xs. The cuts
                    // strictly between the ends, ordered along the edge, split the wall where the
                    // fans' rings have points.
                    IEnumerable<long> cuts = lineCuts[Array.BinarySearch(xs, from.X)].Where(y => y > Math.Min(from.Y, to.Y) && y < Math.Max(from.Y, to.Y));
                    points.AddRange((from.Y < to.Y ? cuts : cuts.Reverse()).Select(y => new IntPoint(from.X, y)));
                }
                else
                {
                    IEnumerable<long> cuts = xs.Where(x => x > Math.Min(from.X, to.X) && x < Math.Max(from.X, to.X));
                    points.AddRange((from.X < to.X ? cuts : cuts.Reverse()).Select(x => new IntPoint(x, from.Y)));
                }
                points.Add(to);
                for (int k = 0; k + 1 < points.Count; k++)
                {
                    int a0 = vertex(points[k].X, points[k].Y, 0);
                    int b0 = vertex(points[k + 1].X, points[k + 1].Y, 0);
                    int b1 = vertex(points[k + 1].X, points[k + 1].Y, 1);
                    int a1 = vertex(points[k].X, points[k].Y, 1);
                    // Each piece gets two triangles; with the inside on the left of the edge, they
                    // are counter-clockwise seen from outside, matching the top and the bottom.
                    mesh.AddTriangle(a0, b0, b1);
                    mesh.AddTriangle(a0, b1, a1);
                }
            }

            return mesh;
        }
    }
}
