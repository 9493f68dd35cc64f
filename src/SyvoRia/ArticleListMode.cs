/*
 * Lists article display modes; TitleListing shares Default's value, zero, so the two compare
 * equal.
 */
namespace SyvoRia
{
	public enum ArticleListMode
	{
		Default,
		Magnifier,
		AllExtended,
		TitleListing = Default
    }

}
