/*
 * Keeps one process-wide registry of named ApiClientDataProvider instances, reached through a
 * lazily created singleton. GetOrRegister returns an existing provider by name, or, under a static
 * lock, checks again, builds one with the given concurrency limit, lets the caller configure it,
 * sets a connection lease on its service URL's service point, and stores it. Unregister by
 * instance, Unregister by name and the static UnregisterAll remove entries under the same lock and
 * dispose every provider they remove, so a provider must not be used after it leaves the registry.
 * The static constructor sets the DNS refresh timeout before the first instance exists.
 */
namespace RaldaNo.WebApiDataProviderClient
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Reflection;
    using RaldaNo.Logger;

    public class ApiClientManager
    {
        /// <summary>
        /// Serializes registration and removal, and is shared by the instance methods and the
        /// static UnregisterAll.
        /// </summary>
        private static readonly object m_RegisterLocker = new object();
        /// <summary>
        /// UnregisterAll checks IsValueCreated on this Lazy, so clearing never creates the instance
        /// just to find it empty.
        /// </summary>
        private static readonly Lazy<ApiClientManager> m_LazyInstance = new Lazy<ApiClientManager>(() => new ApiClientManager());
        public static ApiClientManager Instance => m_LazyInstance.Value;

        static ApiClientManager()
        {
            // since .NET Core 2.1, it seems to ignore the explicit setting of DnsRefreshTimeout of 5 seconds,
            // and set it to 1 min by default. Setting it to 1 min to avoid creating new connection to ServicePoint when DNS are refreshed.
            ServicePointManager.DnsRefreshTimeout = (int) TimeSpan.FromMinutes(1).TotalMilliseconds;
        }

        private readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Uses the default string comparer, so names are case-sensitive and "Orders" and "orders"
        /// are separate clients.
        /// </summary>
        private Dictionary<string, ApiClientDataProvider> RegisteredClients { get; } = new Dictionary<string, ApiClientDataProvider>();

        private ApiClientManager() { }

        public bool IsRegistered(string name)
        {
            lock (m_RegisterLocker)
            {
                return RegisteredClients.ContainsKey(name);
            }
        }

        /// <summary>
        /// Returns null for an unknown name, which the ApiLink overload relies on before it throws.
        /// </summary>
        public ApiClientDataProvider GetByName(string name)
        {
            lock (m_RegisterLocker)
            {
                return RegisteredClients.ContainsKey(name) ? RegisteredClients[name] : null;
            }
        }

        /// <summary>
        /// configureOnCreate runs on a newly created provider, and runs on an existing one only
        /// when force is true. maxConcurrentRequests goes unchanged to the provider's constructor.
        /// </summary>
        public ApiClientDataProvider GetOrRegister(
            string clientName,
            Action<ApiClientDataProvider> configureOnCreate,
            int maxConcurrentRequests = -1,
            bool force = false)
        {
            var dp = GetByName(clientName);
            if (dp != null)
            {
                if (force && configureOnCreate != null)
                {
                    configureOnCreate.Invoke(dp);
                }
                return dp;
            }

            lock (m_RegisterLocker)
            {
                // A thread that was waiting here gets the provider another thread just registered,
                // and configureOnCreate is not run on it, even with force.
                if (RegisteredClients.ContainsKey(clientName))
                {
                    return RegisteredClients[clientName];
                }

                var apiClientDataProvider = new ApiClientDataProvider(maxConcurrentRequests);
                configureOnCreate?.Invoke(apiClientDataProvider);

                // ServiceUrl is read after configureOnCreate, so the URL that configuration set is
                // the one tuned. A null or empty URL skips tuning, and a relative or malformed URL
                // makes new Uri throw, so nothing is registered.
                if (!string.IsNullOrEmpty(apiClientDataProvider.ServiceUrl))
                {
                    var servicePoint = ServicePointManager.FindServicePoint(new Uri(apiClientDataProvider.ServiceUrl));
                    if (servicePoint != null)
                    {
                        // Connections to this host close after being open 60000 ms, which is one
                        // minute and matches the DNS refresh timeout set in the static
                        // constructor.
                        servicePoint.ConnectionLeaseTimeout = 60000;
                    }
                }
                
                RegisteredClients[clientName] = apiClientDataProvider;
                m_Log.InfoFormat("Registered new Client: {0} with BaseAddress: {1}", clientName, apiClientDataProvider.ServiceUrl);
                return apiClientDataProvider;
            }
        }

        public ApiClientDataProvider GetOrRegister(string clientName, ApiLink apiLink, int maxConcurrentRequests = -1)
        {
            // The link counts as disabled when apiLink is null or Disabled is not false. In that
            // case only an existing registration is returned, and an InvalidOperationException is
            // thrown if there is none. Otherwise the provider is initialized with the link's
            // ApiKey and BaseUrl.
            return apiLink?.Disabled != false ? 
                GetByName(clientName) ?? throw new InvalidOperationException($"Could not register API client {clientName} as the link is Disabled") : 
                GetOrRegister(
                    clientName,
                    dp => dp.Initialize(null, apiKey: apiLink.ApiKey, serviceUrl: apiLink.BaseUrl),
                    maxConcurrentRequests);
        }

        /// <summary>
        /// Finds the key by a linear scan that compares providers with ==. A provider that is not
        /// registered is neither removed nor disposed.
        /// </summary>
        public void Unregister(ApiClientDataProvider client)
        {
            lock (m_RegisterLocker)
            {
                string key = null;
                foreach (var kvp in RegisteredClients)
                {
                    if (kvp.Value == client)
                    {
                        key = kvp.Key;
                        break;
                    }
                }

                // Dispose runs only when a removal succeeded, so a provider outside the registry
                // stays with its owner.
                if (!string.IsNullOrEmpty(key) && RegisteredClients.Remove(key))
                {
                    m_Log.InfoFormat("Unregistered Client: {0} with BaseAddress: {1}", key, client.ServiceUrl);
                    client.Dispose();
                }
            }
        }

        public void Unregister(string name)
        {
            lock (m_RegisterLocker)
            {
                // An unknown name does nothing.
                if (RegisteredClients.ContainsKey(name))
                {
                    var client = RegisteredClients[name];
                    RegisteredClients.Remove(name);
                    m_Log.InfoFormat("Unregistered Client: {0} with BaseAddress: {1}", name, client.ServiceUrl);
                    client.Dispose();
                }
            }
        }

        public static void UnregisterAll()
        {
            if (!m_LazyInstance.IsValueCreated)
            {
                return;
            }

            lock (m_RegisterLocker)
            {
                if (Instance.RegisteredClients.Count == 0)
                {
                    return;
                }

                Instance.m_Log.InfoFormat("Unregistering all {0} API clients", Instance.RegisteredClients.Count);
                // Each provider is disposed during the loop and the dictionary is cleared once
                // afterward, because removing entries inside a foreach would throw.
                foreach (var kvp in Instance.RegisteredClients)
                {
                    Instance.m_Log.InfoFormat("Unregistered Client: {0} with BaseAddress: {1}", kvp.Key, kvp.Value.ServiceUrl);
                    kvp.Value.Dispose();
                }

                Instance.RegisteredClients.Clear();
            }
        }
    }
}
