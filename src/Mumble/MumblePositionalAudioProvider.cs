using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using Plukit.Base;

namespace Dornenor.Mumble {
	/// <summary>
	/// Feeds the local player's position and the camera to a running Mumble client through its
	/// "Link" shared memory, so voice chat is heard from where the speakers stand. Without Mumble
	/// the link does not exist and nothing is written; the link is looked for again every few
	/// seconds, so Mumble may be started after the game.
	/// </summary>
	public sealed class MumblePositionalAudioProvider : IDisposable {
		private const string LinkName = "MumbleLink";
		private const string GameName = "Dornenor";
		private const string Description = "Dornenor positional audio";
		private const uint LinkVersion = 2;
		private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(5);

		// The link is a LinkedMem structure, whose wide strings are two bytes on Windows and
		// four elsewhere.
		private readonly int _wcharSize = Environment.OSVersion.Platform == PlatformID.Win32NT ? 2 : 4;

		private MemoryMappedFile _file;
		private MemoryMappedViewAccessor _view;
		private DateTime _nextAttempt;
		private uint _tick;
		private bool _initialized;
		private string _identity;

		public void Initialize() {
			_initialized = true;
			_nextAttempt = DateTime.MinValue;
			TryOpen();
		}

		/// <summary>
		/// cameraMatrix maps the world to the camera (as CameraController builds it); position is
		/// the player's avatar in the world. Mumble wants left-handed coordinates in metres, so the
		/// Z axis is mirrored.
		/// </summary>
		public void UpdateMumble(Matrix4F cameraMatrix, Vector3D position, string username) {
			if (!_initialized) {
				return;
			}
			if (_view == null && !TryOpen()) {
				return;
			}

			try {
				// The rows of the rotation part are the camera axes; the camera sits at minus the
				// translation taken back through them.
				var right = new Vector3D(cameraMatrix.M11, cameraMatrix.M21, cameraMatrix.M31);
				var up = new Vector3D(cameraMatrix.M12, cameraMatrix.M22, cameraMatrix.M32);
				var back = new Vector3D(cameraMatrix.M13, cameraMatrix.M23, cameraMatrix.M33);
				var camera = new Vector3D(
					-(cameraMatrix.M41 * right.X + cameraMatrix.M42 * up.X + cameraMatrix.M43 * back.X),
					-(cameraMatrix.M41 * right.Y + cameraMatrix.M42 * up.Y + cameraMatrix.M43 * back.Y),
					-(cameraMatrix.M41 * right.Z + cameraMatrix.M42 * up.Z + cameraMatrix.M43 * back.Z));
				var front = new Vector3D(-back.X, -back.Y, -back.Z);

				long offset = 0;
				_view.Write(offset, LinkVersion);
				offset += 4;
				_view.Write(offset, ++_tick);
				offset += 4;
				offset = WriteVector(offset, position);
				offset = WriteVector(offset, front);
				offset = WriteVector(offset, up);
				offset = WriteString(offset, GameName, 256);
				offset = WriteVector(offset, camera);
				offset = WriteVector(offset, front);
				offset = WriteVector(offset, up);

				// Identity and description change rarely; they are written again only when the
				// player's name changes.
				if (username != _identity) {
					_identity = username;
					offset = WriteString(offset, username ?? "", 256);
					var context = Encoding.UTF8.GetBytes(GameName);
					_view.Write(offset, (uint)context.Length);
					offset += 4;
					_view.WriteArray(offset, context, 0, context.Length);
					offset += 256;
					WriteString(offset, Description, 2048);
				}
			} catch (Exception e) {
				// A link that went away (Mumble closed) is dropped and looked for again later.
				Logger.LogException("Mumble link lost", e);
				Close();
			}
		}

		private long WriteVector(long offset, Vector3D value) {
			_view.Write(offset, (float)value.X);
			_view.Write(offset + 4, (float)value.Y);
			_view.Write(offset + 8, (float)-value.Z);
			return offset + 12;
		}

		/// <summary>
		/// Writes a NUL-terminated wide string into a field of the given length in characters;
		/// longer text is cut.
		/// </summary>
		private long WriteString(long offset, string text, int length) {
			var encoding = _wcharSize == 2 ? Encoding.Unicode : Encoding.UTF32;
			var bytes = new byte[length * _wcharSize];
			var count = Math.Min(text.Length, length - 1);
			encoding.GetBytes(text, 0, count, bytes, 0);
			_view.WriteArray(offset, bytes, 0, bytes.Length);
			return offset + bytes.Length;
		}

		private bool TryOpen() {
			var now = DateTime.UtcNow;
			if (now < _nextAttempt) {
				return false;
			}
			_nextAttempt = now + RetryInterval;

			try {
				if (_wcharSize == 2) {
					_file = MemoryMappedFile.OpenExisting(LinkName, MemoryMappedFileRights.ReadWrite);
				} else {
					// Mumble on Linux keeps the link in /dev/shm, named with the user id.
					var path = "/dev/shm/" + LinkName + "." + UserId();
					if (!File.Exists(path)) {
						return false;
					}
					_file = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.ReadWrite);
				}
				_view = _file.CreateViewAccessor(0, 0, MemoryMappedFileAccess.ReadWrite);
				_identity = null;
				Logger.WriteLine("Mumble link found");
				return true;
			} catch (Exception) {
				// No Mumble running.
				Close();
				return false;
			}
		}

		private static string UserId() {
			// The real user id, as /proc reports it for this process.
			foreach (var line in File.ReadAllLines("/proc/self/status")) {
				if (line.StartsWith("Uid:")) {
					var fields = line.Substring(4).Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
					if (fields.Length > 0) {
						return fields[0];
					}
				}
			}
			throw new IOException("No user id");
		}

		private void Close() {
			if (_view != null) {
				_view.Dispose();
				_view = null;
			}
			if (_file != null) {
				_file.Dispose();
				_file = null;
			}
		}

		public void Dispose() {
			Close();
			_initialized = false;
		}
	}
}
