using System;
using System.Threading.Tasks;

namespace BRINOFEN.Base.Services.Interfaces
{
    /// <summary>
    /// Records the app's errors; ErrorLog keeps them in the ErrorLog table.
    /// </summary>
    public interface IErrorLog
    {
        Task<string> PostErrorMessage(Repository contentRepository, string exceptionMessage, string stackTrace);

        Task<string> BuildLogFile(Repository contentRepository);

        Task LogError(Exception exception);

        Task LogMessage(string message);

        void PerformStackCleanup();

        void MarkUpToDate();
    }
}
