/*
 * Lets a view capture, rerun or clear its search, optionally resetting its page.
 */
namespace AdvancedMediaGallery.Views;

public interface ISearchRefreshable
{
	void CaptureSearchState();

	void RefreshSearch(bool resetPage);

	void ClearSearch();
}
