/*
 * Holds whether the context is graphical; after MarkGraphical it stays true, since nothing clears
 * it.
 */
namespace Dornenor.Logic
{
	public sealed class GraphicalContextFlag
	{
		private bool _graphical;

		public GraphicalContextFlag(bool graphical)
		{
			this._graphical = graphical;
		}

		public void MarkGraphical()
		{
			this._graphical = true;
		}

		public bool IsGraphical()
		{
			return this._graphical;
		}
	}
}
