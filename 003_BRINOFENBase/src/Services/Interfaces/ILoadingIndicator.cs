namespace BRINOFEN.Base.Services.Interfaces
{
    /// <summary>
    /// A platform's busy indicator, shown while a page waits on the network.
    /// </summary>
    public interface ILoadingIndicator
    {
        void Show();

        void Dismiss();
    }
}
