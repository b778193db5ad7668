/*
 * Declares how an authentication scheme obtains a token string asynchronously through a
 * caller-supplied HttpClient.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace RaldaNo.WebApiDataProviderClient.Authentication
{
    public interface IAuthProvider
    {
        Task<string> RequestToken(HttpClient client, CancellationToken cancellationToken);
    }
}
