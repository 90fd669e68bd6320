/*
 * Exposes the test biome under its kind code; Load builds one TestBiome, and every Create returns
 * that same instance.
 */
namespace Dornenor.WorldGen.Biomes
{
	public sealed class TestBiomeBuilder : IBiomeBuilder
	{
		private TestBiome _cachedBiome;

		public static string KindCode()
		{
			return "dornenor.biome.TestBiome";
		}

		public string Kind()
		{
			return KindCode();
		}

		public void Load()
		{
			_cachedBiome = new TestBiome();
		}

		public Biome Create()
		{
			return _cachedBiome;
		}

		public void Dispose()
		{
		}
	}
}
