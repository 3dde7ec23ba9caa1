// Stand-in for the game's UI page handler: the page switching that the pause menu (PauseMenuHandler) needs; see README.
namespace Zorro.UI
{
    public partial class UIPageHandler
    {
        public UIPage currentPage;

        /// <summary>Shows the page of type T under this handler, hides the current one, and tells the page it was entered.</summary>
        public T TransistionToPage<T>() where T : UIPage
        {
            T page = GetComponentInChildren<T>(true);
            if (page == null) return null;
            if (currentPage != null && currentPage != page) currentPage.gameObject.SetActive(false);
            currentPage = page;
            page.gameObject.SetActive(true);
            page.OnPageEnter();
            return page;
        }
    }

    public partial class UIPage
    {
        /// <summary>Called by the page handler each time it shows this page.</summary>
        protected internal virtual void OnPageEnter() { }
    }
}
