/*
 * Wraps a lazily built HttpClient whose request pipeline chains logging, error-processing,
 * decompression and retry handlers, and keeps that client's default headers, Accept header and
 * ServicePoint limits in line with the instance's settings. When a positive concurrency limit is
 * set, the wrapper calls go through ExecuteConcurrent, which caps parallel requests with a
 * SemaphoreSlim and acts as a small circuit breaker: a cancellation the caller did not ask for is
 * taken as a time-out and trips the circuit, after which calls run one at a time through a
 * single-slot semaphore until one succeeds. The Get/Post data helpers on top of the wrappers
 * serialize the body with DataFormatter or JSON, require a success status, deserialize the reply
 * and turn caller cancellation into a default result. The Sync variants block on those helpers
 * from the thread pool. Settings made through Initialize, UpdateClient or AddDefaultHeaders before
 * the first request are stored and applied when the client is built.
 */
using RaldaNo.Data;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using RaldaNo.Logger;
using System.Linq;
using System.IO;
using RaldaNo.WebApiDataProviderClient.Pipelines;

namespace RaldaNo.WebApiDataProviderClient
{
	/// <summary>
	/// This data provider class uses REST API web service pattern
	/// </summary>
	public class ApiClientDataProvider : IDisposable
	{
		#region fields & Properties

		/// <summary>
		/// Static, so every instance shares this one lock: lazy client creation, Initialize and
		/// AddDefaultHeaders are serialized across all providers in the process, not just within
		/// one.
		/// </summary>
		private static readonly object m_InstanceLocker = new object();

		#region Circuit breaker implementation

		/// <summary>
		/// OPEN is the normal state here, in which calls wait on m_Semaphore; TRIPPED sends new
		/// calls through m_SemaphoreTripped. The states are longs so that Interlocked.Read and
		/// CompareExchange can work on them atomically.
		/// </summary>
		private const long OPEN = 0L;
		private const long TRIPPED = 1;
		/// <summary>
		/// Throttle for normal operation, sized by the concurrency limit; null when the limit is
		/// zero or negative, and then every public call goes straight to HttpClient and bypasses
		/// the circuit breaker entirely.
		/// </summary>
		private SemaphoreSlim m_Semaphore = null;
		/// <summary>
		/// Has a single slot, so while the circuit is tripped, calls are sent one at a time.
		/// </summary>
		private readonly SemaphoreSlim m_SemaphoreTripped;
		/// <summary>
		/// Holds OPEN or TRIPPED and is read or changed only through Interlocked, so concurrent
		/// requests see a consistent state.
		/// </summary>
		private long m_CircuitStatus;

		#endregion End circuit breaker implementation

		/// <summary>
		/// Null until HttpClient is first read, unless a client was supplied through the
		/// constructor or Initialize; Dispose sets it back to null, and so does UpdateClient when
		/// the base address can no longer be changed.
		/// </summary>
		protected HttpClient m_HttpClient;

		private readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// A value below 1 means no throttling and no ServicePoint change; -1 is the default.
		/// </summary>
		private int m_MaxConcurrentRequests = -1;

		/// <summary>
		/// Null means JSON for requests and the library's default formatters for responses; only
		/// the constructor and Initialize set it.
		/// </summary>
		public MediaTypeFormatter DataFormatter { get; private set; }

		/// <summary>
		/// Holds at most the one DataFormatter; while it is empty, responses are read with the
		/// library's default formatters.
		/// </summary>
		private List<MediaTypeFormatter> DataFormatters { get; } = new List<MediaTypeFormatter>();

		/// <summary>
		/// These headers are copied onto each client that HttpClient builds, and AddDefaultHeaders
		/// keeps an existing client in step with them; Accept is never stored here because
		/// RefreshDefaultAcceptHeader manages it.
		/// </summary>
		private Dictionary<string, string> DefaultHeaders { get; } = new Dictionary<string, string>();

		/// <summary>
		/// One shared empty object, posted as the body when a Post helper gets null data, so the
		/// request still carries a serialized body.
		/// </summary>
		private readonly EmptyData m_EmptyData = new EmptyData();

		// This public member also can be used to set base address to be used for instantiating the http client
		public string ServiceUrl { get; internal set; }

		/// <summary>
		/// Get latest api_key for current thread
		/// </summary>
		public string ApiKey => DefaultHeaders.ContainsKey("ApiKey") ? DefaultHeaders["ApiKey"] : "";

		/// <summary>
		/// Builds the client on first access using double-checked locking.
		/// </summary>
		public HttpClient HttpClient
		{
			get
			{
				// Returns without taking the lock once the client exists.
				if (m_HttpClient != null)
					return m_HttpClient;

				// HttpClientFactory.Create nests the handlers in the order given, so
				// LoggingHandler sees each request first and its response last, and RetryHandler
				// sits closest to the network.
				lock (m_InstanceLocker)
				{
					// Checked again under the lock, so two threads that both pass the first check
					// still build only one client.
					if (m_HttpClient != null)
						return m_HttpClient;

					// Use new pipelines
					// HttpClientFactory create HttpMessageHandler that contains a list of delegatung handlers that will be chained before finally sending a request over the network.  
					HttpClient httpClient = HttpClientFactory.Create(new LoggingHandler(), new ErrorProcessingHandler("Unhandled exception"), new ResponseDecompressionHandler(), new RetryHandler());
					// Without ServiceUrl the client has no base address, so only absolute request
					// URIs work and SetUpServicePoint below does nothing.
					if (!string.IsNullOrEmpty(ServiceUrl))
						httpClient.BaseAddress = new Uri(ServiceUrl);
					// The new client is passed in explicitly because m_HttpClient is still null at
					// this point.
					RefreshDefaultAcceptHeader(httpClient);
					// Headers added before the first request, for example by Initialize or
					// AddDefaultHeaders, exist only in DefaultHeaders until they are copied to the
					// client here.
					foreach (KeyValuePair<string, string> header in DefaultHeaders)
					{
						httpClient.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
					}

					SetUpServicePoint(httpClient.BaseAddress, m_MaxConcurrentRequests);
					// The client is stored only after it is fully configured, so a thread on the
					// unlocked fast path never gets a half-configured client.
					m_HttpClient = httpClient;
					return m_HttpClient;
				}
			}
		}
		#endregion End fields & Properties

		/// <summary>
		/// A provider can be instantiate with provided parameters.
		/// </summary>
		/// <param name="maxConcurrentRequests">Maximum concurrent request that ServicePoint is serving</param>
		/// <param name="httpClient">Initial HttpClient</param>
		/// <param name="dataFormatter">Default Data Formatting</param>
		public ApiClientDataProvider(int maxConcurrentRequests = -1, HttpClient httpClient = null, MediaTypeFormatter dataFormatter = null)
		{
			// This formatter drives both how the Post helpers serialize bodies and which media
			// types the Accept header lists.
			DataFormatter = dataFormatter;
			if (DataFormatter != null)
				DataFormatters.Add(DataFormatter);

			m_MaxConcurrentRequests = maxConcurrentRequests;
			// A non-positive limit leaves m_Semaphore null, which turns off both throttling and
			// the circuit breaker.
			if (maxConcurrentRequests > 0)
			{
				m_Semaphore = new SemaphoreSlim(maxConcurrentRequests);
			}
			// Created in every case, so the breaker also works when UpdateClient switches
			// throttling on later.
			m_SemaphoreTripped = new SemaphoreSlim(1);
			m_CircuitStatus = OPEN;

			// A supplied client is adopted as it is and its BaseAddress becomes ServiceUrl;
			// Dispose later disposes it, so the caller hands over ownership.
			if (httpClient != null)
			{
				m_HttpClient = httpClient;
				ServiceUrl = m_HttpClient.BaseAddress?.OriginalString;
				SetUpServicePoint(m_HttpClient.BaseAddress, maxConcurrentRequests);
			}

			// This only has an effect for a supplied client; a lazily built client gets its Accept
			// header when it is created.
			RefreshDefaultAcceptHeader();
		}

		#region IDispose

		// To detect redundant calls  
		private bool m_IsDisposed;

		protected virtual void Dispose(bool disposing)
		{
			// Stops a second Dispose from running the cleanup twice.
			if (m_IsDisposed)
				return;
			m_Log.DebugFormat("Disposing ApiClientDataProvider: {0} ...", ServiceUrl);
			// Only managed resources are released; when called with false, nothing but the flag
			// changes.
			if (disposing)
			{
				// The client is disposed even when the caller supplied it through the constructor
				// or Initialize.
				m_HttpClient?.Dispose();
				m_HttpClient = null;
				DataFormatters?.Clear();
			}

			m_IsDisposed = true;
		}

		// This code added to correctly implement the disposable pattern.  
		public void Dispose()
		{
			// Do not change this code. Put cleanup code in Dispose(bool disposing) above.  
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion

		/// <summary>
		/// This method allow an outsider to reuse the same HttpClient, DataFormattter, Default APIKEY
		/// </summary>
		/// <param name="httpClient">HttpClient</param>
		/// <param name="dataFormatter">Data Formatter</param>
		public void Initialize(HttpClient httpClient, MediaTypeFormatter dataFormatter = null, string apiKey = null, string serviceUrl = null)
		{
			// Takes the static lock so this cannot interleave with the lazy build in HttpClient.
			lock (m_InstanceLocker)
			{
				// An existing client is never replaced; the one passed in is then ignored, but the
				// formatter, key and URL are still processed.
				if (httpClient != null && m_HttpClient == null)
				{
					m_HttpClient = httpClient;
					ServiceUrl = m_HttpClient.BaseAddress?.OriginalString;
					SetUpServicePoint(m_HttpClient.BaseAddress, m_MaxConcurrentRequests);
				}
				// Replaces the formatter list with this single entry, so responses are no longer
				// read with the default formatters.
				if (dataFormatter != null)
				{
					DataFormatter = dataFormatter;
					DataFormatters.Clear();
					DataFormatters.Add(DataFormatter);
				}
				// Stored under the header name "ApiKey", which is where the ApiKey property reads
				// it back; a changed key replaces the old value on the live client.
				if (!string.IsNullOrEmpty(apiKey))
					this.AddDefaultHeaders(new KeyValuePair<string, string>("ApiKey", apiKey));
				// ServiceUrl only matters for a client not yet built; once a client exists,
				// ServiceUrl stays tied to that client's BaseAddress.
				if (m_HttpClient == null && !string.IsNullOrEmpty(serviceUrl))
					ServiceUrl = serviceUrl;
				// Runs after the formatter change so that the Accept header of an existing client
				// matches the new formatter.
				RefreshDefaultAcceptHeader();
			}
		}

		/// <summary>
		/// Replacing m_Semaphore does not affect requests already waiting on the old one; they
		/// finish and release the old instance. A null url keeps ServiceUrl. A client that has
		/// already sent requests cannot change its BaseAddress, so it is likewise left to the
		/// requests it has and a new one is built from ServiceUrl on next use.
		/// </summary>
		public void UpdateClient(string url = null, int? maxConcurrentRequests = null)
		{
			// This runs without m_InstanceLocker; the new semaphore only affects calls that start
			// after the swap.
			if (maxConcurrentRequests != null)
			{
				m_MaxConcurrentRequests = maxConcurrentRequests.Value;
				// Zero or a negative value makes m_Semaphore null, which turns throttling off for
				// later calls.
				m_Semaphore = m_MaxConcurrentRequests > 0 ? new SemaphoreSlim(m_MaxConcurrentRequests) : null;
			}

			// Without a URL only the concurrency limit changes, and the ServicePoint keeps its
			// earlier connection limit.
			if (url == null)
				return;
			ServiceUrl = url;
			// If no client exists yet, the new ServiceUrl is simply used when the client is built.
			if (m_HttpClient != null)
			{
				try
				{
					m_HttpClient.BaseAddress = new Uri(url);
				}
				catch (InvalidOperationException)
				{
					m_HttpClient = null;
				}
				// Runs whether or not the old client was kept, so the new host gets its connection
				// limit before its first request.
				SetUpServicePoint(new Uri(url), m_MaxConcurrentRequests);
			}
		}

		/// <summary>
		/// Clears Accept and rebuilds it, so repeated calls never pile up duplicate media types.
		/// </summary>
		private void RefreshDefaultAcceptHeader(HttpClient httpClient = null)
		{
			httpClient = httpClient ?? m_HttpClient;
			if (httpClient == null)
				return;
			httpClient.DefaultRequestHeaders.Accept.Clear();
			// No formatter means JSON, which matches the PostAsJsonAsync path the Post helpers
			// take in that case.
			if (DataFormatter == null)
			{
				httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMediaTypeFormatter.DefaultMediaType.MediaType));
			}
			else
			{
				// Only the bare media type is copied, so parameters are dropped; for example
				// "application/json; charset=utf-8" is sent as "application/json".
				foreach (MediaTypeHeaderValue mediaType in DataFormatter.SupportedMediaTypes)
				{
					httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(mediaType.MediaType));
				}
			}
		}

		/// <summary>
		/// Copies the response headers into plain lists and returns null for a null response;
		/// content headers such as Content-Type live on the content and are not included.
		/// </summary>
		public Dictionary<string, List<string>> GetAllHeaders(HttpResponseMessage httpResponse)
		{
			if (httpResponse?.Headers == null)
				return null;

			Dictionary<string, List<string>> result = new Dictionary<string, List<string>>();
			foreach (KeyValuePair<string, IEnumerable<string>> header in httpResponse.Headers)
			{
				result[header.Key] = new List<string>(header.Value);
			}
			return result;
		}

		/// <summary>
		/// Merges headers into DefaultHeaders and into the live client if there is one; returns
		/// true when anything was added or changed.
		/// </summary>
		public bool AddDefaultHeaders(params KeyValuePair<string, string>[] headers)
		{
			if (headers == null || headers.Length == 0)
				return false;

			bool anyResetRequired = false;
			Dictionary<string, string> newHeaders = new Dictionary<string, string>();
			lock (m_InstanceLocker)
			{
				foreach (KeyValuePair<string, string> header in headers)
				{
					// Skips entries with an empty key or value, and skips Accept in any letter
					// case, because the formatter decides Accept.
					if (!string.IsNullOrEmpty(header.Key) && !string.IsNullOrEmpty(header.Value) && !header.Key.Equals("Accept", StringComparison.CurrentCultureIgnoreCase))
					{
						// New keys wait in newHeaders and are added only after any reset below, so
						// the reset loop cannot add them to the client a second time. If the same
						// new key appears twice in one call, the later value wins.
						if (!DefaultHeaders.ContainsKey(header.Key))
						{
							newHeaders[header.Key] = header.Value;
							continue;
						}
						// A changed value for an existing key cannot just be added, because
						// TryAddWithoutValidation appends a second value instead of replacing the
						// first, so the client's whole header set is rebuilt instead. An identical
						// value is ignored.
						if (!string.Equals(DefaultHeaders[header.Key], header.Value))
						{
							anyResetRequired = true;
							DefaultHeaders[header.Key] = header.Value;
							continue;
						}
					}
				}

				// Example: DefaultHeaders is {ApiKey: a} and the call passes (ApiKey, b) and (X,
				// 1); ApiKey is updated and flagged, the client's headers are cleared and re-added
				// as ApiKey: b, Accept is restored, and then X: 1 is added to both; the call
				// returns true.
				if (anyResetRequired && m_HttpClient != null)
				{
					// Clear also removes Accept, which is why RefreshDefaultAcceptHeader runs
					// after the headers are re-added.
					HttpClient.DefaultRequestHeaders.Clear();
					foreach (KeyValuePair<string, string> header in DefaultHeaders)
					{
						m_HttpClient.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
					}
					RefreshDefaultAcceptHeader();
				}
				foreach (KeyValuePair<string, string> header in newHeaders)
				{
					DefaultHeaders.Add(header.Key, header.Value);
					// With no client yet, the headers are only stored and reach the client when it
					// is built.
					m_HttpClient?.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
				}
			}

			return anyResetRequired || newHeaders.Count > 0;
		}

		/// <summary>
		/// Sets connection limit and lease timeout of the service point for the given address
		/// </summary>
		/// <param name="uri"></param>
		/// <param name="maxConcurrentRequests"></param>
		private void SetUpServicePoint(Uri uri, int maxConcurrentRequests)
		{
			// There is nothing to configure without a host, and a limit below 1 leaves the
			// ServicePoint at its defaults.
			if (uri == null || maxConcurrentRequests < 1)
				return;
			try
			{
				// ServicePoint objects are shared per scheme, host and port across the process, so
				// these settings also apply to other clients that talk to the same endpoint.
				ServicePoint sp = ServicePointManager.FindServicePoint(uri);
				sp.ConnectionLimit = maxConcurrentRequests;
				// 3 minutes is 180000 ms; after that, an open connection is closed once its
				// current request finishes, and a new one is opened.
				sp.ConnectionLeaseTimeout = (int)TimeSpan.FromMinutes(3).TotalMilliseconds;
			}
			catch (Exception ex)
			{
				// Failures are logged and swallowed, so a failed ServicePoint setup does not stop
				// the client from being used.
				m_Log.ErrorFormat("Could not setup ServicePoint for URL:{0}", uri.AbsoluteUri, ex);
			}
		}

		#region Circuit Breaker Implementation
		/// <summary>
		/// Returns to normal throttling; it is public, so callers can also reset the breaker by
		/// hand. Only the call that actually changes TRIPPED to OPEN writes the log entry.
		/// </summary>
		public void OpenCircuit()
		{
			if (Interlocked.CompareExchange(ref m_CircuitStatus, OPEN, TRIPPED) == TRIPPED)
			{
				m_Log.Debug("Opened circuit");
			}
		}

		private void TripCircuit(string reason)
		{
			// When several time-outs happen at once, only the first changes the state and logs the
			// reason.
			if (Interlocked.CompareExchange(ref m_CircuitStatus, TRIPPED, OPEN) == OPEN)
			{
				m_Log.DebugFormat("Tripping circuit because: {0}", reason);
			}
		}

		private bool IsTripped()
		{
			return Interlocked.Read(ref m_CircuitStatus) == TRIPPED;
		}
		#endregion Circuit Breaker Implementation

		/// <summary>
		/// Handles calls that return HttpResponseMessage; when both overloads fit, C# prefers this
		/// non-generic one over ExecuteConcurrent&lt;T&gt;.
		/// </summary>
		private async Task<HttpResponseMessage> ExecuteConcurrent(Func<Task<HttpResponseMessage>> func, CancellationToken ct = default(CancellationToken))
		{
			// The semaphore is picked once and kept in a local, so finally releases the same
			// instance it waited on, even if the circuit changes or UpdateClient swaps m_Semaphore
			// in the meantime.
			SemaphoreSlim semaphore = IsTripped() ? m_SemaphoreTripped : m_Semaphore;

			try
			{
				// The wait ignores ct; cancellation is checked only after a slot is obtained, and
				// finally still releases that slot.
				await semaphore.WaitAsync().ConfigureAwait(false);
				ct.ThrowIfCancellationRequested();
				HttpResponseMessage result = await func().ConfigureAwait(false);

				// Only 200 and 204 reopen a tripped circuit. A 500 reply while tripped leaves the
				// circuit tripped, and a 500 while open does not trip it; only time-outs trip it.
				if (result.StatusCode == HttpStatusCode.OK || result.StatusCode == HttpStatusCode.NoContent)
				{
					if (IsTripped())
					{
						OpenCircuit();
					}
				}

				return result;
			}
			catch (OperationCanceledException)
			{
				// HttpClient reports its own Timeout as an OperationCanceledException while the
				// caller's token stays uncancelled, so that case counts as a time-out and trips
				// the circuit. Overloads that pass no token hand in default here, so any
				// cancellation from them counts as a time-out.
				if (ct.IsCancellationRequested)
				{
					m_Log.Info("The task had been cancelled by user request");
				}
				else
				{
					m_Log.Debug("Timed out");
					TripCircuit("Timed out");
				}
				// Rethrown in both cases, so the breaker never hides the failure from the caller.
				throw;
			}
			finally
			{
				semaphore.Release();
			}
		}

		/// <summary>
		/// Handles byte[], Stream and string results; any result that arrives reopens a tripped
		/// circuit, because those HttpClient calls throw on an error status instead of returning.
		/// </summary>
		private async Task<T> ExecuteConcurrent<T>(Func<Task<T>> func, CancellationToken ct = default(CancellationToken))
		{
			SemaphoreSlim semaphore = IsTripped() ? m_SemaphoreTripped : m_Semaphore;

			try
			{
				await semaphore.WaitAsync().ConfigureAwait(false);
				ct.ThrowIfCancellationRequested();
				var result = await func().ConfigureAwait(false);

				if (IsTripped())
				{
					OpenCircuit();
				}
				return result;
			}
			catch (OperationCanceledException)
			{
				if (ct.IsCancellationRequested)
				{
					m_Log.Info("The task had been cancelled by user request");
				}
				else
				{
					m_Log.Debug("Timed out");
					TripCircuit("Timed out");
				}
				throw;
			}
			finally
			{
				// For GetStreamAsync the slot is freed once the stream is returned, so reading the
				// body does not count against the limit.
				semaphore.Release();
			}
		}

		#region Member implementation

		/// <summary>
		/// Each wrapper below mirrors an HttpClient overload: it calls straight through when
		/// m_Semaphore is null and goes through ExecuteConcurrent otherwise. Only the overloads
		/// that take a token pass it on.
		/// </summary>
		public Task<HttpResponseMessage> DeleteAsync(Uri requestUri, CancellationToken cancellationToken)
		{
			return m_Semaphore == null ? HttpClient.DeleteAsync(requestUri, cancellationToken) : ExecuteConcurrent(() => HttpClient.DeleteAsync(requestUri, cancellationToken), cancellationToken);
		}

		public Task<HttpResponseMessage> DeleteAsync(string requestUri, CancellationToken cancellationToken)
		{
			return m_Semaphore == null ? HttpClient.DeleteAsync(requestUri, cancellationToken) : ExecuteConcurrent(() => HttpClient.DeleteAsync(requestUri, cancellationToken), cancellationToken);
		}

		public Task<HttpResponseMessage> DeleteAsync(string requestUri)
		{
			return m_Semaphore == null ? HttpClient.DeleteAsync(requestUri) : ExecuteConcurrent(() => HttpClient.DeleteAsync(requestUri));
		}

		public Task<HttpResponseMessage> DeleteAsync(Uri requestUri)
		{
			return m_Semaphore == null ? HttpClient.DeleteAsync(requestUri) : ExecuteConcurrent(() => HttpClient.DeleteAsync(requestUri));
		}

		public Task<HttpResponseMessage> GetAsync(string requestUri)
		{
			return m_Semaphore == null ? HttpClient.GetAsync(requestUri) : ExecuteConcurrent(() => HttpClient.GetAsync(requestUri));
		}

		/// <summary>
		/// With ResponseHeadersRead the slot is released as soon as the headers arrive, so reading
		/// the body happens outside the concurrency limit.
		/// </summary>
		public Task<HttpResponseMessage> GetAsync(string requestUri, HttpCompletionOption completionOption)
		{
			return m_Semaphore == null ? HttpClient.GetAsync(requestUri, completionOption) : ExecuteConcurrent(() => HttpClient.GetAsync(requestUri, completionOption));
		}

		public Task<HttpResponseMessage> GetAsync(string requestUri, HttpCompletionOption completionOption, CancellationToken cancellationToken)
		{
			return m_Semaphore == null ? HttpClient.GetAsync(requestUri, completionOption, cancellationToken) : ExecuteConcurrent(() => HttpClient.GetAsync(requestUri, completionOption, cancellationToken), cancellationToken);
		}

		public Task<HttpResponseMessage> GetAsync(string requestUri, CancellationToken cancellationToken)
		{
			return m_Semaphore == null ? HttpClient.GetAsync(requestUri, cancellationToken) : ExecuteConcurrent(() => HttpClient.GetAsync(requestUri, cancellationToken), cancellationToken);
		}

		public Task<HttpResponseMessage> GetAsync(Uri requestUri)
		{
			return m_Semaphore == null ? HttpClient.GetAsync(requestUri) : ExecuteConcurrent(() => HttpClient.GetAsync(requestUri));
		}

		public Task<HttpResponseMessage> GetAsync(Uri requestUri, HttpCompletionOption completionOption)
		{
			return m_Semaphore == null ? HttpClient.GetAsync(requestUri, completionOption) : ExecuteConcurrent(() => HttpClient.GetAsync(requestUri, completionOption));
		}

		public Task<HttpResponseMessage> GetAsync(Uri requestUri, HttpCompletionOption completionOption, CancellationToken cancellationToken)
		{
			return m_Semaphore == null ? HttpClient.GetAsync(requestUri, completionOption, cancellationToken) : ExecuteConcurrent(() => HttpClient.GetAsync(requestUri, completionOption, cancellationToken), cancellationToken);
		}

		public Task<HttpResponseMessage> GetAsync(Uri requestUri, CancellationToken cancellationToken)
		{
			return m_Semaphore == null ? HttpClient.GetAsync(requestUri, cancellationToken) : ExecuteConcurrent(() => HttpClient.GetAsync(requestUri, cancellationToken), cancellationToken);
		}

		/// <summary>
		/// Because this overload has no optional parameter, a call with one argument binds here
		/// rather than to the CancellationToken version further down, so it relies on HttpClient's
		/// own status check and is not logged.
		/// </summary>
		public Task<byte[]> GetByteArrayAsync(string requestUri)
		{
			return m_Semaphore == null ? HttpClient.GetByteArrayAsync(requestUri) : ExecuteConcurrent(() => HttpClient.GetByteArrayAsync(requestUri));
		}

		public Task<byte[]> GetByteArrayAsync(Uri requestUri)
		{
			return m_Semaphore == null ? HttpClient.GetByteArrayAsync(requestUri) : ExecuteConcurrent(() => HttpClient.GetByteArrayAsync(requestUri));
		}

		public Task<Stream> GetStreamAsync(string requestUri)
		{
			return m_Semaphore == null ? HttpClient.GetStreamAsync(requestUri) : ExecuteConcurrent(() => HttpClient.GetStreamAsync(requestUri));
		}

		public Task<Stream> GetStreamAsync(Uri requestUri)
		{
			return m_Semaphore == null ? HttpClient.GetStreamAsync(requestUri) : ExecuteConcurrent(() => HttpClient.GetStreamAsync(requestUri));
		}

		/// <summary>
		/// The same binding rule applies as for GetByteArrayAsync: a call with one argument lands
		/// here, not on the logging version further down.
		/// </summary>
		public Task<string> GetStringAsync(string requestUri)
		{
			return m_Semaphore == null ? HttpClient.GetStringAsync(requestUri) : ExecuteConcurrent(() => HttpClient.GetStringAsync(requestUri));
		}

		public Task<string> GetStringAsync(Uri requestUri)
		{
			return m_Semaphore == null ? HttpClient.GetStringAsync(requestUri) : ExecuteConcurrent(() => HttpClient.GetStringAsync(requestUri));
		}

		public Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content)
		{
			return m_Semaphore == null ? HttpClient.PostAsync(requestUri, content) : ExecuteConcurrent(() => HttpClient.PostAsync(requestUri, content));
		}

		public Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content, CancellationToken cancellationToken)
		{
			return m_Semaphore == null ? HttpClient.PostAsync(requestUri, content, cancellationToken) : ExecuteConcurrent(() => HttpClient.PostAsync(requestUri, content, cancellationToken), cancellationToken);
		}

		public Task<HttpResponseMessage> PostAsync(Uri requestUri, HttpContent content)
		{
			return m_Semaphore == null ? HttpClient.PostAsync(requestUri, content) : ExecuteConcurrent(() => HttpClient.PostAsync(requestUri, content));
		}

		public Task<HttpResponseMessage> PostAsync(Uri requestUri, HttpContent content, CancellationToken cancellationToken)
		{
			return m_Semaphore == null ? HttpClient.PostAsync(requestUri, content, cancellationToken) : ExecuteConcurrent(() => HttpClient.PostAsync(requestUri, content, cancellationToken), cancellationToken);
		}

		public Task<HttpResponseMessage> PutAsync(string requestUri, HttpContent content)
		{
			return m_Semaphore == null ? HttpClient.PutAsync(requestUri, content) : ExecuteConcurrent(() => HttpClient.PutAsync(requestUri, content));
		}

		public Task<HttpResponseMessage> PutAsync(string requestUri, HttpContent content, CancellationToken cancellationToken)
		{
			return m_Semaphore == null ? HttpClient.PutAsync(requestUri, content, cancellationToken) : ExecuteConcurrent(() => HttpClient.PutAsync(requestUri, content, cancellationToken), cancellationToken);
		}

		public Task<HttpResponseMessage> PutAsync(Uri requestUri, HttpContent content)
		{
			return m_Semaphore == null ? HttpClient.PutAsync(requestUri, content) : ExecuteConcurrent(() => HttpClient.PutAsync(requestUri, content));
		}

		public Task<HttpResponseMessage> PutAsync(Uri requestUri, HttpContent content, CancellationToken cancellationToken)
		{
			return m_Semaphore == null ? HttpClient.PutAsync(requestUri, content, cancellationToken) : ExecuteConcurrent(() => HttpClient.PutAsync(requestUri, content, cancellationToken), cancellationToken);
		}

		public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
		{
			return m_Semaphore == null ? HttpClient.SendAsync(request) : ExecuteConcurrent(() => HttpClient.SendAsync(request));
		}

		public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption)
		{
			return m_Semaphore == null ? HttpClient.SendAsync(request, completionOption) : ExecuteConcurrent(() => HttpClient.SendAsync(request, completionOption));
		}

		public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken)
		{
			return m_Semaphore == null ? HttpClient.SendAsync(request, completionOption, cancellationToken) : ExecuteConcurrent(() => HttpClient.SendAsync(request, completionOption, cancellationToken), cancellationToken);
		}

		public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			return m_Semaphore == null ? HttpClient.SendAsync(request, cancellationToken) : ExecuteConcurrent(() => HttpClient.SendAsync(request, cancellationToken), cancellationToken);
		}
		#endregion Member implementation

		#region Http Operations

		/// <summary>
		/// Posts m_EmptyData when there is nothing to send; without a formatter it goes out as JSON
		/// for an empty object.
		/// </summary>
		public Task<HttpResponseMessage> PostAsync(string requestUri, CancellationToken cancellationToken = default(CancellationToken))
		{
			if (DataFormatter == null)
			{
				return m_Semaphore == null ? HttpClientExtensions.PostAsJsonAsync(HttpClient, requestUri, m_EmptyData, cancellationToken) : ExecuteConcurrent(() => HttpClientExtensions.PostAsJsonAsync(HttpClient, requestUri, m_EmptyData, cancellationToken), cancellationToken);
			}
			// The formatter's first supported media type becomes the Content-Type of the request.
			return m_Semaphore == null ? HttpClientExtensions.PostAsync(HttpClient, requestUri, m_EmptyData, DataFormatter, DataFormatter.SupportedMediaTypes.FirstOrDefault(), cancellationToken) : ExecuteConcurrent(() => HttpClientExtensions.PostAsync(HttpClient, requestUri, m_EmptyData, DataFormatter, DataFormatter.SupportedMediaTypes.FirstOrDefault(), cancellationToken), cancellationToken);
		}

		/// <summary>
		/// A value whose static type is string binds to the plain-text overloads below instead;
		/// callers that pass object or a generic type end up here and have their value serialized.
		/// </summary>
		public Task<HttpResponseMessage> PostAsync<T>(string requestUri, T value, CancellationToken cancellationToken = default(CancellationToken))
		{
			if (DataFormatter == null)
				return m_Semaphore == null ? HttpClientExtensions.PostAsJsonAsync(HttpClient, requestUri, value, cancellationToken) : ExecuteConcurrent(() => HttpClientExtensions.PostAsJsonAsync(HttpClient, requestUri, value, cancellationToken), cancellationToken);
			return m_Semaphore == null ? HttpClientExtensions.PostAsync(HttpClient, requestUri, value, DataFormatter, DataFormatter.SupportedMediaTypes.FirstOrDefault(), cancellationToken) : ExecuteConcurrent(() => HttpClientExtensions.PostAsync(HttpClient, requestUri, value, DataFormatter, DataFormatter.SupportedMediaTypes.FirstOrDefault(), cancellationToken), cancellationToken);
		}

		public Task<HttpResponseMessage> PostAsync<T>(Uri requestUri, T value, CancellationToken cancellationToken = default(CancellationToken))
		{
			if (DataFormatter == null)
				return m_Semaphore == null ? HttpClientExtensions.PostAsJsonAsync(HttpClient, requestUri, value, cancellationToken) : ExecuteConcurrent(() => HttpClientExtensions.PostAsJsonAsync(HttpClient, requestUri, value, cancellationToken), cancellationToken);
			return m_Semaphore == null ? HttpClientExtensions.PostAsync(HttpClient, requestUri, value, DataFormatter, DataFormatter.SupportedMediaTypes.FirstOrDefault(), cancellationToken) : ExecuteConcurrent(() => HttpClientExtensions.PostAsync(HttpClient, requestUri, value, DataFormatter, DataFormatter.SupportedMediaTypes.FirstOrDefault(), cancellationToken), cancellationToken);
		}

		/// <summary>
		/// StringContent without an encoding or media type sends the text unchanged as text/plain
		/// in UTF-8, with no JSON quoting.
		/// </summary>
		public Task<HttpResponseMessage> PostAsync(string requestUri, string value, CancellationToken cancellationToken = default(CancellationToken))
		{
			return m_Semaphore == null ? HttpClient.PostAsync(requestUri, new StringContent(value), cancellationToken) : ExecuteConcurrent(() => HttpClient.PostAsync(requestUri, new StringContent(value), cancellationToken), cancellationToken);
		}

		public Task<HttpResponseMessage> PostAsync(Uri requestUri, string value, CancellationToken cancellationToken = default(CancellationToken))
		{
			return m_Semaphore == null ? HttpClient.PostAsync(requestUri, new StringContent(value), cancellationToken) : ExecuteConcurrent(() => HttpClient.PostAsync(requestUri, new StringContent(value), cancellationToken), cancellationToken);
		}
		#endregion

		// POST Support
		/// <summary>
		/// This method is always async
		/// </summary>
		/// <typeparam name="TR"></typeparam>
		/// <typeparam name="TD"></typeparam>
		/// <param name="requestUri"></param>
		/// <param name="data"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public async Task<TR> PostDataAndReadAsync<TR, TD>(string requestUri, TD data, CancellationToken cancellationToken = default(CancellationToken))
		{
			try
			{
				cancellationToken.ThrowIfCancellationRequested();
				// Null data posts the empty object instead. Because data is typed TD, the call
				// binds to PostAsync<T>, so even a string is serialized by the formatter rather
				// than sent as plain text.
				using (HttpResponseMessage response = data == null ? await PostAsync(requestUri, cancellationToken).ConfigureAwait(false) : await PostAsync(requestUri, data, cancellationToken).ConfigureAwait(false))
				{
					// Any status outside the success range throws HttpRequestException, which the
					// general catch logs and rethrows.
					response.EnsureSuccessStatusCode();
					using (HttpContent content = response.Content)
					{
						// Reads with the library's default formatters when none was configured,
						// and otherwise only with the configured one.
						return DataFormatters.Count == 0 ? await content.ReadAsAsync<TR>(cancellationToken).ConfigureAwait(false) : await content.ReadAsAsync<TR>(DataFormatters, cancellationToken).ConfigureAwait(false);
					}
				}
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				// Only a cancellation the caller asked for ends up here, yielding default(TR),
				// such as null for a reference type or 0 for int; a time-out fails the when filter
				// and is logged and rethrown below.
				m_Log.Debug("PostDataAndReadAsync had been cancelled");
				return default(TR);
			}
			catch (Exception ex)
			{
				m_Log.Error("PostDataAndReadAsync", ex);
				throw;
			}
		}

		public TR PostDataAndReadSync<TR, TD>(string requestUri, TD data, CancellationToken cancellationToken = default(CancellationToken))
		{
			// Runs the async call on the thread pool and blocks on it, so a caller's
			// synchronization context cannot deadlock the awaits; GetResult rethrows the original
			// exception rather than an AggregateException.
			return Task.Run(async () => await PostDataAndReadAsync<TR, TD>(requestUri, data, cancellationToken).ConfigureAwait(false)).GetAwaiter().GetResult();
		}

		public async Task<TR> PostDataAndReadAsync<TR>(string requestUri, object data, CancellationToken cancellationToken = default(CancellationToken))
		{
			try
			{
				cancellationToken.ThrowIfCancellationRequested();
				// data is typed object, so this also binds to PostAsync<T>, and a string is
				// serialized instead of being sent as plain text.
				using (HttpResponseMessage response = data == null ? await PostAsync(requestUri, cancellationToken).ConfigureAwait(false) : await PostAsync(requestUri, data, cancellationToken).ConfigureAwait(false))
				{
					response.EnsureSuccessStatusCode();
					using (HttpContent content = response.Content)
					{
						return DataFormatters.Count == 0 ? await content.ReadAsAsync<TR>(cancellationToken).ConfigureAwait(false) : await content.ReadAsAsync<TR>(DataFormatters, cancellationToken).ConfigureAwait(false);
					}
				}
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				m_Log.Debug("PostDataAndReadAsync had been cancelled");
				return default(TR);
			}
			catch (Exception ex)
			{
				m_Log.Error("PostDataAndReadAsync", ex);
				throw;
			}
		}

		public TR PostDataAndReadSync<TR>(string requestUri, object data, CancellationToken cancellationToken = default(CancellationToken))
		{
			return Task.Run(async () => await PostDataAndReadAsync<TR>(requestUri, data, cancellationToken).ConfigureAwait(false)).GetAwaiter().GetResult();
		}

		public async Task<byte[]> PostDataAndReadByteArrayAsync(string requestUri, object data, CancellationToken cancellationToken = default(CancellationToken))
		{
			try
			{
				cancellationToken.ThrowIfCancellationRequested();
				using (HttpResponseMessage response = data == null ? await PostAsync(requestUri, cancellationToken).ConfigureAwait(false) : await PostAsync(requestUri, data, cancellationToken).ConfigureAwait(false))
				{
					response.EnsureSuccessStatusCode();
					using (HttpContent content = response.Content)
					{
						// The whole body is buffered in memory and returned.
						return await content.ReadAsByteArrayAsync().ConfigureAwait(false);
					}
				}
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				m_Log.Debug("PostDataAndReadByteArrayAsync had been cancelled");
				// Cancelled calls return null, so callers cannot tell them apart from a missing
				// body; a time-out is thrown.
				return null;
			}
			catch (Exception ex)
			{
				m_Log.Error("PostDataAndReadByteArrayAsync", ex);
				throw;
			}
		}

		public byte[] PostDataAndReadByteArraySync(string requestUri, object data, CancellationToken cancellationToken = default(CancellationToken))
		{
			return Task.Run(async () => await PostDataAndReadByteArrayAsync(requestUri, data, cancellationToken).ConfigureAwait(false)).GetAwaiter().GetResult();
		}

		public async Task<string> PostDataAndReadStringAsync(string requestUri, object data, CancellationToken cancellationToken = default(CancellationToken))
		{
			try
			{
				cancellationToken.ThrowIfCancellationRequested();
				using (HttpResponseMessage response = data == null ? await PostAsync(requestUri, cancellationToken).ConfigureAwait(false) : await PostAsync(requestUri, data, cancellationToken).ConfigureAwait(false))
				{
					response.EnsureSuccessStatusCode();
					using (HttpContent content = response.Content)
					{
						// The text is decoded with the charset from the response's Content-Type.
						return await content.ReadAsStringAsync().ConfigureAwait(false);
					}
				}
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				m_Log.Debug("PostDataAndReadStringAsync had been cancelled");
				// Returns null when the caller cancels.
				return null;
			}
			catch (Exception ex)
			{
				m_Log.Error("PostDataAndReadStringAsync", ex);
				throw;
			}
		}

		public string PostDataAndReadStringSync(string requestUri, object data, CancellationToken cancellationToken = default(CancellationToken))
		{
			return Task.Run(async () => await PostDataAndReadStringAsync(requestUri, data, cancellationToken).ConfigureAwait(false)).GetAwaiter().GetResult();
		}

		public async Task<bool> PostDataAsync<T>(string requestUri, T data, CancellationToken cancellationToken = default(CancellationToken))
		{
			try
			{
				cancellationToken.ThrowIfCancellationRequested();
				using (HttpResponseMessage response = data == null ? await PostAsync(requestUri, cancellationToken).ConfigureAwait(false) : await PostAsync(requestUri, data, cancellationToken).ConfigureAwait(false))
				{
					// Only 200 and 204 count as success; for example, 201 Created or 404 returns
					// false without throwing, and the response is disposed unread.
					return response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.NoContent;
				}
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				m_Log.Debug("PostDataSync had been cancelled");
				return false;
			}
			catch (Exception ex)
			{
				// Logged only when the exception's Data holds an "ExceptionType" that names a
				// value other than ProviderNotFound; exceptions without that entry are rethrown
				// without being logged here.
				if (ex.Data.Contains("ExceptionType") && (OutputDataExceptionTypeEnum)Enum.Parse(typeof(OutputDataExceptionTypeEnum), ex.Data["ExceptionType"].ToString()) != OutputDataExceptionTypeEnum.ProviderNotFound)
					m_Log.Error("PostDataSync", ex);
				throw;
			}
		}

		public bool PostDataSync<T>(string requestUri, T data, CancellationToken cancellationToken = default(CancellationToken))
		{
			return Task.Run(async () => await PostDataAsync(requestUri, data, cancellationToken).ConfigureAwait(false)).GetAwaiter().GetResult();
		}

		// GET Support
		public async Task<T> GetDataAsync<T>(string requestUri, CancellationToken cancellationToken = default(CancellationToken))
		{
			try
			{
				cancellationToken.ThrowIfCancellationRequested();
				// This GetAsync overload takes the token, so with throttling on, a caller
				// cancellation is told apart from a time-out.
				using (HttpResponseMessage response = await GetAsync(requestUri, cancellationToken).ConfigureAwait(false))
				{
					response.EnsureSuccessStatusCode();
					using (HttpContent content = response.Content)
					{
						return DataFormatters.Count == 0 ? await content.ReadAsAsync<T>(cancellationToken).ConfigureAwait(false) : await content.ReadAsAsync<T>(DataFormatters, cancellationToken).ConfigureAwait(false);
					}
				}
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				m_Log.Debug("GetDataAsync had been cancelled");
				// Returns default(T) when the caller cancels; a time-out is logged and rethrown.
				return default(T);
			}
			catch (Exception ex)
			{
				m_Log.Error("GetDataAsync", ex);
				throw;
			}
		}

		public T GetDataSync<T>(string requestUri, CancellationToken cancellationToken = default(CancellationToken))
		{
			return Task.Run(async () => await GetDataAsync<T>(requestUri, cancellationToken).ConfigureAwait(false)).GetAwaiter().GetResult();
		}

		/// <summary>
		/// Reached only when a token is passed explicitly; unlike the one-argument wrapper, it
		/// checks the status itself and logs failures.
		/// </summary>
		public async Task<byte[]> GetByteArrayAsync(string requestUri, CancellationToken cancellationToken = default(CancellationToken))
		{
			try
			{
				cancellationToken.ThrowIfCancellationRequested();
				using (HttpResponseMessage response = await GetAsync(requestUri, cancellationToken).ConfigureAwait(false))
				{
					response.EnsureSuccessStatusCode();
					using (HttpContent content = response.Content)
					{
						return await content.ReadAsByteArrayAsync().ConfigureAwait(false);
					}
				}
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				m_Log.Debug("GetByteArrayAsync had been cancelled");
				return null;
			}
			catch (Exception ex)
			{
				m_Log.Error("GetByteArrayAsync", ex);
				throw;
			}
		}

		public byte[] GetByteArraySync(string requestUri, CancellationToken cancellationToken = default(CancellationToken))
		{
			return Task.Run(async () => await GetByteArrayAsync(requestUri, cancellationToken).ConfigureAwait(false)).GetAwaiter().GetResult();
		}

		/// <summary>
		/// Like GetByteArrayAsync above, this is reached only when a token is passed explicitly,
		/// and it decodes the body with the response's charset.
		/// </summary>
		public async Task<string> GetStringAsync(string requestUri, CancellationToken cancellationToken = default(CancellationToken))
		{
			try
			{
				cancellationToken.ThrowIfCancellationRequested();
				using (HttpResponseMessage response = await GetAsync(requestUri, cancellationToken).ConfigureAwait(false))
				{
					response.EnsureSuccessStatusCode();
					using (HttpContent content = response.Content)
					{
						return await content.ReadAsStringAsync().ConfigureAwait(false);
					}
				}
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				m_Log.Debug("GetStringAsync had been cancelled");
				return null;
			}
			catch (Exception ex)
			{
				m_Log.Error("GetStringAsync", ex);
				throw;
			}
		}

		public string GetStringSync(string requestUri, CancellationToken cancellationToken = default(CancellationToken))
		{
			return Task.Run(async () => await GetStringAsync(requestUri, cancellationToken).ConfigureAwait(false)).GetAwaiter().GetResult();
		}

		/// <summary>
		/// Has no members, so the formatter writes an empty object, for example {} in JSON.
		/// </summary>
		private class EmptyData
		{
		}
	}
}
