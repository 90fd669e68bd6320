/*
 * Loads every bone animation and parameter animation asset into two lookup tables keyed by code,
 * and returns entries from them by code. Initialize finds the assets by file extension and hands
 * each parse to the worker. It then waits on the futures in the order the assets were found and
 * registers each result, so both tables are written only on the calling thread. Bone animations
 * read the .bvh file named in the asset's blob through BvhParser. Parameter animations are built
 * straight from their blob, and the nested ParamPath turns sampled keyframes into a value for an
 * animation phase. Initialize must run before any lookup, and running it again clears both tables
 * and rebuilds them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Plukit.Base;
using Dornenor;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Modding;

namespace Dornenor.Gfx {
	public sealed class AnimationDatabase {

		private readonly Dictionary<string, BoneDefinition> _boneDefinitions = new Dictionary<string, BoneDefinition>();
		private readonly Dictionary<string, ParamAnimation> _paramAnimations = new Dictionary<string, ParamAnimation>();

		/// <summary>
		/// Throws KeyNotFoundException naming the code when it is absent, rather than returning
		/// null.
		/// </summary>
		public BoneDefinition GetBoneDefinition(string code) {
			BoneDefinition result;
			if (!_boneDefinitions.TryGetValue(code, out result)) {
				throw new KeyNotFoundException("Unknown BoneDefinition: " + code);
			}
			return result;
		}

		public ParamAnimation GetParamAnimation(string code) {
			ParamAnimation result;
			if (!_paramAnimations.TryGetValue(code, out result)) {
				throw new KeyNotFoundException("Unknown ParamAnimation: " + code);
			}
			return result;
		}

		/// <summary>
		/// This is the non-throwing form of GetParamAnimation: it returns false and leaves
		/// paramAnimation null when the code is unknown.
		/// </summary>
		public bool TryGetParamAnimation(string code, out ParamAnimation paramAnimation) {
			return _paramAnimations.TryGetValue(code, out paramAnimation);
		}

		/// <summary>
		/// All bone definitions are scheduled and collected before any parameter animation is
		/// scheduled.
		/// </summary>
		public void Initialize() {
			_boneDefinitions.Clear();
			_paramAnimations.Clear();

			List<Future<BoneDefinition>> boneTasks = new List<Future<BoneDefinition>>();
			foreach (string entry in GameContext.AssetBundleManager.FindByExtension(".boneanimation")) {
				// entryCapture gives each lambda its own copy of the loop variable. The try/catch
				// runs on the worker and wraps any parse failure in a ContentBuildException that
				// carries the resource name.
				string entryCapture = entry;
				boneTasks.Add(GameContext.Worker.Execute(() => { try {
					return ParseBoneAnimation(entryCapture);
				} catch (Exception e) {
					 throw new ContentBuildException("Exception while processing boneanimation: ", entryCapture, e);
				} }));
			}
			foreach (Future<BoneDefinition> task in boneTasks) {
				// Blocks on this future through the worker before reading its result. A second
				// asset with an already registered code ends initialization with an exception.
				GameContext.Worker.PumpWhileWaiting(task);
				BoneDefinition boneDefinition = task.Result();
				if (_boneDefinitions.ContainsKey(boneDefinition.Code)) {
					throw new Exception("Duplicate bone code found:" + boneDefinition.Code);
				} else {
					_boneDefinitions.Add(boneDefinition.Code, boneDefinition);
				}
			}

			List<Future<ParamAnimation>> paramTasks = new List<Future<ParamAnimation>>();
			foreach (string entry in GameContext.AssetBundleManager.FindByExtension(".paramanimation")) {
				string entryCapture = entry;
				paramTasks.Add(GameContext.Worker.Execute(() => { try { 
					return ParseParamAnimation(entryCapture);
				} catch(Exception e) {
					 throw new ContentBuildException("Exception while processing paramanimation: ", entryCapture, e);
				 } }));
			}
			// This is the same collect-and-register loop as for bones, keyed by
			// ParamAnimation.Code.
			foreach (Future<ParamAnimation> task in paramTasks) {
				GameContext.Worker.PumpWhileWaiting(task);
				ParamAnimation paramAnimation = task.Result();
				if (_paramAnimations.ContainsKey(paramAnimation.Code)) {
					throw new Exception("Duplicate paramanimation code found:" + paramAnimation.Code);
				} else {
					_paramAnimations.Add(paramAnimation.Code, paramAnimation);
				}
			}
		}

		/// <summary>
		/// The blob's "definition" string is the content path of the .bvh file. The blob itself
		/// goes to the parser too, so it can read axismode and zbias, and it is deallocated only
		/// after parsing.
		/// </summary>
		private static BoneDefinition ParseBoneAnimation(string resource) {
			Blob boneDefinitionBlob = BlobResourceLoader.FetchBlob(GameContext.Resources, resource);

			string definition = boneDefinitionBlob.GetString("definition");
			BoneDefinition boneDefinition;
			using (var stream = GameContext.ContentLoader.ReadStream(definition)) {
				boneDefinition = BvhParser.ReadBvhBlob(definition, boneDefinitionBlob, stream);
			}

			Blob.Deallocate(ref boneDefinitionBlob);
			return boneDefinition;
		}

		/// <summary>
		/// The constructor reads the strings and numbers it needs into its own fields, so the blob
		/// can be deallocated right away.
		/// </summary>
		private static ParamAnimation ParseParamAnimation(string resource) {
			Blob paramAnimationBlob = BlobResourceLoader.FetchBlob(GameContext.Resources, resource);
			ParamAnimation paramAnimation = new ParamAnimation(paramAnimationBlob);
			Blob.Deallocate(ref paramAnimationBlob);
			return paramAnimation;
		}

		/// <summary>
		/// Holds parameter curves: each named parameter has a default value and, for each animation
		/// code, a path over the animation phase.
		/// </summary>
		public sealed class ParamAnimation {

			private readonly Dictionary<string, Param> _parameter = new Dictionary<string, Param>();
			private readonly Dictionary<string, Param> _visibilityParameter = new Dictionary<string, Param>();

			/// <summary>
			/// Each key under "parameters" becomes a Param. A code ending in "_visibility" is also
			/// indexed with that text removed, for ReadVisibility; for example "helmet_visibility"
			/// is also stored under "helmet". Two codes that map to the same stripped name make Add
			/// throw.
			/// </summary>
			public ParamAnimation(Blob config) {
				Code = config.GetString("code");

				foreach (KeyValuePair<string, BlobEntry> entry in config.GetBlob("parameters").KeyValueIteratable) {
					var paramBlob = entry.Value.Blob();
					Param param = new Param();
					param.Code = entry.Key;
					param.Default = (float)paramBlob.GetDouble("default");
					_parameter.Add(param.Code, param);
					if (param.Code.EndsWith("_visibility")) {
						var part = param.Code.Replace("_visibility", "");
						_visibilityParameter.Add(part, param);
					}

					foreach (KeyValuePair<string, BlobEntry> e2 in paramBlob.GetBlob("animations").KeyValueIteratable) {
						string animationCode = e2.Key;
						ParamPath paramPath = new ParamPath(e2.Value.Blob());
						param.Params.Add(animationCode, paramPath);
					}
				}
			}

			public string Code { get; private set; }

			/// <summary>
			/// An unknown parameter name throws KeyNotFoundException from the indexer. An animation
			/// with no path for this parameter yields the parameter's default.
			/// </summary>
			public float Read(string parameter, string animation, float animationPhase) {
				Param param = _parameter[parameter];
				ParamPath paramPath;
				if (param.Params.TryGetValue(animation, out paramPath)) {
					return paramPath.Query(animationPhase);
				} else {
					return param.Default;
				}
			}

			/// <summary>
			/// Unlike Read, a part with no visibility parameter returns 1 instead of throwing.
			/// Otherwise it does the same path-or-default lookup.
			/// </summary>
			public float ReadVisibility(string part, string animation, float animationPhase) {
				Param param;
				if (!_visibilityParameter.TryGetValue(part, out param)) {
					return 1f;
				} else {
					ParamPath paramPath;
					if (param.Params.TryGetValue(animation, out paramPath)) {
						return paramPath.Query(animationPhase);
					} else {
						return param.Default;
					}
				}
			}

			private sealed class Param {

				public string Code;
				public float Default;
				public readonly Dictionary<string, ParamPath> Params = new Dictionary<string, ParamPath>();
			}

			/// <summary>
			/// A piecewise-linear curve of (phase key, value) entries. Query relies on the keys
			/// being ascending, in the order they appear in the blob.
			/// </summary>
			private sealed class ParamPath {

				private readonly Entry[] _entries;

				public ParamPath(Blob blob) {
					// A fixed "value" becomes two equal entries at phases 0 and 1, so Query
					// returns that value for every phase.
					if (blob.Contains("value")) {
						float v = (float)blob.GetDouble("value");

						_entries = new Entry[2];
						_entries[0].Key = 0f;
						_entries[0].Value = v;
						_entries[1].Key = 1f;
						_entries[1].Value = v;
					} else {
						float start = (float)blob.GetDouble("start", 0.0);
						float end = (float)blob.GetDouble("end", 1.0);
						// Sample keys are parameter positions written as invariant-culture
						// numbers, normalized to phase by (p - start) / (end - start). For
						// example, start 10, end 20 and sample "15" give key 0.5. The defaults of
						// 0 and 1 leave keys unchanged.
						float duration = end - start;

						List<Entry> entries = new List<Entry>();
						foreach (KeyValuePair<string, BlobEntry> entry in blob.GetBlob("samples").KeyValueIteratable) {
							float parameterValue = float.Parse(entry.Key, CultureInfo.InvariantCulture);
							float factor = (float)entry.Value.GetDouble();

							Entry e;
							e.Key = ((parameterValue - start) / duration);
							e.Value = factor;
							entries.Add(e);
						}

						_entries = entries.ToArray();
					}
				}

				/// <summary>
				/// Finds the first entry whose key exceeds the phase. Before the first key it
				/// returns the first value, between keys it interpolates, and at or past the last
				/// key it returns the last value. For example, entries (0,0), (0.5,1), (1,0) with
				/// phase 0.25 stop at i = 1, and mix (0.25 - 0) / (0.5 - 0) = 0.5 goes to
				/// Interpolation.Linear with the values 0 and 1. A phase equal to a key falls into
				/// the next interval with mix 0.
				/// </summary>
				public float Query(float animationPhase) {
					for (int i = 0; i < _entries.Length; i++) {
						if (_entries[i].Key > animationPhase) {
							// handle start or in between.
							if (i == 0) {
								return _entries[0].Value;
							} else {
								Entry p = _entries[i - 1];
								Entry n = _entries[i];
								float mix = (animationPhase - p.Key) / (n.Key - p.Key);
								return Interpolation.Linear(mix, p.Value, n.Value);
							}
						}
					}
					// handle beyond the end of the list
					return _entries[_entries.Length - 1].Value;
				}

				private struct Entry {
					public float Key;
					public float Value;
				}
			}
		}
	}
}
