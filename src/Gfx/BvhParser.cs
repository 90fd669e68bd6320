/*
 * Parses a BVH motion-capture file into a BoneDefinition. ReadBvhBlob first splits the stream into
 * normalized lines held in a queue. ReadRootBone, ReadJointBone and ReadEndBone then consume the
 * HIERARCHY section recursively, sharing the slotIndex and boneIndex counters through ref
 * parameters. Finally the MOTION section yields one BoneState per frame, sized by the slot count.
 * Settings such as axismode and zbias come from the asset's blob, not from the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Plukit.Base;

namespace Dornenor.Gfx {

	public sealed class BvhParser {

		/// <summary>
		/// axismode must name an AxisMode member exactly, since the match is case-sensitive.
		/// </summary>
		public static unsafe BoneDefinition ReadBvhBlob(string bvhFile, Blob config, MemoryStream input) {
			AxisMode axisMode;
			if (!Enum.TryParse(config.GetString("axismode"), out axisMode)) {
				throw new Exception("Unrecognized axismode");
			}

			// Consume input into lines
			Queue<byte[]> lines = new Queue<byte[]>();

			byte[] line = new byte[4096];
			int lineIndex = 0;

			int k = 0;
			// Reads from the stream's current position straight out of its underlying buffer
			// through a fixed pointer, so the stream must allow GetBuffer.
			long start = input.Seek(0, SeekOrigin.Current);
			long length = input.Length - start;
			fixed (byte* t = &input.GetBuffer()[start]) {
				while (k < length) {
					// Each line is normalized: \r is dropped, tabs become spaces, and leading or
					// repeated spaces are removed. Blank lines are skipped, and a line whose first
					// non-space character is ';' is discarded as a comment. A line may not exceed
					// the 4096-byte buffer.
					bool skipSequential = true;
					bool emptyLine = true;
					while (k < length) {
						byte c = t[k++];
						if (c == '\n') {
							if (emptyLine) {
								continue;
							}
							break;
						}
						if (c == '\r') {
							continue;
						}
						if (c == '\t') {
							c = (byte)' ';
						}
						if (c == ' ') {
							if (skipSequential) {
								continue;
							}
							skipSequential = true;
							if (emptyLine) {
								continue;
							}
						}
						skipSequential = false;

						if (c == ';' && emptyLine) {
							while (k < length) {
								c = t[k++];
								if (c == '\n') {
									break;
								}
							}
							skipSequential = true;
							continue;
						}

						if (lineIndex >= line.Length)  {
							throw new Exception("line too long.");
						}
						emptyLine = false;
						line[lineIndex++] = c;
					}
					// Reaching the end of input with nothing collected ends the split.
					if (emptyLine) {
						break;
					}

					byte[] l = new byte[lineIndex];
					Array.Copy(line, l, lineIndex);
					lines.Enqueue(l);
					lineIndex = 0;
				}				
			}

			if (Encoding.UTF8.GetString(lines.Dequeue()) != "HIERARCHY") {
				throw new Exception(".bvh format not recognized");
			}

			int slotIndex = 0;
			int boneIndex = 0;

			BoneConfiguration rootBone = ReadRootBone(lines, axisMode, ref slotIndex, ref boneIndex);

			if (Encoding.UTF8.GetString(lines.Dequeue()) != "MOTION") {
				throw new Exception("Expected MOTION section");
			}

			string[] t2 = Encoding.UTF8.GetString(lines.Dequeue()).Split(' ');
			if (t2.Length != 2) {
				throw new Exception("failed to parse FRAMES directive");
			} 
			if (t2[0] != "Frames:") {
				throw new Exception("failed to parse FRAMES directive 2");
			}

			int numberOfFrames = int.Parse(t2[1], CultureInfo.InvariantCulture);

			t2 = Encoding.UTF8.GetString(lines.Dequeue()).Split(' ');
            if (t2.Length != 3) {
				throw new Exception("failed to parse FRAMETIME directive");
			} 
			if (t2[0] != "Frame" || t2[1] != "Time:") {
				throw new Exception("failed to parse FRAMETIME directive 2");
			}

			float frameTime = float.Parse(t2[2], CultureInfo.InvariantCulture);

			List<BoneState> boneStates = new List<BoneState>();
			// BoneState requires each frame line to hold exactly slotIndex * 3 numbers. Any line
			// left after the declared frame count is rejected.
			for (int i = 0; i < numberOfFrames; i++) {
				boneStates.Add(new BoneState(slotIndex, lines.Dequeue()));
			}
			if (lines.Count > 0) {
				throw new Exception("Trailing lines in bvh file");
			}

			if (config.Contains("zbias")) {
				rootBone.ReadZBias(config.GetBlob("zbias"));
			}

			rootBone.BuildConfigurations();

			return new BoneDefinition(config, rootBone, boneStates, frameTime);
		}
		

		/// <summary>
		/// The root line must be exactly "ROOT" and one name, so a name containing a space is
		/// rejected.
		/// </summary>
		private static BoneConfiguration ReadRootBone(Queue<byte[]> lines, AxisMode axisMode, ref int slotIndex, ref int boneIndex) {
			string[] t = Encoding.UTF8.GetString(lines.Dequeue()).Split(' ');
			if (t.Length != 2) {
				throw new Exception("1");
			} else if (t[0] != "ROOT") {
				throw new Exception("2");
			}

			string name = t[1];
			return ReadJointBone(name, lines, axisMode, 0, ref slotIndex, ref boneIndex);
		}

		private static BoneConfiguration ReadJointBone(string name, Queue<byte[]> lines, AxisMode axisMode, int zbias, ref int slotIndex, ref int boneIndex) {
			if (Encoding.UTF8.GetString(lines.Dequeue()) != "{") {
				throw new Exception("3");
			}

			string[] t = Encoding.UTF8.GetString(lines.Dequeue()).Split(' ');
			if (t[0] != "OFFSET") {
				throw new Exception("4");
			}
			Vector3F offset = new Vector3F(float.Parse(t[1], CultureInfo.InvariantCulture), float.Parse(t[2], CultureInfo.InvariantCulture), float.Parse(t[3], CultureInfo.InvariantCulture));

			// Each channel triple uses one Vector3F slot, and -1 marks a slot the bone does not
			// use. A 6-channel bone takes a position slot and then a rotation slot, while a
			// 3-channel bone takes only a rotation slot. For example, a 6-channel root with two
			// 3-channel joints uses 4 slots, so each frame has 12 numbers. Only these exact
			// channel lines are accepted, with rotation order XYZ or ZXY.
			int dataIndex = -1;
			int rotateIndex = -1;
			RotationMode rotationMode = RotationMode.XYZ;
			
			switch (Encoding.UTF8.GetString(lines.Dequeue())) {
			case "CHANNELS 6 Xposition Yposition Zposition Xrotation Yrotation Zrotation":
				dataIndex = slotIndex++;
				rotateIndex = slotIndex++;
				break;
			case "CHANNELS 3 Xrotation Yrotation Zrotation":
				rotateIndex = slotIndex++;
				break;
			case "CHANNELS 6 Xposition Yposition Zposition Zrotation Xrotation Yrotation":
				dataIndex = slotIndex++;
				rotateIndex = slotIndex++;
				rotationMode = RotationMode.ZXY;
				break;
			case "CHANNELS 3 Zrotation Xrotation Yrotation":
				rotateIndex = slotIndex++;
				rotationMode = RotationMode.ZXY;
				break;
			case "CHANNELS 0":
				break;
			default:
				throw new Exception("Unsupposed CHANNELS format");
			}

			// Bone indices are handed out depth-first in file order. zbias is the nesting depth, 0
			// for the root.
			BoneConfiguration bone = new BoneConfiguration(name, offset, dataIndex, rotateIndex, boneIndex++, rotationMode, axisMode, zbias);

			// read child bones.
			while (true) {
				// Children are read until the closing brace. End Site entries also become bones,
				// using a bone index but no slot.
				if (Encoding.UTF8.GetString(lines.Peek()) == "}") {
					lines.Dequeue();
					break;
				} else if (Encoding.UTF8.GetString(lines.Peek()) == "End Site") {
					// end bone, don't care for it in terms of animation.
					bone.AddChild(ReadEndBone(lines, axisMode, zbias + 1, ref boneIndex));
				} else {
					string[] t2 = Encoding.UTF8.GetString(lines.Dequeue()).Split(' ');
					if (t2[0] != "JOINT") {
						throw new Exception("Expected JOINT");
					}
					string name2 = t2[1];
					bone.AddChild(ReadJointBone(name2, lines, axisMode, zbias + 1, ref slotIndex, ref boneIndex));
				}
			}

			return bone;
		}

		private static BoneConfiguration ReadEndBone(Queue<byte[]> lines, AxisMode axisMode, int zbias, ref int boneIndex) {
			if (Encoding.UTF8.GetString(lines.Dequeue()) != "End Site") {
				throw new Exception("5");
			}
			if (Encoding.UTF8.GetString(lines.Dequeue()) != "{") {
				throw new Exception("6");
			}

			string[] t = Encoding.UTF8.GetString(lines.Dequeue()).Split(' ');
			if (t[0] != "OFFSET") {
				throw new Exception("7");
			}
			Vector3F offset = new Vector3F(float.Parse(t[1], CultureInfo.InvariantCulture), float.Parse(t[2], CultureInfo.InvariantCulture), float.Parse(t[3], CultureInfo.InvariantCulture));

			if (Encoding.UTF8.GetString(lines.Dequeue()) != "}") {
				throw new Exception("8");
			}

			// End sites have no name and no channels, and always use XYZ mode.
			return new BoneConfiguration(null, offset, -1, -1, boneIndex++, RotationMode.XYZ, axisMode, zbias);
		}
	}
}
