namespace BRINOFEN.Base.Services.Services
{
    /// <summary>
    /// The articles of the local content database, looked up by id.
    /// </summary>
    public class MXArticleRepository : Repository
    {
        public Models.ArticleHtml GetArticleById(string articleId)
        {
            return GetArticleHtml(articleId);
        }
    }
}
