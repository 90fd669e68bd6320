/*
 * Loads one sound's PCM data and pools the playback instances made from it. The constructor does
 * the file work, either parsing a PCM wav stream or decoding an Ogg Vorbis file, and leaves raw
 * samples in an allocator buffer. CompleteLoad must run afterwards to turn those samples into a
 * SoundEffect, and it always hands the buffer back to the allocator. After that, AcquireInstance
 * and ReleaseInstance lend instances out and take them back, and LiveInstances counts how many are
 * currently lent. Dispose tears the pool down and complains if instances are still out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.OggVorbis;
namespace Dornenor.Sound {
	public sealed class Sound {
		private SoundEffect _soundEffect;
		private byte[] _rawAudio;
		private readonly int _rawAudioLength;
		private readonly int _sampleRate;
		private readonly int _channels;
		/// <summary>
		/// The number of instances handed out by AcquireInstance and not yet returned through
		/// ReleaseInstance. The owner checks it before unloading the sound.
		/// </summary>
		public int LiveInstances;
		private bool _isDisposed;
		private readonly string _resource;
		/// <summary>
		/// Stopped instances that were returned and are kept for reuse, so a later acquire avoids
		/// creating a new one.
		/// </summary>
		private readonly Queue<SoundEffectInstance> _instances = new Queue<SoundEffectInstance>();

		public Sound(string resource, string resourceWave, string resourceWaveCompressed, string resourceMusic, SoundFileType fileType) {
			if(resource == null) throw new ArgumentNullException("resource");
			if(resource == "") throw new ArgumentException("resource");
			_resource = resource;
			if(fileType==SoundFileType.Wave) {
				if(GameContext.ContentLoader == null) throw new InvalidOperationException("GameContext.ContentLoader == null");
				// The stream comes from the content allocator and is returned to it in the finally
				// block below, whether parsing succeeds or throws.
				var s = GameContext.ContentLoader.ReadStreamCSR(resourceWave, resourceWaveCompressed);
				try {
					var riffHeader = s.ReadUInt();
					if(riffHeader != 0x46464952U) throw new Exception("Sound resource: " + resource + " is not a valid wav file (riff header wrong)");
					var length = s.ReadUInt();
					// The RIFF size field counts everything after the id and size words, so it
					// must equal the stream length minus their 8 bytes.
					if(length != s.Length - 8) throw new Exception("Sound resource: " + resource + " is not a valid wav file (length wrong)");
					var riffType = s.ReadUInt();
					if(riffType != 0x45564157) throw new Exception("Sound resource: " + resource + " is not a valid wav file (riff type wrong)");
					var formatId = s.ReadUInt();
					if(formatId != 0x20746d66) throw new Exception("Sound resource: " + resource + " is not a valid wav file (fmt type wrong)");
					var subChunkLength = s.ReadInt(); //Should always be 16 for raw PCM data
					// Only the plain 16-byte PCM format chunk is accepted. The data chunk must
					// then follow directly.
					if(subChunkLength != 16) throw new Exception("Sound resource: " + resource + " is not a valid wav file (sub chunk size)");
					var pcmFormatCode = s.ReadInt16(); //Should always be 1 , AKA PCM
					if(pcmFormatCode != 1) throw new Exception("Sound resource: " + resource + " is not a valid wav file (fmt code not pcm)");
					_channels = s.ReadInt16();
					// Only mono or stereo is allowed, because the count is later cast straight to
					// AudioChannels when the SoundEffect is created.
					if(_channels < 1 || _channels > 2) throw new Exception("Sound resource: " + resource + " has an unsupported number of channels: " + _channels);
					_sampleRate = s.ReadInt();
					// The range 1 to 1048576 rejects zero, negative or absurd rates before they
					// reach SoundEffect.
					if(_sampleRate<1 || _sampleRate>1024*1024) throw new Exception("Sound resource: " + resource + " has a suspect sample rate: " + _sampleRate);
					var byteRate = s.ReadInt();
					var blockAlign = s.ReadInt16(); //will be Channels * ((Bits + 7) / 8);
					var bitsPerSample = s.ReadInt16();
					if(subChunkLength == 18) {
						//Extended info
						var extendedInfoLength = s.ReadInt16();
						s.Position += extendedInfoLength;
					}
					//Data Header
					var dataId = s.ReadUInt(); //Should be exactly data
					// Any other chunk here, such as metadata placed before the samples, is
					// rejected rather than skipped.
					if(dataId == 0x61746164) {
						var dataLength = s.ReadInt();
						_rawAudioLength = dataLength;
						// The sample byte count is also kept in _rawAudioLength, and that count is
						// what CompleteLoad passes to SoundEffect.
						_rawAudio = Allocator.ByteAllocator.AllocateDirty(dataLength);
						s.ReadFull(_rawAudio, 0, dataLength);
					} else
						throw new Exception("Sound resource: " + resource + " is not a supported wav file. DataId expected: 0x61746164(data) found: 0x" + dataId.ToString("X8") + " perhaps an unsupported format or metadata included?");
				} finally {
					Allocator.MemoryStreamAllocator.Release(ref s);
				}
			} else if (fileType == SoundFileType.Ogg) {
				if(GameContext.AssetBundleManager == null) throw new InvalidOperationException("GameContext.AssetBundleManager == null");
				try {
					using (var diskFileSream = new OggVorbisFileStream(GameContext.AssetBundleManager.DiskFilePath(resourceMusic))) {
						// The remaining decoded output of the stream is read into memory in one
						// piece, so the buffer holds the whole track as PCM.
						_rawAudioLength=(int)diskFileSream.Remainder();
						_rawAudio = Allocator.ByteAllocator.AllocateDirty(_rawAudioLength);
						diskFileSream.ReadFull(_rawAudio, 0, _rawAudioLength);
						_sampleRate = diskFileSream.Info.Rate;
						_channels = diskFileSream.Info.Channels;
					}
				} catch (Exception e) {
					// Any decoding or file error is rethrown as a plain Exception naming the music
					// resource and the original exception type.
					throw new Exception("Sound resource: " + resourceMusic + " failed to load. error: " + e.GetType().Name + " " + e.Message);
				}
			} else throw new Exception("Unknown filetype: " + fileType);
		}

		/// <summary>
		/// Reuses a pooled instance when one exists and otherwise creates a new one. It returns
		/// null when no SoundEffect exists yet, either because CompleteLoad has not run or because
		/// creation failed there. The live count only rises when an instance is actually returned.
		/// </summary>
		public SoundEffectInstance AcquireInstance() {
			if(_isDisposed) throw new ObjectDisposedException("Sound");
			if(_instances==null) throw new NullReferenceException("_instances");
			SoundEffectInstance r;
			if (_instances.Count > 0) {
				r = _instances.Dequeue();
			} else {
				if(_soundEffect == null) return null;
				r = _soundEffect.CreateInstance();
			}
			LiveInstances++;
			return r;
		}

		/// <summary>
		/// In both branches the caller's reference is set to null, so it cannot keep using the
		/// instance. Only stopped instances go back into the pool; any other state is disposed
		/// instead. The live count must not go below zero, which catches a double release.
		/// </summary>
		public void ReleaseInstance(ref SoundEffectInstance soundEffectInstance) {
			if(_isDisposed) throw new ObjectDisposedException("Sound");
			if(soundEffectInstance.IsDisposed) throw new Exception("soundEffectInstance.IsDisposed");
			LiveInstances--;
			if(LiveInstances<0)	throw new Exception("LiveInstances < 0 " + LiveInstances);
			if (soundEffectInstance.State == SoundState.Stopped) {
				soundEffectInstance.Stop();
				_instances.Enqueue(soundEffectInstance);
				soundEffectInstance = null;
			} else {
				soundEffectInstance.Dispose();
				soundEffectInstance = null;
			}
		}

		public void Dispose() {
			if (LiveInstances != 0) {
				if (Debugger.IsAttached) {
					// Under a debugger this throws before anything is freed. Otherwise the problem
					// is only logged and teardown continues.
					throw new Exception(String.Format("Sound '{0}' disposed yet still {1} live instances", _resource, LiveInstances));
				} else {
					Logger.WriteLine(String.Format("Sound '{0}' disposed yet still {1} live instances", _resource, LiveInstances));
				}
			}
			// Only pooled instances are disposed here. Instances still lent out stay with their
			// holders.
			while (_instances.Count > 0) {
				var e = _instances.Dequeue();
				e.Dispose();
			}

			if (_soundEffect != null)
				_soundEffect.Dispose();
			_soundEffect = null;
			if(_rawAudio != null) 
				Allocator.ByteAllocator.Release(ref _rawAudio);
			_isDisposed = true;
		}

		/// <summary>
		/// Creates the SoundEffect from the buffered samples unless the manager is already errored.
		/// Out-of-memory failures are only logged and leave this sound without an effect while
		/// audio stays enabled. Any other failure disables the whole manager, and a missing audio
		/// device is the one case that is not logged. The raw buffer is released in every case, so
		/// the samples cannot be used again after this call.
		/// </summary>
		public void CompleteLoad() {
			try {
				if (!ClientContext.SoundManager.IsErrored())
					_soundEffect = new SoundEffect(_rawAudio, 0, _rawAudioLength, _sampleRate, (AudioChannels)_channels, 0, 0);
			} catch (Exception e) {
				if(e.Message != null && e.Message.Contains("AL_OUT_OF_MEMORY")) {
					Logger.WriteLine(e.Message);
				} else {
					if (!(e is NoAudioHardwareException))
						Logger.LogException(e);
					ClientContext.SoundManager.Errored();
				}
			}
			Allocator.ByteAllocator.Release(ref _rawAudio);
		}
	}
}
