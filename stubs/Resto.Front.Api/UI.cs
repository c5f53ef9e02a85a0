// Stand-in for the front's plug-in API: the cashier's screen as a plug-in sees it.
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowErrorPopup(string message);
        void ShowOkPopup(string title, string message);
        IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings, string initialText, string initialBarcode);
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class ViewManagerExtensions
    {
        /// <summary>
        /// An OK popup whose button reads buttonText; the caption joins the title line.
        /// </summary>
        public static void ShowOkPopup(this IViewManager viewManager, string title, string message, string buttonText)
        {
            viewManager.ShowOkPopup($"{title} [{buttonText}]", message);
        }
    }
}
