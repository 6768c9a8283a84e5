namespace BRINOFEN.Base
{
    /// <summary>
    /// The repository that views without a view model (content nodes) read from.
    /// </summary>
    public static class MXRepo
    {
        static Repository _repository;

        public static Repository Repository => _repository ?? (_repository = new Repository());
    }
}
