/*
 * Contract for an entry with an editable icon and display name that can be navigated to.
 */
namespace Flasher.UI.Avalon.ViewModels
{
    public interface INavigationViewModel
    {
        string Icon { get; set; }
        string DisplayName { get; set; }
        public void Navigate();
    }
}
