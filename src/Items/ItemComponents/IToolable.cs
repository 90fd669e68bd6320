/*
 * Item component interface exposing a tool code, a verb translation code and the strength
 * required.
 */
namespace Dornenor.Items.ItemComponents {
	public interface IToolable {
		string ToolCode();
		string VerbTranslationCode();
		int StrengthRequired();
	}
}
