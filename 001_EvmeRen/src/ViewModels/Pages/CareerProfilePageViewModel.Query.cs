/*
 * Records whether the view model has already been disposed.
 */
namespace EvmeRen.ViewModels.Pages
{
    public sealed partial class CareerProfilePageViewModel
    {
        private bool _disposed;
    }
}
