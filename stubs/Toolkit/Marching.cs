// Stand-in for the host's GUI toolkit: marching squares over an image. A threshold function maps
// each pixel to 0..1; pixels at 0.5 or more are inside. The outline is placed on the pixel borders,
// so every point has integer pixel coordinates (y up, as in ImageBuffer).
using System;
using System.Collections.Generic;
using ClipperLib;
using ZenbeLio.Agg;
using ZenbeLio.Agg.Image;
using ZenbeLio.VectorMath;

namespace ZenbeLio.MarchingSquares
{
	/// <summary>A directed piece of outline; the inside lies on its left.</summary>
	public class LineSegment
	{
		public LineSegment(Vector2 start, Vector2 end)
		{
			Start = start;
			End = end;
		}

		public Vector2 Start { get; private set; }
		public Vector2 End { get; private set; }
	}

	public class MarchingSquaresByte
	{
		// Directions of a segment: east, north, west, south (counter-clockwise order).
		private static readonly int[] stepX = { 1, 0, -1, 0 };
		private static readonly int[] stepY = { 0, 1, 0, -1 };

		private readonly ImageBuffer image;
		private readonly Func<RGBA_Bytes, double> threshold0To1;
		private readonly List<(int X, int Y, int Direction)> edges = new List<(int X, int Y, int Direction)>();

		public MarchingSquaresByte(ImageBuffer image, Func<RGBA_Bytes, double> threshold0To1)
		{
			this.image = image;
			this.threshold0To1 = threshold0To1;
		}

		public List<LineSegment> LineSegments { get; } = new List<LineSegment>();

		/// <summary>One segment for every side where an inside pixel meets an outside one.</summary>
		public void CreateLineSegments()
		{
			int width = image.Width;
			int height = image.Height;
			bool[] inside = new bool[width * height];
			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					inside[y * width + x] = threshold0To1(image.GetPixel(x, y)) >= 0.5;
				}
			}

			Func<int, int, bool> isInside = (x, y) => x >= 0 && y >= 0 && x < width && y < height && inside[y * width + x];

			edges.Clear();
			LineSegments.Clear();
			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					if (!isInside(x, y))
					{
						continue;
					}
					if (!isInside(x, y - 1))
					{
						AddEdge(x, y, 0);
					}
					if (!isInside(x + 1, y))
					{
						AddEdge(x + 1, y, 1);
					}
					if (!isInside(x, y + 1))
					{
						AddEdge(x + 1, y + 1, 2);
					}
					if (!isInside(x - 1, y))
					{
						AddEdge(x, y + 1, 3);
					}
				}
			}
		}

		/// <summary>
		/// The closed outlines: outer outlines counter-clockwise, holes clockwise (y up). Pixels
		/// that touch only at a corner belong to separate outlines.
		/// </summary>
		public List<List<IntPoint>> CreateOutlines()
		{
			CreateLineSegments();

			Dictionary<(int, int, int), int> edgeIndex = new Dictionary<(int, int, int), int>();
			for (int i = 0; i < edges.Count; i++)
			{
				edgeIndex[edges[i]] = i;
			}

			List<List<IntPoint>> outlines = new List<List<IntPoint>>();
			bool[] used = new bool[edges.Count];
			for (int first = 0; first < edges.Count; first++)
			{
				if (used[first])
				{
					continue;
				}
				List<IntPoint> outline = new List<IntPoint>();
				int current = first;
				while (!used[current])
				{
					used[current] = true;
					var edge = edges[current];
					outline.Add(new IntPoint((long)edge.X, (long)edge.Y));
					int endX = edge.X + stepX[edge.Direction];
					int endY = edge.Y + stepY[edge.Direction];

					// Turn left if possible, else go straight, else turn right.
					foreach (int turn in new[] { 1, 0, 3 })
					{
						if (edgeIndex.TryGetValue((endX, endY, (edge.Direction + turn) % 4), out int next))
						{
							current = next;
							break;
						}
					}
				}
				outlines.Add(RemoveStraightPoints(outline));
			}
			return outlines;
		}

		private void AddEdge(int x, int y, int direction)
		{
			edges.Add((x, y, direction));
			LineSegments.Add(new LineSegment(new Vector2(x, y), new Vector2(x + stepX[direction], y + stepY[direction])));
		}

		private static List<IntPoint> RemoveStraightPoints(List<IntPoint> outline)
		{
			List<IntPoint> corners = new List<IntPoint>();
			for (int i = 0; i < outline.Count; i++)
			{
				IntPoint previous = outline[(i + outline.Count - 1) % outline.Count];
				IntPoint point = outline[i];
				IntPoint next = outline[(i + 1) % outline.Count];
				long cross = (point.X - previous.X) * (next.Y - point.Y) - (point.Y - previous.Y) * (next.X - point.X);
				if (cross != 0)
				{
					corners.Add(point);
				}
			}
			return corners;
		}
	}
}
