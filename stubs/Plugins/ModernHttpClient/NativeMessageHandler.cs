// Stand-in for ModernHttpClient: the app builds its HttpClients on NativeMessageHandler; here it is
// the ordinary .NET handler.
using System.Net.Http;

namespace ModernHttpClient
{
    public class NativeMessageHandler : HttpClientHandler
    {
    }
}
