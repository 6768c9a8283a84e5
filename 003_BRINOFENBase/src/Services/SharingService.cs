using System.Threading.Tasks;
using Plugin.Share;
using Plugin.Share.Abstractions;

namespace BRINOFEN.Base.Services
{
    public partial class SharingService
    {
    }
}
