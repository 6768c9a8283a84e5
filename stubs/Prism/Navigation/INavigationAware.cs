// Stand-in for Prism.Forms: the navigation callbacks a page or its view model may implement.
// OnNavigatingTo runs on a new page before it is shown, OnNavigatedTo once it is shown (also
// when a page above it is removed), OnNavigatedFrom on the page that stops being the top one.
namespace Prism.Navigation
{
    public interface INavigatingAware
    {
        void OnNavigatingTo(INavigationParameters parameters);
    }

    public interface INavigatedAware
    {
        void OnNavigatedFrom(INavigationParameters parameters);
        void OnNavigatedTo(INavigationParameters parameters);
    }

    public interface INavigationAware : INavigatingAware, INavigatedAware
    {
    }

    // Destroy runs on a page (and its view model) that leaves for good: its Detail or MainPage is
    // replaced, or it is popped.
    public interface IDestructible
    {
        void Destroy();
    }
}
