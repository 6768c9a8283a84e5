using BRINOFEN.Base.Models;
using Prism.Mvvm;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace BRINOFEN.Base.ViewModels
{
    /// <summary>
    /// Carrega o conteudo do carousel
    /// </summary>
    public partial class CarouselContentViewModel : BindableBase
    {
        /// <summary>
        /// Inicia o Carousel com os conteudos definidos
        /// </summary>
        /// <returns></returns>
        public async Task InitialiseCarouselAsync()
        {
            ObservableCollection<NodeBase> pages = new ObservableCollection<NodeBase>();

            // Every one of the 500 pages is a new ArticleHtml with the same Id "6".
            for (int i = 0; i < 500; i++)
            {
                ArticleHtml article = new ArticleHtml
                {
                    Id = "6"
                };

                pages.Add(article);
            }

            // Pages is replaced only after the list is complete, so the bound view sees a single
            // assignment.
            Pages = pages;
        }
    }
}
