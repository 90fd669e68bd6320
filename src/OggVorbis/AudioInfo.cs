namespace Dornenor.OggVorbis {
	/// <summary>
	/// Format of a decoded stream: samples per second and channel count.
	/// </summary>
	public sealed class AudioInfo {
		public readonly int Rate;
		public readonly int Channels;

		public AudioInfo(int rate, int channels) {
			Rate = rate;
			Channels = channels;
		}
	}
}
