using System.Linq;
using BRINOFEN.Base.Models.Content.Learning;

namespace BRINOFEN.Base.Services.UserData
{
    /// <summary>
    /// Saving and deleting the user's records (notes, bookmarks, CPD entries) on the phone; the
    /// sync sends them to the server.
    /// </summary>
    public partial class BaseUserDataManager
    {
        /// <summary>
        /// A new record gets the next free number as its Id (the user-data service takes numeric
        /// ids), then the row is written.
        /// </summary>
        public void SaveUserContent(UserContent userContent)
        {
            if (string.IsNullOrWhiteSpace(userContent.Id))
            {
                var ids = _contentRepository.GetUserContentForUserId(userContent.UserId)
                    .Select(c => int.TryParse(c.Id, out int id) ? id : 0);
                int next = ids.DefaultIfEmpty(0).Max() + 1;
                // Another user's record on this phone may hold the number already.
                while (_contentRepository.GetUserContentForId(next.ToString()) != null)
                {
                    next++;
                }
                userContent.Id = next.ToString();
            }

            _contentRepository.SaveUserContent(userContent);
        }

        /// <summary>Soft delete: the row stays, flagged Deleted, with a new UpdateDate.</summary>
        public bool MarkDeletedUserContent(string userContentId)
        {
            return _contentRepository.MarkDeletedUserContent(userContentId);
        }
    }
}
