// Stand-in for the game's UI page handler: the page switching that the pause menu (PauseMenuHandler) needs; see README.
namespace Zorro.UI
{
    public partial class UIPageHandler
    {
        public UIPage currentPage;

        /// <summary>Shows the page of type T under this handler and hides the current one.</summary>
        public T TransistionToPage<T>() where T : UIPage
        {
            T page = GetComponentInChildren<T>(true);
            if (page == null) return null;
            if (currentPage != null && currentPage != page) currentPage.gameObject.SetActive(false);
            currentPage = page;
            page.gameObject.SetActive(true);
            return page;
        }
    }
}
