/*
 * Plays back a camera path of keyframes over time and persists it. StartPlayback sets the start
 * step, the steps per keyframe interval and looping, and AddKeyframe appends points. ReadCamera
 * turns a timestep into a smoothed position, heading, field of view and shoulder factor by
 * averaging interpolated samples around the current point on the path. Store and Restore map the
 * state to a blob, and Save and Load wrap them in a local JSON file. Stop zeroes the duration,
 * after which ReadCamera and Active report nothing.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Player {
	internal sealed class CinematicCamera {
		private readonly List<CinematicCameraData> _keyFrames = new List<CinematicCameraData>();

		private Timestep _startStep;
		/// <summary>
		/// Steps spent per keyframe interval. Zero means there is no playback.
		/// </summary>
		private long _duration;
		private bool _loop;
		/// <summary>
		/// When set, ReadCamera keeps producing a pose after playback is marked finished instead of
		/// returning false.
		/// </summary>
		private bool _sticky;

		public bool Finished {
			get;
			private set;
		}

		public void Store(Blob config) {
			config.SetLong("startStep", _startStep.Step);
			config.SetLong("duration", _duration);
			var keyFrames = config.FetchBlob("keyFrames");
			// Keyframes are stored under the keys "0", "1", and so on, with the count kept
			// separately so Restore knows how many to read.
			config.SetLong("keyFramesCount", _keyFrames.Count);
			var j = 0;
			foreach (var k in _keyFrames) {
				k.Store(keyFrames.FetchBlob(IntegerStrings.ToString(j++)));
			}
			config.SetBool("loop", _loop);
			config.SetBool("sticky", _sticky);
			config.SetBool("finished", Finished);
		}

		public void SetSticky(bool val) {
			this._sticky = val;
		}

		public void Restore(Blob config) {
			_startStep = new Timestep(config.GetLong("startStep"));
			_duration = config.GetLong("duration");
			var keyFrames = config.FetchBlob("keyFrames");
			var s = config.GetLong("keyFramesCount");
			// Existing keyframe objects are reused: surplus ones are dropped from the end, missing
			// ones are appended, and then each one is restored in place.
			while (s < _keyFrames.Count) {
				_keyFrames.RemoveAt(_keyFrames.Count - 1);
			}
			for (var j = 0; j < s; j++) {
				if (!(_keyFrames.Count > j)) {
					_keyFrames.Add(new CinematicCameraData());
				}
				_keyFrames[j].Restore(keyFrames.FetchBlob(IntegerStrings.ToString(j)));
			}
			_loop = config.GetBool("loop", false);
			_sticky = config.GetBool("sticky", false);
			Finished = config.GetBool("finished", false);
		}

		public void StartPlayback(long durationMicros, Timestep step, bool loop) {
			// Playback is scheduled to begin 1,000,000 steps after the given step.
			_startStep = step + 1000000;
			_duration = durationMicros;
			_loop = loop;
		}

		public void AddKeyframe(Vector3D position, Heading heading, float fieldOfView, float zoom) {
			_keyFrames.Add(new CinematicCameraData(position, heading, fieldOfView, zoom));
		}

		public bool ReadCamera(Timestep step, out Vector3D position, out Heading heading, out float fieldOfView, out float shoulderFactor) {
			position = Vector3D.Zero;
			heading = Heading.Zero;
			fieldOfView = 0f;
			shoulderFactor = 0f;

			if (_duration == 0) {
				return false;
			}

			var i = _keyFrames.Count;
			if (i == 0) {
				return false;
			}
			var curKeyIndex = _keyFrames.Count - 1;

			// The offset is measured in keyframe intervals. With a duration of 2,000,000 and a
			// step 3,000,000 past the start, it is 1.5, which is halfway between keyframes 1 and
			// 2.
			var timeOffset = (double)(step.Step - _startStep.Step) / _duration;
			// Non-looping playback ends once the offset reaches the keyframe count. Sticky
			// playback marks Finished but still computes a pose, which past the end is the clamped
			// last keyframe.
			if (timeOffset < -1 || (!_loop && timeOffset >= i)) {
				Finished = true;
				if (!_sticky) {
					return false;
				}
			}

			var positionSum = Vector3D.Zero;
			var headingSum = Vector2D.Zero;
			var firstHeading = Heading.Zero;
			var hasFirstHeading = false;
			double fovSum = 0;
			double shoulderFactorSum = 0;
			var sampleCount = 0;

			// Box-filters the path by interpolating and averaging 101 samples spaced 1/200 of an
			// interval apart. The samples cover offsets from 0.25 before to 0.25 after the current
			// one.
			for (var j = -50; j <= 50; ++j) {
				sampleCount++;
				var keyIndex = timeOffset + j / 200.0;
				int prevFrameIndex;
				int nextFrameIndex;

				// Offsets before the start clamp to the first keyframe.
				if (keyIndex < 0) {
					keyIndex = 0;
				}

				var totalKeyIndex = (int)keyIndex;
				var timeDiff = keyIndex - totalKeyIndex;

				if (_loop) {
					if (i == 0) {
						prevFrameIndex = 0;
						nextFrameIndex = 0;
					} else {
						// Looping wraps the next index: with 3 keyframes at offset 2.5, prev is 2
						// and next is 0.
						prevFrameIndex = ((int)keyIndex % i).Clamp(0, curKeyIndex);
						nextFrameIndex = (((int)keyIndex + 1) % i).Clamp(0, curKeyIndex);
					}
				} else {
					// Without looping, both indices clamp to the last keyframe, so the pose holds
					// there past the end.
					prevFrameIndex = ((int)keyIndex).Clamp(0, curKeyIndex);
					nextFrameIndex = (((int)keyIndex) + 1).Clamp(0, curKeyIndex);
				}

				var pos = Vector3D.Lerp(_keyFrames[prevFrameIndex].Position, _keyFrames[nextFrameIndex].Position, timeDiff);
				positionSum.X += pos.X;
				positionSum.Y += pos.Y;
				positionSum.Z += pos.Z;

				var head = Heading.Lerp(_keyFrames[prevFrameIndex].Heading, _keyFrames[nextFrameIndex].Heading, (float)timeDiff);
				if (!hasFirstHeading) {
					firstHeading = head;
					hasFirstHeading = true;
				}
				// Headings are summed as differences from the first sample, and the mean
				// difference is added back to that heading afterwards.
				head -= firstHeading;
				headingSum += new Vector2D(head.X, head.Y);

				fovSum += MathHelper.Lerp(_keyFrames[prevFrameIndex].FieldOfView, _keyFrames[nextFrameIndex].FieldOfView, (float)timeDiff);
				shoulderFactorSum += MathHelper.Lerp(_keyFrames[prevFrameIndex].ShoulderFactor, _keyFrames[nextFrameIndex].ShoulderFactor, (float)timeDiff);
			}

			positionSum *= 1.0 / sampleCount;
			headingSum *= 1.0 / sampleCount;
			fovSum *= 1.0 / sampleCount;
			shoulderFactorSum *= 1.0 / sampleCount;

			position = positionSum;
			heading = new Heading(firstHeading.X + (float)headingSum.X, firstHeading.Y + (float)headingSum.Y);
			fieldOfView = (float)fovSum;
			shoulderFactor = (float)shoulderFactorSum;
			return true;
		}

		public bool Active(Timestep step) {
			if (_duration == 0) {
				return false;
			}

			var i = _keyFrames.Count - 1;
			var j = (double)(step.Step - _startStep.Step) / _duration;
			// Uses the same range as ReadCamera. Looping stays active from offset -1 onward;
			// otherwise it is active only while the offset is in [-1, keyframe count).
			return _loop ? j >= -1 : !(j < -1 || j >= i + 1);
		}

		public void Save(string filename) {
			using (var stream = new MemoryStream()) {
				var blob = BlobAllocator.Blob(true);
				Store(blob);
				blob.SaveJsonStream(stream);
				stream.Seek(0, SeekOrigin.Begin);
				// Saving appends ".camera" to the given name.
				GameContext.ContentLoader.WriteLocalStream(filename + ".camera", stream);
			}
		}

		public bool Load(string filename) {
			// The name is used as given. If no local stream is found, the method returns false
			// without changing any state.
			using (var stream = GameContext.ContentLoader.ReadLocalStream(filename, false)) {
				if (stream == null) {
					return false;
				}
				var blob = BlobAllocator.Blob(true);
				blob.LoadJsonStream(stream);
				Restore(blob);
			}
			return true;
		}

		public void Stop() {
			_duration = 0;
		}
	}
}
