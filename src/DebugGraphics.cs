/*
 * Records debug drawing commands into an in-memory byte stream so they can be handed off and
 * replayed later. When Enabled is true, each draw call appends one record while holding a lock on
 * the instance. A record is a DebugPrimitives tag byte, two Vector3D values copied as raw bytes,
 * the color's packed uint and the duration in microseconds. TakeStream ends the current batch with
 * a Finish tag, rewinds it and swaps in an empty stream, so later records go to the next batch.
 */
using System.IO;
using Microsoft.Xna.Framework;
using Plukit.Base;

namespace Dornenor {

	public class DebugGraphics : System.IDisposable {
		/// <summary>
		/// When false, every Draw method returns before touching the stream; HasPending, TakeStream
		/// and Clear ignore this flag.
		/// </summary>
		public bool Enabled = false;

		/// <summary>
		/// Holds the records written since the last TakeStream; it is replaced rather than reset,
		/// so a stream already taken stays intact for its new owner.
		/// </summary>
		private MemoryStream _buffer = new MemoryStream();

		/// <summary>
		/// Writes the corners exactly as given; the other two box overloads convert their input
		/// into this same min/max layout.
		/// </summary>
		public unsafe void DrawBox(Vector3D min, Vector3D max, Color color, int durationUs) {
			if (!Enabled) {
				return;
			}
			lock (this) {
				_buffer.WriteByte((byte)(DebugPrimitives.Box));
				_buffer.WriteBinary(&min, sizeof(Vector3D));
				_buffer.WriteBinary(&max, sizeof(Vector3D));
				_buffer.WriteUInt(color.PackedValue);
				_buffer.WriteInt(durationUs);
			}
		}

		/// <summary>
		/// Builds a cube from a centre and one half-extent: for position (10,0,0) and radius 2 it
		/// writes min (8,-2,-2) and max (12,2,2).
		/// </summary>
		public unsafe void DrawBox(Vector3D position, double radius, Color color, int durationUs) {
			if (!Enabled) {
				return;
			}
			Vector3D min = position;
			Vector3D max = position;
			min.X -= radius;
			min.Y -= radius;
			min.Z -= radius;
			max.X += radius;
			max.Y += radius;
			max.Z += radius;
			lock (this) {
				_buffer.WriteByte((byte)(DebugPrimitives.Box));
				_buffer.WriteBinary(&min, sizeof(Vector3D));
				_buffer.WriteBinary(&max, sizeof(Vector3D));
				_buffer.WriteUInt(color.PackedValue);
				_buffer.WriteInt(durationUs);
			}
		}

		/// <summary>
		/// Like the cube overload but with a separate half-extent per axis, e.g. center (0,5,0) and
		/// radius (1,2,3) give min (-1,3,-3) and max (1,7,3).
		/// </summary>
		public unsafe void DrawBoxCentered(Vector3D center, Vector3D radius, Color color, int durationUs) {
			if (!Enabled) {
				return;
			}
			Vector3D min = center;
			Vector3D max = center;
			min.X -= radius.X;
			min.Y -= radius.Y;
			min.Z -= radius.Z;
			max.X += radius.X;
			max.Y += radius.Y;
			max.Z += radius.Z;
			lock (this) {
				_buffer.WriteByte((byte)(DebugPrimitives.Box));
				_buffer.WriteBinary(&min, sizeof(Vector3D));
				_buffer.WriteBinary(&max, sizeof(Vector3D));
				_buffer.WriteUInt(color.PackedValue);
				_buffer.WriteInt(durationUs);
			}
		}

		public unsafe void DrawLine(Vector3D a, Vector3D b, Color color, int durationUs) {
			if (!Enabled) {
				return;
			}
			lock (this) {
				_buffer.WriteByte((byte)(DebugPrimitives.Line));
				_buffer.WriteBinary(&a, sizeof(Vector3D));
				_buffer.WriteBinary(&b, sizeof(Vector3D));
				_buffer.WriteUInt(color.PackedValue);
				_buffer.WriteInt(durationUs);
			}
		}

		public unsafe void DrawArrow(Vector3D a, Vector3D b, Color color, int durationUs) {
			if (!Enabled) {
				return;
			}
			lock (this) {
				_buffer.WriteByte((byte) (DebugPrimitives.Arrow));
				_buffer.WriteBinary(&a, sizeof(Vector3D));
				_buffer.WriteBinary(&b, sizeof(Vector3D));
				_buffer.WriteUInt(color.PackedValue);
				_buffer.WriteInt(durationUs);
			}
		}

		/// <summary>
		/// Unlike the box methods, cylinder, sphere and point records carry a centre and a size
		/// vector rather than two corners.
		/// </summary>
		public unsafe void DrawCylinder(Vector3D center, Vector3D size, Color color, int durationUs) {
			if (!Enabled) {
				return;
			}
			lock (this) {
				_buffer.WriteByte((byte) (DebugPrimitives.Cylinder));
				_buffer.WriteBinary(&center, sizeof(Vector3D));
				_buffer.WriteBinary(&size, sizeof(Vector3D));
				_buffer.WriteUInt(color.PackedValue);
				_buffer.WriteInt(durationUs);
			}
		}

		public unsafe void DrawSphere(Vector3D center, Vector3D radius, Color color, int durationUs) {
			if (!Enabled) {
				return;
			}
			lock (this) {
				_buffer.WriteByte((byte) (DebugPrimitives.Sphere));
				_buffer.WriteBinary(&center, sizeof(Vector3D));
				_buffer.WriteBinary(&radius, sizeof(Vector3D));
				_buffer.WriteUInt(color.PackedValue);
				_buffer.WriteInt(durationUs);
			}
		}

		/// <summary>
		/// True once anything, including a bare Clear tag, has been written since the last
		/// TakeStream.
		/// </summary>
		public bool HasPending() {
			lock (this) {
				return _buffer.Position > 0;
			}
		}

		/// <summary>
		/// The returned stream belongs to the caller, is positioned at 0, and its last byte is the
		/// Finish tag.
		/// </summary>
		public MemoryStream TakeStream() {
			lock (this) {
				var stream = _buffer;
				stream.WriteByte((byte)(DebugPrimitives.Finish));
				stream.Seek(0, SeekOrigin.Begin);
				_buffer = new MemoryStream();
				return stream;
			}
		}

		public void Dispose() {
			if (_buffer != null) {
				_buffer.Dispose();
				_buffer = null;
			}
		}

		/// <summary>
		/// Appends only a tag byte with no payload, and does so even when Enabled is false.
		/// </summary>
		public void Clear() {
			lock (this) {
				_buffer.WriteByte((byte)(DebugPrimitives.Clear));
			}
		}

		/// <summary>
		/// Adds offset to the shape's centre and forwards to the matching primitive; ShapeKind.None
		/// draws nothing and any unlisted kind throws.
		/// </summary>
		public void DrawShape(Shape shape, Vector3D offset, Color color, int durationUs) {
			if (!Enabled) {
				return;
			}
			switch (shape.Kind) {
				case ShapeKind.None:
					break;
				case ShapeKind.Box:
					DrawBoxCentered(shape.Center + offset, shape.Radius, color, durationUs);
					break;
				case ShapeKind.Sphere:
					DrawSphere(shape.Center + offset, shape.Radius, color, durationUs);
					break;
				case ShapeKind.Cylinder:
					DrawCylinder(shape.Center + offset, shape.Radius, color, durationUs);
					break;
				default:
					throw new System.ArgumentOutOfRangeException();
			}
		}

		public unsafe void DrawPoint(Vector3D point, Vector3D pointSize, Color color, int durationUs) {
			if (!Enabled) {
				return;
			}
			lock (this) {
				_buffer.WriteByte((byte)(DebugPrimitives.Point));
				_buffer.WriteBinary(&point, sizeof(Vector3D));
				_buffer.WriteBinary(&pointSize, sizeof(Vector3D));
				_buffer.WriteUInt(color.PackedValue);
				_buffer.WriteInt(durationUs);
			}
		}
	}
}
