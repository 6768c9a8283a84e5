using System;
using Xamarin.Forms;

namespace BRINOFEN.Base.Infrastructure
{
    /// <summary>
    /// App-wide information shared by the pages and widgets (one instance for the app).
    /// Publication colours: the application resources pair NodeId_N (a publication folder's id)
    /// with ColorForNode_N; any other node takes ColorForDefaultNode.
    /// </summary>
    public class MXGlobalInfo
    {
        const int PublicationColorCount = 8;

        static readonly Lazy<MXGlobalInfo> _instance = new Lazy<MXGlobalInfo>(() => new MXGlobalInfo());

        readonly Lazy<Repository> _repository = new Lazy<Repository>(() => new Repository());

        MXGlobalInfo()
        {
        }

        public static MXGlobalInfo GetInstance() => _instance.Value;

        /// <summary>
        /// The colour of the publication the node belongs to. With <paramref name="useParentFolder"/>
        /// the node's parent folder, when it has one, is the one looked up.
        /// </summary>
        public Color GetColorForNodeId(string nodeId, bool useParentFolder = true)
        {
            if (useParentFolder && !string.IsNullOrEmpty(nodeId))
            {
                var parent = _repository.Value.GetParentFolderForNodeId(nodeId);
                if (parent != null)
                {
                    nodeId = parent.Id;
                }
            }

            for (int n = 0; n < PublicationColorCount; n++)
            {
                var publicationId = Resource<string>("NodeId_" + n);
                if (!string.IsNullOrEmpty(publicationId) && string.Equals(publicationId, nodeId, StringComparison.OrdinalIgnoreCase))
                {
                    return Resource<Color>("ColorForNode_" + n);
                }
            }

            return DefaultColor;
        }

        /// <summary>
        /// The colour of the publication folder with this name (a menu group shows a publication by
        /// its name).
        /// </summary>
        public Color GetHEXColorForNodeName(string nodeName)
        {
            for (int n = 0; n < PublicationColorCount; n++)
            {
                var publicationId = Resource<string>("NodeId_" + n);
                if (string.IsNullOrEmpty(publicationId))
                {
                    continue;
                }

                var folder = _repository.Value.GetFolder(publicationId.ToLower());
                if (folder != null && string.Equals(folder.Name, nodeName, StringComparison.OrdinalIgnoreCase))
                {
                    return Resource<Color>("ColorForNode_" + n);
                }
            }

            return DefaultColor;
        }

        /// <summary>
        /// The columns of a collection widget's list: issue covers sit two across on a phone and
        /// four on a larger screen, other cells one and three; never more columns than items.
        /// </summary>
        public int CalculateCollectionViewColumns(int itemsCount, string cellType)
        {
            bool phone = Device.Idiom == TargetIdiom.Phone;
            int columns = cellType == "Issue" ? (phone ? 2 : 4) : (phone ? 1 : 3);
            return Math.Max(1, Math.Min(columns, itemsCount));
        }

        /// <summary>
        /// The height of one cell of a collection widget: its cover (the column's width times the
        /// image aspect) and the text area under it (CollectionViewTextAreaHeight).
        /// </summary>
        public float CalculateSingleItemHeight(int columnCount, string cellType, float imageAspect)
        {
            var screenWidth = DependencyService.Get<Models.Interfaces.IDeviceInfo>()?.ScreenWidth ?? 0;
            float cellWidth = (float)screenWidth / Math.Max(1, columnCount);
            return cellWidth * imageAspect + Resource<int>("CollectionViewTextAreaHeight");
        }

        static Color DefaultColor => Resource<Color>("ColorForDefaultNode");

        static T Resource<T>(string key)
        {
            return Application.Current.Resources.TryGetValue(key, out var value) && value is T typed ? typed : default(T);
        }
    }
}
