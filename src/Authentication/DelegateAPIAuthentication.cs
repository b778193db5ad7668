/*
 * Implements the token-request contract with a provider that supplies no token; every RequestToken
 * call throws NotSupportedException.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace RaldaNo.WebApiDataProviderClient.Authentication
{
    public class DelegateAPIAuthentication : IAuthProvider
    {
        public Task<string> RequestToken(HttpClient client, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }
    }
}
