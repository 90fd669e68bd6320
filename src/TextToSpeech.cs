/*
 * Turns text into a queue of timed voice samples, one per emitted character. TextToSpeechDatabase
 * loads each .voice asset into a Voice keyed by its code. A Voice maps single characters to
 * Letters, and each Letter holds one or more Samples. Prepare walks the text, picks a sample for
 * each character and enqueues it with a start time derived from sample lengths and overlaps.
 */
#region

using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Audio;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Sound;

#endregion

namespace Dornenor {
	/* Called TTS for backwards reasons, this is a basic character to speech sound producer :) */
	public class TextToSpeechDatabase {
		readonly Dictionary<string, Voice> _voices = new Dictionary<string, Voice>();

		public void Initialize() {
			IEnumerable<string> assets = GameContext.AssetBundleManager.FindByExtension(".voice");
			foreach(string asset in assets) {
				Blob blob = BlobResourceLoader.FetchBlob(GameContext.Resources, asset);
				string code = blob.GetString("code");
				// A second .voice asset with the same code stops initialization with an exception.
				if(_voices.ContainsKey(code)) {
					throw new Exception("Duplicate TTSVoice .voice file found for code:" + code);
				}
				_voices.Add(code, new Voice(code, blob));
				Blob.Deallocate(ref blob);
			}
		}

		public void Dispose() {
			Cleanup();
		}

		private void Cleanup() {
			_voices.Clear();
		}

		public void Prepare(string voice, string text, Queue<SampleEntry> bits) {
			// An unknown voice code throws from the dictionary indexer.
			_voices[voice].Prepare(text, bits);
		}
	}

	class Voice {
		readonly Dictionary<string, Letter> _letters = new Dictionary<string, Letter>();

		public Voice(string code, Blob config) {
			Blob letters = config.GetBlob("letters");
			foreach(KeyValuePair<string, BlobEntry> entry in letters.KeyValueIteratable) {
				_letters.Add(entry.Key, new Letter(entry.Value.List()));
			}
		}

		public void Prepare(string text, Queue<SampleEntry> bits) {
			// SampleEntry is a struct, so each Enqueue stores a copy holding that sample's values.
			SampleEntry ret = new SampleEntry();
			Letter previousLetter = null;
			int letterRepeat = 0;
			int timecode = 0;
			int overlap = 0;
			Sample last = null;

			for(int i = 0; i < text.Length; i++) {
				string character = text.Substring(i, 1);
				Letter letter;

				// A character with no samples falls back to a space. If a space has none either,
				// letter stays null and last keeps the previous sample.
				while(true) {
					if(_letters.TryGetValue(character, out letter)) {
						Sample sample = letter.RandomPick(last);
						last = sample;
					}
					if(letter != null) {
						break;
					}
					if(character == " ") {
						break;
					}
					character = " ";
				}

				// The same letter is emitted at most twice in a row, so for "aaaa" only the first
				// two characters produce samples. A random pick still happens for the skipped
				// ones.
				if(letter == previousLetter && letterRepeat >= 2) {
					continue;
				}
				if(letter != previousLetter) {
					letterRepeat = 0;
				}
				letterRepeat++;

				previousLetter = letter;
				if(last == null || string.IsNullOrEmpty(last.File)) {
					continue;
				}
				ret.Resource = last.File;
				ret.Timecode = timecode;
				AudioEmitter emitter =
						GameContext.SoundDatabase.GetAudioEmitter("dornenor.audioEmitter.Default", out double maxHearingDistance);
				ret.SoundDefinition = new SoundDefinition(ret.Resource, ret.Resource, 1.0f, Vector2F.Zero, Vector2F.Zero, null,
						emitter, maxHearingDistance, false, SoundFileType.Wave, 0);

				// Each sample starts where the previous one ended, minus the larger of the
				// previous end overlap and this start overlap. Example: a sample with Length 100
				// and StartOverlap 10 starting at 0 moves timecode to 90. If its EndOverlap is 20,
				// a next sample with Length 80 and StartOverlap 5 moves it to 150.
				timecode += last.Length - Math.Max(overlap, last.StartOverlap);
				overlap = last.EndOverlap;
				bits.Enqueue(ret);
			}
		}
	}

	class Letter {
		private readonly List<Sample> _samples = new List<Sample>();

		public Letter(List<BlobEntry> list) {
			foreach(BlobEntry entry in list) {
				_samples.Add(new Sample(entry.Blob()));
			}
		}

		/// <summary>
		/// Makes up to five random picks to avoid repeating skip, then falls back to the first
		/// sample. A single-sample letter always returns that sample, and a letter with no samples
		/// throws.
		/// </summary>
		public Sample RandomPick(Sample skip) {
			if(_samples.Count > 1) {
				for(int i = 0; i < 5; i++) {
					Sample ret = GameContext.RandomSource.Pick(_samples);
					if(ret != skip) {
						return ret;
					}
				}
			}
			return _samples[0];
		}
	}

	class Sample {
		public string File;
		public int StartOverlap;
		public int EndOverlap;
		public int Length;

		public Sample(Blob blob) {
			File = blob.GetString("file");
			StartOverlap = (int)blob.GetLong("in", 0);
			EndOverlap = (int)blob.GetLong("out", 0);
			Length = (int)blob.GetLong("length");

			// Construction fails unless the file exists under one of four names: the sound or
			// music extension, each with or without .csr.
			if(!GameContext.AssetBundleManager.ContainsResource(File + Constants.SoundExtension))
				if(!GameContext.AssetBundleManager.ContainsResource(File + Constants.MusicExtension))
					if(!GameContext.AssetBundleManager.ContainsResource(File + Constants.SoundExtension + ".csr"))
						if(!GameContext.AssetBundleManager.ContainsResource(File + Constants.MusicExtension + ".csr"))
							throw new Exception("Missing asset for tts: " + File);
		}
	}
}
