// Stand-in for the host's GUI toolkit: a triangle mesh and a binary STL writer.
using System;
using System.Collections.Generic;
using System.IO;
using ZenbeLio.VectorMath;

namespace ZenbeLio.PolygonMesh
{
	public struct BoundingBox
	{
		public Vector3 Min;
		public Vector3 Max;

		public Vector3 Size
		{
			get
			{
				return new Vector3(Max.X - Min.X, Max.Y - Min.Y, Max.Z - Min.Z);
			}
		}
	}

	public class Mesh
	{
		private readonly List<Vector3> vertices = new List<Vector3>();
		private readonly List<int[]> faces = new List<int[]>();

		public IReadOnlyList<Vector3> Vertices
		{
			get
			{
				return vertices;
			}
		}

		/// <summary>Each face is three vertex indices, counter-clockwise seen from outside.</summary>
		public IReadOnlyList<int[]> Faces
		{
			get
			{
				return faces;
			}
		}

		public int TriangleCount
		{
			get
			{
				return faces.Count;
			}
		}

		public int AddVertex(Vector3 position)
		{
			vertices.Add(position);
			return vertices.Count - 1;
		}

		public void AddTriangle(int vertexA, int vertexB, int vertexC)
		{
			foreach (int index in new[] { vertexA, vertexB, vertexC })
			{
				if (index < 0 || index >= vertices.Count)
				{
					throw new ArgumentOutOfRangeException(nameof(index), "No vertex " + index);
				}
			}
			faces.Add(new[] { vertexA, vertexB, vertexC });
		}

		/// <summary>The box around all vertices (all zero for an empty mesh).</summary>
		public BoundingBox GetBounds()
		{
			if (vertices.Count == 0)
			{
				return new BoundingBox();
			}
			Vector3 min = vertices[0];
			Vector3 max = vertices[0];
			foreach (Vector3 vertex in vertices)
			{
				min = new Vector3(Math.Min(min.X, vertex.X), Math.Min(min.Y, vertex.Y), Math.Min(min.Z, vertex.Z));
				max = new Vector3(Math.Max(max.X, vertex.X), Math.Max(max.Y, vertex.Y), Math.Max(max.Z, vertex.Z));
			}
			return new BoundingBox { Min = min, Max = max };
		}
	}

	public static class StlWriter
	{
		/// <summary>Writes the mesh as a binary STL file.</summary>
		public static void Save(Mesh mesh, string fileName)
		{
			using (BinaryWriter writer = new BinaryWriter(File.Create(fileName)))
			{
				writer.Write(new byte[80]);
				writer.Write((uint)mesh.TriangleCount);
				foreach (int[] face in mesh.Faces)
				{
					Vector3 a = mesh.Vertices[face[0]];
					Vector3 b = mesh.Vertices[face[1]];
					Vector3 c = mesh.Vertices[face[2]];
					double nx = (b.Y - a.Y) * (c.Z - a.Z) - (b.Z - a.Z) * (c.Y - a.Y);
					double ny = (b.Z - a.Z) * (c.X - a.X) - (b.X - a.X) * (c.Z - a.Z);
					double nz = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
					double length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
					if (length > 0)
					{
						nx /= length;
						ny /= length;
						nz /= length;
					}
					WritePoint(writer, nx, ny, nz);
					WritePoint(writer, a.X, a.Y, a.Z);
					WritePoint(writer, b.X, b.Y, b.Z);
					WritePoint(writer, c.X, c.Y, c.Z);
					writer.Write((ushort)0);
				}
			}
		}

		private static void WritePoint(BinaryWriter writer, double x, double y, double z)
		{
			writer.Write((float)x);
			writer.Write((float)y);
			writer.Write((float)z);
		}
	}
}
