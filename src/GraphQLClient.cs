/*
 * Queues GraphQL queries and mutations and starts them from an Update pump that must be called
 * regularly after Initialize. Query and Mutate assign a sequential id, register the request in
 * pendingRequests, enqueue the id and await the request's completion source. Update dequeues at
 * most one id per call and runs the request, whose handler (InternalQueryData or
 * InternalMutateData) sends the operation and races it against a timeout and the suspension task.
 * The handler then parses the result via ClientExtensions and finishes the request on the main
 * thread through mainThreadExecutor, followed by cleanup of the id. Pausing the queue or
 * suspending the application stops dequeuing and holds response handling until resumed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using System.Reflection;
using System.Linq;
using SolmeNex.GraphQL.ClientInterface;

namespace SolmeNex.GraphQL.Client
{
    public class GraphQLClient : IGraphQLClient
    {
        /// <summary>
        /// Update drains this each call via RunPendingActions. Completions, failures, cleanups and
        /// onRequestCreated are all posted here from other threads.
        /// </summary>
        private readonly MinimalMainThreadExecutor mainThreadExecutor = new MinimalMainThreadExecutor();

        private IGraphQLClientTransport requestResponseTransport;
        private IGraphQLClientEvents externalEvents;

        /// <summary>
        /// requestQueue orders ids waiting to start. pendingRequests maps each live id to its
        /// request from enqueue until cleanup. inProgressRequests holds ids that Update dequeued
        /// and cleanup has not yet removed; it is a plain HashSet, touched only by Update and by
        /// CleanupRequest inside main-thread actions.
        /// </summary>
        private readonly ConcurrentQueue<long> requestQueue = new ConcurrentQueue<long>();
        private readonly ConcurrentDictionary<long, Request> pendingRequests = new ConcurrentDictionary<long, Request>();
        private readonly HashSet<long> inProgressRequests = new HashSet<long>();

        private const int AccessViolationRetryDelayMs = 100;
        private const int RequestQueuePausedRetryDelayMs = 1500;
        private const int TimeToWaitBeforeRetryProcessMs = 1000;
        private const int RequestIdPadLeft = 3;
        private const int MaxTriesForUserInitiatedRetryAccessViolation = 100;

        private bool initialized;
        private bool requestQueuePaused;
        /// <summary>
        /// Completed on suspension so that operations racing against it stop waiting. Replaced with
        /// a fresh source on resume and on Initialize.
        /// </summary>
        private TaskCompletionSource<object> gameActiveTask = new TaskCompletionSource<object>();
        private bool applicationSuspended;
        private bool applicationOnline;
        /// <summary>
        /// Last id handed out. Interlocked.Increment makes the first id 1 and keeps ids unique
        /// across threads.
        /// </summary>
        private long pendingRequestId;
        /// <summary>
        /// Counts lookups on the request maps and queue that had to be retried.
        /// </summary>
        private long asyncAccessViolations;

        /// <summary>
        /// 0 means no minimum; see GetEffectiveTimeoutMs.
        /// </summary>
        private int _minRequestTimeoutMs = 0;
        private string _endpoint;
        /// <summary>
        /// Raised through the main-thread executor for each new query or mutation, together with
        /// the endpoint it targets.
        /// </summary>
        internal static event Action<Request, string> onRequestCreated;

        public GraphQLClient(int minRequestTimeoutMs = 0)
        {
            SetMinRequestTimeoutMs(minRequestTimeoutMs);
        }

        void IGraphQLClient.Initialize(string endpoint, string accessToken, Dictionary<string, string> customAppHeaders, IGraphQLClientEvents logger)
        {
            // Initialize can run only once. The logger becomes the sink for all logging and
            // request outcomes, and the HTTP transport is built from the endpoint, token and
            // headers.
            if (initialized)
            {
                throw new InvalidOperationException("GraphQLClient already was initialized");
            }
            if (logger == null)
            {
                throw new ArgumentNullException("Logger was null. Must be defined.");
            }
            this.externalEvents = logger;

            _endpoint = endpoint;
            this.requestResponseTransport = new HttpTransport()
            {
                Endpoint = endpoint,
                AccessToken = accessToken,
                CustomAppHeaders = customAppHeaders
            };

            gameActiveTask = new TaskCompletionSource<object>();

            this.initialized = true;
        }

        void IGraphQLClient.SetCustomAppHeaders(Dictionary<string, string> customAppHeaders)
        {
            if (!this.initialized)
                throw new NotInitializedException();

            this.requestResponseTransport.CustomAppHeaders = customAppHeaders;
        }

        #region Timeout Handling
        private void SetMinRequestTimeoutMs(int minRequestTimeoutMs)
        {
            _minRequestTimeoutMs = minRequestTimeoutMs;
            // A non-positive value leaves the static HttpRequestManager timeout untouched. A
            // positive one is set there and is also used as the per-request floor.
            if (minRequestTimeoutMs > 0)
            {
                HttpRequestManager.SetQueryTimeout(TimeSpan.FromMilliseconds(minRequestTimeoutMs));
            }
        }

        private int GetEffectiveTimeoutMs(int requestTimeoutMs)
        {
            // For example, a request asking 2000 ms with a minimum of 5000 gets 5000. With a
            // minimum of 0 the request's own value is used.
            return Math.Max(requestTimeoutMs, _minRequestTimeoutMs);
        }
        #endregion

        public void Update(float deltaTime)
        {
            if (!this.initialized)
                return;

            // Runs before the pause and suspension check, so completions and failures already
            // posted are still delivered while the queue is held.
            mainThreadExecutor.RunPendingActions();

            if (requestQueuePaused || applicationSuspended || requestQueue.Count <= 0)
            {
                return;
            }

            long nextRequestId;
            // A mutation, or a request type marked with ExclusiveFetchRequestAttribute, that is
            // still in progress blocks the whole queue until cleanup removes it. Plain queries do
            // not block, so several can be in flight at once.
            foreach(long requestId in inProgressRequests)
            {
                Request anyRequest;
                while (!this.pendingRequests.TryGetValue(requestId, out anyRequest))
                {
                    // should never take more than one retry, but if it did, dont overhwhelm anything with extra logging
                    Interlocked.Increment(ref asyncAccessViolations);
                }
                if (anyRequest.requestType == RequestType.mutation)
                {
                    this.externalEvents.LogVerbose(string.Format("Mutation {0} is in progress. Waiting until next frame...", anyRequest.GetType()));

                    return;
                }
                else if (anyRequest.GetType().GetCustomAttributes(typeof(ExclusiveFetchRequestAttribute), true).Any())
                {
                    this.externalEvents.LogVerbose(string.Format("Exclusive request {0} is in progress. Waiting until next frame...", anyRequest.GetType()));

                    return;
                }
            }

            if (!this.requestQueue.TryDequeue(out nextRequestId))
            {
                Interlocked.Increment(ref asyncAccessViolations);
                return;
            }

            // Recorded before the request starts so the next Update sees it. CleanupRequest
            // removes it.
            this.inProgressRequests.Add(nextRequestId);
            // Not awaited. ProcessRequest logs any exception itself.
            _ = ProcessRequest(nextRequestId);
        }

        private async Task ProcessRequest(long requestId)
        {
            try
            {
                Request request = null;
                while (!this.pendingRequests.TryGetValue(requestId, out request))
                {
                    // should never take more than one retry, but if it did, dont overhwhelm anything with extra logging
                    Interlocked.Increment(ref asyncAccessViolations);
                    await Task.Delay(AccessViolationRetryDelayMs);
                }
                // Runs the request. The handler subscribed to performRequestCalled in Query or
                // Mutate does the network work.
                request.PerformRequest();
            }
            catch(Exception e)
            {
                this.externalEvents?.LogError(e);
                throw;
            }
        }

        #region Fetch Requests
        public async Task<TBackend> Query<TBackend>(IQueryRequest requestBase) where TBackend : class, IGraphQLModel
        {
            if (!this.initialized)
                throw new NotInitializedException();

            var request = requestBase as QueryRequest;
            long requestId = Interlocked.Increment(ref this.pendingRequestId);
            request.SetRequestId(requestId);
            // Subscribed before queuing so the handler is in place when Update starts the request.
            // It is removed again on success or failure.
            request.performRequestCalled += this.InternalQueryData<TBackend>;

            mainThreadExecutor.RunOnMainThread(() => onRequestCreated?.Invoke(request, _endpoint));

            // TryAdd fails only if the id is already present. It then retries every 100 ms,
            // logging the access-violation state.
            while (!this.pendingRequests.TryAdd(requestId, request))
            {
                request.SetRequestState(RequestState.ProcessingAccessViolation);
                LogRequestState(requestId, request.requestState);
                await Task.Delay(AccessViolationRetryDelayMs);
            }
            request.SetRequestState(RequestState.ProcessingOnClientReady);
            LogRequestState(requestId, request.requestState);
            this.requestQueue.Enqueue(requestId);
            // Awaiting rethrows any failure that ErrorOutQuery set.
            await request.taskCompletionSource.Task;
            return request.taskCompletionSource.Task.Result as TBackend;
        }

        public async Task<TFrontend> Query<TBackend, TFrontend>(IQueryRequest requestBase) where TBackend : class, IGraphQLModel where TFrontend : class
        {
            // Runs the plain query, waits out any pause or suspension, and then hands the backend
            // model to the request's own conversion.
            if (!typeof(IRequestWithResultConversion<TBackend, TFrontend>).IsAssignableFrom(requestBase.GetType()))
                throw new ArgumentException($"Input parameter type {requestBase.GetType()} did not implement IRequestWithResultConversion");

            TBackend result = await Query<TBackend>(requestBase);
            var query = requestBase as QueryRequest;
            IRequestWithResultConversion<TBackend, TFrontend> conversion = requestBase as IRequestWithResultConversion<TBackend, TFrontend>;
            await WaitUntilRequestQueueIsResumed(query.cancellationToken, query.GetType().ToString());
            return await conversion.ConvertResponseModel(result);
        }

        private async void InternalQueryData<TBackend>(QueryRequest request) where TBackend : class, IGraphQLModel
        {
            try
            {
                request.SetRequestState(RequestState.ProcessingRequest);
                LogRequestState(request.requestId, request.requestState);

                // The offline check is inside the try, so it fails the query through ErrorOutQuery
                // instead of throwing to anyone.
                if (!applicationOnline && !request.forceRequestWhenOffline)
                {
                    throw new OfflineException($"Query {request.GetType()} could not be processed as we are not online, and forceRequestWhenOffline is false.");
                }

                // The request consists of the query object's persisted id and class name, plus the
                // variables from GetParams.
                var graphqlQuery = new GraphQLQuery
                {
                    docId = request.query.GetPersistedQueryID().ToString(),
                    operationName = request.query.GetType().Name,
                    variables = request.query.GetParams()
                };

                Task<GraphQLResponseStream> queryTask = ExecuteAsync(graphqlQuery);

                // Apply minimum timeout
                int timeoutMs = GetEffectiveTimeoutMs(request.GetTimeoutMs());
                Task timeoutTask = Task.Delay(timeoutMs);
                // Whichever finishes first decides the outcome. On suspend or timeout the HTTP
                // task is abandoned, not cancelled.
                // The source is read once: a resume may replace it before this method goes on.
                Task suspendedTask = gameActiveTask.Task;
                Task completedTask = await Task.WhenAny(queryTask, suspendedTask, timeoutTask);

                if (completedTask == suspendedTask)
                {
                    throw new ApplicationSuspendedException($"Query {request.GetType()} was cancelled after the application was suspended.");
                }

                if (completedTask == timeoutTask)
                {
                    throw new TimeoutException($"Query {request.GetType()} timed out after {timeoutMs}ms.");
                }

                request.SetRequestState(RequestState.ProcessingResponse);
                LogRequestState(request.requestId, request.requestState);

                // We dont want to write to the response object while the request queue is paused, since it causes synchronous read to fail
                await WaitUntilRequestQueueIsResumed(request.cancellationToken, request.GetType().ToString());

                // Result does not block here, because WhenAny showed the task finished. A faulted
                // query task rethrows here wrapped in AggregateException and lands in the general
                // catch.
                string dataString = ClientExtensions.ExtractDataStringFromResponse(queryTask.Result.InitialResponse);
                request.RegisterRawResponseData(dataString);
                var resultObject = ClientExtensions.ProcessModel(dataString, typeof(TBackend));

                // Checked after parsing but before completion, so a cancelled request fails
                // through ErrorOutQuery with OperationCanceledException.
                request.cancellationToken.ThrowIfCancellationRequested();

                mainThreadExecutor.RunOnMainThread(() =>
                {
                    // This check finishes a request only once. A later run of the handler for the
                    // same request then does nothing.
                    if (!request.taskCompletionSource.Task.IsCompleted)
                    {
                        request.performRequestCalled -= this.InternalQueryData<TBackend>;
                        request.taskCompletionSource.TrySetResult(resultObject);
                        externalEvents.OnRequestSucceeded(request);
                        CleanupRequest(request.requestId, request);
                    }
                });
            }
            catch(ApplicationSuspendedException e)
            {
                // Suspension is retried without limit: log it, wait for the queue to resume, pause
                // one more second, then run the request again. The id stays in pendingRequests and
                // inProgressRequests throughout.
                externalEvents.LogVerbose($"[{request.requestId.ToString().PadLeft(RequestIdPadLeft, '0')}] Retry-able exception encountered: {e.GetType()}: {e.Message}");

                request.RegisterException(e);
                request.SetRequestState(RequestState.Waiting);
                LogRequestState(request.requestId, request.requestState);
                try
                {
                    await WaitUntilRequestQueueIsResumed(request.cancellationToken, request.GetType().ToString());
                }
                catch (OperationCanceledException cancelled)
                {
                    // Cancelled while waiting to retry: the query fails, as in the catch below.
                    this.ErrorOutQuery<TBackend>(request, cancelled);
                    return;
                }
                await Task.Delay(TimeToWaitBeforeRetryProcessMs);
                request.PerformRequest();
            }
            catch(Exception e)
            {
                // Timeout, offline, parse, server and cancellation errors all end the query here.
                this.ErrorOutQuery<TBackend>(request, e);
            }
        }

        private void ErrorOutQuery<TBackend>(QueryRequest request, Exception e) where TBackend : class, IGraphQLModel
        {
            // The error is recorded at once. The main-thread action logs it, unsubscribes the
            // handler, faults the awaited task and frees the id; TrySetException does nothing if
            // the task already finished.
            request.RegisterException(e);
            mainThreadExecutor.RunOnMainThread(() =>
            {
                externalEvents.LogInfo(e);
                request.performRequestCalled -= this.InternalQueryData<TBackend>;
                request.taskCompletionSource.TrySetException(e);
                externalEvents.OnRequestFailed(request);
                CleanupRequest(request.requestId, request);
            });
        }
        #endregion

        #region Mutate Requests

        public async Task<TBackend> Mutate<TBackend>(IMutationRequest requestBase) where TBackend : class, IGraphQLModel
        {
            if (!this.initialized)
                throw new NotInitializedException();

            var request = requestBase as MutationRequest;
            long requestId = Interlocked.Increment(ref this.pendingRequestId);
            request.SetRequestId(requestId);
            request.performRequestCalled += this.InternalMutateData<TBackend>;

            mainThreadExecutor.RunOnMainThread(() => onRequestCreated?.Invoke(request, _endpoint));

            while (!this.pendingRequests.TryAdd(requestId, request))
            {
                request.SetRequestState(RequestState.ProcessingAccessViolation);
                LogRequestState(request.requestId, request.requestState);
                await Task.Delay(AccessViolationRetryDelayMs);
            }
            request.SetRequestState(RequestState.ProcessingOnClientReady);
            LogRequestState(request.requestId, request.requestState);
            this.requestQueue.Enqueue(requestId);
            await request.taskCompletionSource.Task;
            return request.taskCompletionSource.Task.Result as TBackend;
        }

        public async Task<TFrontend> Mutate<TBackend, TFrontend>(IMutationRequest requestBase) where TBackend : class, IGraphQLModel where TFrontend : class
        {
            if (!typeof(IRequestWithResultConversion<TBackend, TFrontend>).IsAssignableFrom(requestBase.GetType()))
                throw new ArgumentException($"Input parameter type {requestBase.GetType()} did not implement IRequestWithResultConversion");

            TBackend result = await Mutate<TBackend>(requestBase);
            var mutation = requestBase as MutationRequest;
            IRequestWithResultConversion<TBackend, TFrontend> conversion = requestBase as IRequestWithResultConversion<TBackend, TFrontend>;
            await WaitUntilRequestQueueIsResumed(mutation.cancellationToken, mutation.GetType().ToString());
            return await conversion.ConvertResponseModel(result);
        }

        private async void InternalMutateData<T>(MutationRequest request) where T : class, IGraphQLModel
        {
            try
            {
                request.SetRequestState(RequestState.ProcessingRequest);
                LogRequestState(request.requestId, request.requestState);

                if (!applicationOnline && !request.forceRequestWhenOffline)
                {
                    throw new OfflineException($"Query {request.GetType()} could not be processed as we are not online, and forceRequestWhenOffline is false.");
                }

                var graphqlMutation = new GraphQLMutation
                {
                    docId = request.mutation.GetPersistedQueryID().ToString(),
                    operationName = request.mutation.GetType().Name,
                    variables = request.mutation.GetParams()
                };

                Task<GraphQLResponseStream> mutateTask = ExecuteAsync(graphqlMutation);

                // Apply minimum timeout
                int timeoutMs = GetEffectiveTimeoutMs(request.GetTimeoutMs());
                Task timeoutTask = Task.Delay(timeoutMs);
                // The source is read once: a resume may replace it before this method goes on.
                Task suspendedTask = gameActiveTask.Task;
                Task completedTask = await Task.WhenAny(mutateTask, suspendedTask, timeoutTask);

                if (completedTask == suspendedTask)
                {
                    throw new ApplicationSuspendedException($"Mutate operation {request.GetType()} was cancelled after the application was suspended.");
                }

                if (completedTask == timeoutTask)
                {
                    throw new TimeoutException($"Mutate operation {request.GetType()} timed out after {timeoutMs}ms.");
                }

                request.SetRequestState(RequestState.ProcessingResponse);
                LogRequestState(request.requestId, request.requestState);

                // We only want to handle this on the main thread, since changes to local player might need to be synchonized taking place on the Main Thread.
                await WaitUntilRequestQueueIsResumed(request.cancellationToken, request.GetType().ToString());

                // Awaiting the finished task rethrows its original exception, not an
                // AggregateException, so connectivity errors keep their type for the retry check.
                string dataString = ClientExtensions.ExtractDataStringFromResponse((await mutateTask).InitialResponse);
                request.RegisterRawResponseData(dataString);
                var resultObject = ClientExtensions.ProcessModel(dataString, typeof(T));

                request.cancellationToken.ThrowIfCancellationRequested();

                mainThreadExecutor.RunOnMainThread(() =>
                {
                    // Mutations can be sent not only by the queue, but as defined by system callbacks as well. In such cases, we want to avoid processing requests that have been invoked multiple times.
                    if (!request.taskCompletionSource.Task.IsCompleted)
                    {
                        request.performRequestCalled -= this.InternalMutateData<T>;
                        request.taskCompletionSource.TrySetResult(resultObject);
                        externalEvents.OnRequestSucceeded(request);
                        CleanupRequest(request.requestId, request);
                    }
                });
            }
            catch(Exception e)
            {
                // Only timeout, suspension and connectivity failures are candidates for retry.
                // Server, parse, offline and cancellation errors fail at once.
                if (e is TimeoutException ||
                    e is ApplicationSuspendedException ||
                    e is GraphQLConnectivityException)
                {
                    await RetryOrErrorOutMutationAsync<T>(request, e);
                }
                else
                {
                    this.ErrorOutMutation<T>(request, e);
                }
            }
        }

        private async Task RetryOrErrorOutMutationAsync<T>(MutationRequest request, Exception e) where T : class, IGraphQLModel
        {
            // A retry requires client mutation id support and fewer than 3 attempts. For example,
            // with attemptsPerformed at 3 the mutation fails even though its error is retryable.
            if (!request.SupportsClientMutationId() || request.attemptsPerformed >= 3)
            {
                this.ErrorOutMutation<T>(request, e);
            }
            else
            {
                externalEvents.LogVerbose($"[{request.requestId.ToString().PadLeft(RequestIdPadLeft, '0')}] Retry-able exception encountered: {e.GetType()}: {e.Message}");

                request.RegisterException(e);
                request.SetRequestState(RequestState.Waiting);
                LogRequestState(request.requestId, request.requestState);
                try
                {
                    await WaitUntilRequestQueueIsResumed(request.cancellationToken, request.GetType().ToString());
                }
                catch (OperationCanceledException cancelled)
                {
                    // Cancelled while waiting to retry: the mutation fails and frees the queue.
                    this.ErrorOutMutation<T>(request, cancelled);
                    return;
                }
                await Task.Delay(TimeToWaitBeforeRetryProcessMs);
                // Runs the same request object again, still registered under its original id.
                request.PerformRequest();
            }
        }

        private void ErrorOutMutation<T>(MutationRequest request, Exception e) where T : class, IGraphQLModel
        {
            // Mirrors ErrorOutQuery: it records the error now, then on the main thread logs it,
            // unsubscribes the handler, faults the task and frees the id.
            request.RegisterException(e);
            mainThreadExecutor.RunOnMainThread(() =>
            {
                externalEvents.LogInfo(e);
                request.performRequestCalled -= this.InternalMutateData<T>;
                request.taskCompletionSource.TrySetException(e);
                externalEvents.OnRequestFailed(request);
                CleanupRequest(request.requestId, request);
            });
        }
        #endregion

        private async Task<GraphQLResponseStream> ExecuteAsync(GraphQLRequest request)
        {
            // BEWARE: Could deadlock if the MainThreadDispatcher is waiting for us.
            if(this.mainThreadExecutor != null)
            {
                return await Task.Run(() =>
                {
                    return this.requestResponseTransport.ExecuteAsync(request, this.mainThreadExecutor);
                });
            }
            return await this.requestResponseTransport.ExecuteAsync(request, this.mainThreadExecutor);
        }

        private void CleanupRequest(long requestId, Request request)
        {
            // Called only from main-thread actions. Removing the id from inProgressRequests lets
            // Update start the next request after a mutation or exclusive request; the dictionary
            // removal is started without being awaited.
            _ = this.CleanupRequestAsync(requestId, request);
            this.inProgressRequests.Remove(requestId);
        }

        private async Task CleanupRequestAsync(long requestId, Request request)
        {
            try {
                Request result;
                // An entry that an earlier cleanup of the same request removed is not waited for.
                while (!this.pendingRequests.TryRemove(requestId, out result) && this.pendingRequests.ContainsKey(requestId))
                {
                    // should never take more than one retry, but if it did, dont overhwhelm anything with extra logging
                    // we purposely log really slowly on the cleanup, because the next access violation will likely be the one that we see in the log.
                    request.SetRequestState(RequestState.ProcessingCleanupFailed);
                    LogRequestState(request.requestId, request.requestState);
                    await Task.Delay(AccessViolationRetryDelayMs);
                }
                request.SetRequestState(RequestState.ProcessingCleanupComplete);
                LogRequestState(request.requestId, request.requestState);
                
            }
            // A lot of exceptions seems to be thrown when cleaning up -- Catch any and log them...
            catch(Exception e)
            {
                this.externalEvents.LogError(e);
            }
        }

        private async Task WaitUntilRequestQueueIsResumed(CancellationToken cancellationToken, string operationType)
        {
            // Polls every 1.5 s while paused or suspended. The token is checked only after each
            // delay, so when nothing is paused this returns at once without checking cancellation.
            while (requestQueuePaused || applicationSuspended)
            {
                await Task.Delay(RequestQueuePausedRetryDelayMs);
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        public async Task ResetRequestForUserInitiatedRetryAsync(Request request)
        {
            uint tries = 0;
            while (this.pendingRequests.ContainsKey(request.requestId))
            {
                await Task.Delay(AccessViolationRetryDelayMs);
                ++tries;
                if (tries >= MaxTriesForUserInitiatedRetryAccessViolation)
                {
                    // Integer arithmetic: 100 tries * 100 ms / 1000 reports 10.
                    var totalTimeWaitedSeconds = tries * AccessViolationRetryDelayMs / 1000;
                    throw new Exception($"Waited for {totalTimeWaitedSeconds} but the request you tried to reset was still in the request queue.\r\n" +
                        "                        Normally it immediately (but asynchronously) gets cleaned up after we mark the request as complete.\r\n" +
                        "                        This should never happen. Time for some debugging!");
                }
            }
            request.ResetStateForUserInitiatedRetry();
        }

        public void PauseRequestQueue()
        {
            if (!this.initialized)
                throw new NotInitializedException();

            // Stops Update from dequeuing and holds response handling in
            // WaitUntilRequestQueueIsResumed. Network calls already in flight continue.
            this.requestQueuePaused = true;
            this.externalEvents.LogVerbose("Paused processing new online requests");
        }

        public void ResumeRequestQueue()
        {
            if (!this.initialized)
                throw new NotInitializedException();

            this.requestQueuePaused = false;
            this.externalEvents.LogVerbose("Resumed processing new online requests");
        }

        public void OnApplicationSuspended()
        {
            if (!this.initialized)
                throw new NotInitializedException();

            this.externalEvents.LogVerbose("Application was suspended");
            this.applicationSuspended = true;
            // Completing the task wakes every operation racing on it, so each throws
            // ApplicationSuspendedException. SetResult throws if the task is already completed, so
            // suspend and resume must alternate.
            this.gameActiveTask.SetResult(null);
        }

        public void OnApplicationResumed()
        {
            if (!this.initialized)
                throw new NotInitializedException();

            this.externalEvents.LogVerbose("Application was no longer suspended");

            this.applicationSuspended = false;
            // Operations that read the old task keep seeing it completed. Only operations started
            // after this race against the next suspension.
            this.gameActiveTask = new TaskCompletionSource<object>();
        }

        private void LogRequestState(long requestId, RequestState requestState)
        {
            // The lookup misses after cleanup, leaving the type blank. The state is right-aligned
            // to 10 characters and the id padded to 3 digits, so id 7 logs as [007].
            this.pendingRequests.TryGetValue(requestId, out var request);
            var typeStr = request?.GetType().ToString() ?? string.Empty;
            this.externalEvents.LogVerbose($"[{requestId.ToString().PadLeft(RequestIdPadLeft,'0')}] {requestState.ToVerboseLogFormat(),10} {typeStr}");
        }

        public void SetApplicationOnline()
        {
            // The flag starts false, so every request fails as offline until this is called,
            // unless it sets forceRequestWhenOffline.
            this.applicationOnline = true;
        }

        public void SetApplicationOffline()
        {
            this.applicationOnline = false;
        }


    }
}
