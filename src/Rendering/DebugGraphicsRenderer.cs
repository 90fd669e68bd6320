/*
 * Handle parses DebugGraphics records into a shared list stamped with expiry times from a
 * process-local stopwatch. Render drops expired entries, expands the rest into pairs of line
 * vertices and copies them out, all under one lock. It then transforms and draws that copy outside
 * the lock. Both lists are touched only while Lock is held.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Plukit.Base;
using Dornenor.Data;
using Dornenor.Draw;

namespace Dornenor.Rendering {
	/// <summary>
	/// Keeps the shapes that DebugGraphics streams arrive with, from this process or the server,
	/// until their duration runs out, and draws them as coloured lines.
	/// </summary>
	public static class DebugGraphicsRenderer {
		/// <summary>
		/// A and B depend on Kind: box min and max, line or arrow ends, cylinder centre and radii
		/// with half-height, sphere centre and radii, point centre and size.
		/// </summary>
		private struct Primitive {
			public DebugPrimitives Kind;
			public Vector3D A;
			public Vector3D B;
			public Color Color;
			public long ExpiresUs;
		}

		/// <summary>
		/// Offsets match the layout: a 12-byte Vector3, then the 4-byte packed colour.
		/// </summary>
		private struct LineVertex : IVertexType {
			public Vector3 Position;
			public Color Color;

			public static readonly VertexDeclaration Declaration = new VertexDeclaration(
				new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
				new VertexElement(12, VertexElementFormat.Color, VertexElementUsage.Color, 0));

			VertexDeclaration IVertexType.VertexDeclaration {
				get { return Declaration; }
			}
		}

		/// <summary>
		/// Each ellipse is drawn as 16 segments, 32 vertices.
		/// </summary>
		private const int CircleSegments = 16;

		private static readonly object Lock = new object();
		private static readonly List<Primitive> Primitives = new List<Primitive>();
		private static readonly List<LineVertex> Lines = new List<LineVertex>();
		private static readonly Stopwatch Clock = Stopwatch.StartNew();

		private static long NowUs() {
			// Multiplying before dividing keeps sub-tick precision; e.g. 25,000,000 ticks at
			// 10,000,000 per second give 2,500,000 µs.
			return Clock.ElapsedTicks * 1000000L / Stopwatch.Frequency;
		}

		/// <summary>
		/// Reads the records of a DebugGraphics stream up to its Finish tag; a Clear tag drops
		/// everything kept so far.
		/// </summary>
		public static void Handle(DataPacket packet) {
			var stream = packet.CopyData();
			// No data means nothing is read and nothing is released.
			if (stream == null) {
				return;
			}
			// Taken once, so every record in the packet shares the same base time.
			var now = NowUs();
			lock (Lock) {
				while (stream.Position < stream.Length) {
					var tag = (DebugPrimitives)stream.ReadByte();
					if (tag == DebugPrimitives.Finish) {
						break;
					}
					// Records after a Clear in the same packet are still added.
					if (tag == DebugPrimitives.Clear) {
						Primitives.Clear();
						continue;
					}
					// Record layout: tag byte, two raw Vector3D values, packed colour, then a
					// lifetime in microseconds added to now.
					var primitive = new Primitive();
					primitive.Kind = tag;
					primitive.A = ReadVector3D(stream);
					primitive.B = ReadVector3D(stream);
					primitive.Color = new Color { PackedValue = stream.ReadUInt() };
					primitive.ExpiresUs = now + stream.ReadInt();
					Primitives.Add(primitive);
				}
			}
			Allocator.MemoryStreamAllocator.Release(ref stream);
		}

		private static unsafe Vector3D ReadVector3D(Stream stream) {
			// The bytes are reinterpreted in memory layout, so sender and receiver must share
			// Vector3D's layout and byte order.
			var bytes = new byte[sizeof(Vector3D)];
			// A short read throws out of Handle, and the lock is let go as the exception leaves
			// it.
			if (stream.Read(bytes, 0, bytes.Length) != bytes.Length) {
				throw new EndOfStreamException("Debug graphics record cut short");
			}
			Vector3D result;
			fixed (byte* p = bytes) {
				result = *(Vector3D*)p;
			}
			return result;
		}

		/// <summary>
		/// Drops the shapes whose time is up and draws the rest as a line list, transformed by
		/// view and projection.
		/// </summary>
		public static void Render(DeviceContext context, Matrix view, Matrix projection) {
			var now = NowUs();
			LineVertex[] vertices;
			var viewProjection = Matrix.Multiply(view, projection);
			lock (Lock) {
				// Strict < keeps a shape for the whole microsecond of its expiry; a zero lifetime
				// may still show for one frame.
				Primitives.RemoveAll(p => p.ExpiresUs < now);
				if (Primitives.Count == 0) {
					return;
				}
				Lines.Clear();
				foreach (var primitive in Primitives) {
					AddPrimitive(primitive);
				}
				// The copy lets the transform and draw run without holding Lock.
				vertices = Lines.ToArray();
			}
			for (var i = 0; i < vertices.Length; i++) {
				vertices[i].Position = Vector3.Transform(vertices[i].Position, viewProjection);
			}
			// AddLine always adds pairs, so the count is even and half of it is the line count.
			if (vertices.Length >= 2) {
				context.Graphics.GraphicsDevice.DrawUserPrimitives(PrimitiveType.LineList, vertices, 0, vertices.Length / 2, LineVertex.Declaration);
			}
		}

		private static void AddLine(Vector3D a, Vector3D b, Color color) {
			Lines.Add(new LineVertex { Position = new Vector3((float)a.X, (float)a.Y, (float)a.Z), Color = color });
			Lines.Add(new LineVertex { Position = new Vector3((float)b.X, (float)b.Y, (float)b.Z), Color = color });
		}

		private static void AddBox(Vector3D min, Vector3D max, Color color) {
			var c = new Vector3D[8];
			for (var i = 0; i < 8; i++) {
				// Bits 0, 1 and 2 of i pick max for x, y and z; e.g. i = 5 (binary 101) is (max.X,
				// min.Y, max.Z).
				c[i] = new Vector3D((i & 1) != 0 ? max.X : min.X, (i & 2) != 0 ? max.Y : min.Y, (i & 4) != 0 ? max.Z : min.Z);
			}
			for (var i = 0; i < 8; i++) {
				// Each edge runs from a corner with the bit clear to the one with it set, so the
				// 12 edges are each drawn once.
				for (var bit = 1; bit < 8; bit <<= 1) {
					if ((i & bit) == 0) {
						AddLine(c[i], c[i | bit], color);
					}
				}
			}
		}

		/// <summary>
		/// An ellipse around center in the plane of two axes (0 x, 1 y, 2 z).
		/// </summary>
		private static void AddEllipse(Vector3D center, Vector3D radius, int axisU, int axisV, Color color) {
			Vector3D previous = center;
			// Running to CircleSegments inclusive makes the last point equal the first, closing
			// the loop.
			for (var i = 0; i <= CircleSegments; i++) {
				var angle = i * Math.PI * 2 / CircleSegments;
				var point = center;
				Shift(ref point, axisU, Math.Cos(angle) * Component(radius, axisU));
				Shift(ref point, axisV, Math.Sin(angle) * Component(radius, axisV));
				if (i > 0) {
					AddLine(previous, point, color);
				}
				previous = point;
			}
		}

		private static double Component(Vector3D v, int axis) {
			// Any axis other than 0 or 1 is treated as z, as in Shift.
			return axis == 0 ? v.X : (axis == 1 ? v.Y : v.Z);
		}

		private static void Shift(ref Vector3D v, int axis, double amount) {
			if (axis == 0) v.X += amount;
			else if (axis == 1) v.Y += amount;
			else v.Z += amount;
		}

		private static void AddPrimitive(Primitive p) {
			// Kinds not listed add no lines.
			switch (p.Kind) {
				case DebugPrimitives.Box:
					AddBox(p.A, p.B, p.Color);
					break;
				case DebugPrimitives.Line:
					AddLine(p.A, p.B, p.Color);
					break;
				case DebugPrimitives.Arrow: {
					AddLine(p.A, p.B, p.Color);
					// Two barbs a fifth of the length long, in the vertical plane of the shaft, or
					// in the x-z plane for a vertical shaft.
					var dx = p.B.X - p.A.X;
					var dy = p.B.Y - p.A.Y;
					var dz = p.B.Z - p.A.Z;
					var length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
					// A zero-length shaft gets no barbs, avoiding a divide by zero.
					if (length <= 0) {
						break;
					}
					var back = new Vector3D(-dx / length, -dy / length, -dz / length);
					// Up is used as the side direction unless the shaft is nearly vertical, where
					// it would be almost parallel.
					var side = Math.Abs(back.Y) > 0.99 ? new Vector3D(1, 0, 0) : new Vector3D(0, 1, 0);
					var barb = length / 5;
					// E.g. a shaft of length 10 along +x gives back (-1, 0, 0), side (0, 1, 0) and
					// barb 2, so the barbs end 2 behind the tip and 1 above or below it.
					AddLine(p.B, new Vector3D(p.B.X + (back.X + side.X * 0.5) * barb, p.B.Y + (back.Y + side.Y * 0.5) * barb, p.B.Z + (back.Z + side.Z * 0.5) * barb), p.Color);
					AddLine(p.B, new Vector3D(p.B.X + (back.X - side.X * 0.5) * barb, p.B.Y + (back.Y - side.Y * 0.5) * barb, p.B.Z + (back.Z - side.Z * 0.5) * barb), p.Color);
					break;
				}
				case DebugPrimitives.Cylinder: {
					// Upright: radius X and Z, half-height Y.
					var top = new Vector3D(p.A.X, p.A.Y + p.B.Y, p.A.Z);
					var bottom = new Vector3D(p.A.X, p.A.Y - p.B.Y, p.A.Z);
					AddEllipse(top, p.B, 0, 2, p.Color);
					AddEllipse(bottom, p.B, 0, 2, p.Color);
					// Four upright lines join the rims at their ±x and ±z extremes.
					AddLine(new Vector3D(top.X + p.B.X, top.Y, top.Z), new Vector3D(bottom.X + p.B.X, bottom.Y, bottom.Z), p.Color);
					AddLine(new Vector3D(top.X - p.B.X, top.Y, top.Z), new Vector3D(bottom.X - p.B.X, bottom.Y, bottom.Z), p.Color);
					AddLine(new Vector3D(top.X, top.Y, top.Z + p.B.Z), new Vector3D(bottom.X, bottom.Y, bottom.Z + p.B.Z), p.Color);
					AddLine(new Vector3D(top.X, top.Y, top.Z - p.B.Z), new Vector3D(bottom.X, bottom.Y, bottom.Z - p.B.Z), p.Color);
					break;
				}
				case DebugPrimitives.Sphere:
					AddEllipse(p.A, p.B, 0, 1, p.Color);
					AddEllipse(p.A, p.B, 0, 2, p.Color);
					AddEllipse(p.A, p.B, 1, 2, p.Color);
					break;
				case DebugPrimitives.Point:
					// B is the full size, so half of it goes on each side of A.
					AddBox(new Vector3D(p.A.X - p.B.X / 2, p.A.Y - p.B.Y / 2, p.A.Z - p.B.Z / 2), new Vector3D(p.A.X + p.B.X / 2, p.A.Y + p.B.Y / 2, p.A.Z + p.B.Z / 2), p.Color);
					break;
			}
		}
	}
}
