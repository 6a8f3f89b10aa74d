/*
 * Runs a named pipe server that accepts one client at a time, reads each message-mode request as
 * UTF-8 JSON text and writes back a JSON response followed by a form-feed separator. StartAsync
 * loops through the session: create the pipe, raise the listening event, wait for a connection,
 * start a background processor, feed requests into a blocking queue until the client leaves, then
 * stop the processor and disconnect so the same pipe instance can wait again. The reading loop and
 * the processor task share _requestQueue and _pipeStream. _pipeStreamLock guards replacing or
 * disconnecting the stream, and _processorLock guards starting and stopping the processor. Each
 * request's "metadata" object is removed before handling and copied onto its response.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json.Linq;

namespace NextGenOperations
{
    public class PipeServer : IDisposable
    {
        private const int ERROR_BROKEN_PIPE = 109;
        private const int PIPE_BUFSIZE = 8192;
        private const string PIPE_PREFIX = "oblera-ng-ops-";
        /// <summary>
        /// With a delay of 100 ms times the attempt number, failed creations wait 100, 200, 300 and
        /// 400 ms before retrying, and the fifth failure is rethrown.
        /// </summary>
        private const int PIPE_CREATE_MAX_RETRIES = 5;
        private const int PIPE_CREATE_RETRY_DELAY_MS = 100;
        private const int DISCONNECTION_CHECK_INTERVAL_MS = 1000;
        /// <summary>
        /// Appended after every response written to the client to mark where one JSON document
        /// ends.
        /// </summary>
        private const char SEPARATOR = '\f';

        // Stream and synchronization
        private NamedPipeServerStream _pipeStream;
        /// <summary>
        /// Linked to the token passed to StartAsync. It stays null until StartAsync runs, so Stop
        /// before that only drains the queue and disconnects.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Makes Dispose run its shutdown once. Later calls return at once.
        /// </summary>
        private volatile bool _disposed;

        // Request queue and processor
        private readonly BlockingCollection<string> _requestQueue;
        private Task _requestProcessorTask;
        /// <summary>
        /// Linked to the server token, so a server stop and a client disconnect both end the
        /// processor's wait on the queue.
        /// </summary>
        private CancellationTokenSource _requestProcessorCancellationTokenSource;
        private readonly object _pipeStreamLock = new object();
        private readonly object _processorLock = new object();

        public event Action OnPipeServerIsListening;
        public event Action OnClientConnected;
        public event Action<string> OnRequestReceived;
        public event Action<Exception> OnError;

        /// <summary>
        /// Reads the field without the lock and reports false while no stream exists.
        /// </summary>
        public bool IsConnected => _pipeStream?.IsConnected ?? false;

        public PipeServer()
        {
            _requestQueue = new BlockingCollection<string>();
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool PeekNamedPipe(
            SafePipeHandle hNamedPipe,
            byte[]? lpBuffer,
            uint nBufferSize,
            out uint lpBytesRead,
            out uint lpTotalBytesAvail,
            out uint lpBytesLeftThisMessage);

        /// <summary>
        /// The name is PIPE_PREFIX followed by the decimal process id, so a client that knows the
        /// server process id can build the same name.
        /// </summary>
        public static string GetPipeName(int processId)
        {
            return $"{PIPE_PREFIX}{processId}";
        }

        public static string GetPipeName()
        {
            return GetPipeName(System.Diagnostics.Process.GetCurrentProcess().Id);
        }

        /// <summary>
        /// Errors are reported through LogError and OnError rather than thrown. The method returns
        /// when the initial pipe cannot be created or when cancellation reaches
        /// WaitForConnectionAsync or the queue.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            string pipeName = GetPipeName();
            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            try
            {
                await CreatePipeAsync(pipeName);
            }
            catch (Exception ex)
            {
                LogError($"Failed to create initial pipe: {ex.Message}");
                OnError?.Invoke(ex);
                return;
            }

            while (!_cancellationTokenSource.Token.IsCancellationRequested)
            {
                try
                {
                    // Notify that the server is ready to accept a connection
                    OnPipeServerIsListening?.Invoke();

                    await WaitForConnectionAsync(_cancellationTokenSource.Token);
                    LogInfo($"Client connected to pipe {pipeName}");
                    OnClientConnected?.Invoke();

                    // Start request processor
                    StartRequestProcessor();

                    // Handle client requests until disconnection
                    await HandleClientRequestsAsync();

                    // Stop request processor when client disconnects
                    StopRequestProcessor();

                    LogInfo("Client disconnected, waiting for new connection...");
                }
                catch (OperationCanceledException)
                {
                    LogInfo("Server stopped");
                    return;
                }
                catch (Exception ex)
                {
                    LogError($"Error: {ex.Message}");
                    OnError?.Invoke(ex);

                    // Only I/O and disposal errors rebuild the pipe; other errors keep the current
                    // stream. If the rebuild itself fails, its exception leaves StartAsync after
                    // the finally block runs.
                    if (ex is IOException || ex is ObjectDisposedException)
                    {
                        await CreatePipeAsync(pipeName);
                    }
                }
                finally
                {
                    // Runs on every exit from an iteration, including the cancellation return. A
                    // server stream must be disconnected before it can wait for a new connection.
                    DisconnectClientForReuse();
                }
            }
        }

        /// <summary>
        /// Ends the current session by draining the queue and disconnecting, without cancelling the
        /// server token, so StartAsync can go back to waiting.
        /// </summary>
        public void DisconnectCurrentClient()
        {
            DisconnectClient();
        }

        public void Stop()
        {
            _cancellationTokenSource?.Cancel();
            DisconnectClient();
        }

        /// <summary>
        /// Wraps BeginWaitForConnection in a TaskCompletionSource because that call takes no token.
        /// The registration completes the task as cancelled, which makes StartAsync's await throw
        /// OperationCanceledException. The stream is captured under the lock so the callback ends
        /// the wait on the same instance even if _pipeStream is replaced later.
        /// </summary>
        private Task WaitForConnectionAsync(CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<bool>();
            var registration = default(CancellationTokenRegistration);

            lock (_pipeStreamLock)
            {
                var stream = _pipeStream;
                // A missing stream or an already-cancelled token yields a cancelled task, which
                // StartAsync treats as a server stop.
                if (stream is null || cancellationToken.IsCancellationRequested)
                {
                    tcs.TrySetCanceled();
                    return tcs.Task;
                }

                // Assigned before the wait begins so the callback's finally disposes this
                // registration and not the default one.
                registration = cancellationToken.Register(() => tcs.TrySetCanceled());

                try
                {
                    stream.BeginWaitForConnection(ar =>
                    {
                        try
                        {
                            stream.EndWaitForConnection(ar);
                            tcs.TrySetResult(true);
                        }
                        catch (ObjectDisposedException)
                        {
                            tcs.TrySetCanceled();
                        }
                        catch (Exception ex)
                        {
                            tcs.TrySetException(ex);
                        }
                        finally
                        {
                            registration.Dispose();
                        }
                    }, null);
                }
                catch (Exception ex)
                {
                    registration.Dispose();
                    tcs.TrySetException(ex);
                }
            }

            return tcs.Task;
        }

        /// <summary>
        /// Producer side of the queue. A null from ReadRequestAsync stands for end of stream,
        /// cancellation or a read error, and each of these ends the session. Add throws
        /// OperationCanceledException once the server token is cancelled, and that exception
        /// reaches StartAsync.
        /// </summary>
        private async Task HandleClientRequestsAsync()
        {
            while (IsConnected && !_cancellationTokenSource.Token.IsCancellationRequested)
            {
                // Read request from client
                string? rawRequest = await ReadRequestAsync();
                if (rawRequest == null)
                    break;

                // Queue the request for processing
                _requestQueue.Add(rawRequest, _cancellationTokenSource.Token);
                // Raised after queuing, so the processor may already be working on this request.
                OnRequestReceived?.Invoke(rawRequest);
            }
        }

        /// <summary>
        /// A processor that has not finished, for example after StopRequestProcessor timed out, is
        /// kept and no second one is started. Otherwise leftover requests are dropped before a new
        /// task starts with a fresh linked token.
        /// </summary>
        private void StartRequestProcessor()
        {
            lock (_processorLock)
            {
                // Keep the processor that is still running
                if (_requestProcessorTask is not null && !_requestProcessorTask.IsCompleted)
                {
                    return;
                }

                // Clear any stale requests
                while (_requestQueue.Count > 0)
                {
                    _requestQueue.TryTake(out _);
                }

                // The processor's own token ends it when its client leaves.
                _requestProcessorCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_cancellationTokenSource.Token);
                var token = _requestProcessorCancellationTokenSource.Token;
                _requestProcessorTask = Task.Run(async () => await ProcessRequestQueueAsync(token));
                LogInfo("Request processor started");
            }
        }

        /// <summary>
        /// Drains the queue first so the processor is not handed more work, then cancels its token.
        /// The caller's thread waits for the task to finish or for the timeout, and the task and
        /// its token source are released either way.
        /// </summary>
        private void StopRequestProcessor()
        {
            lock (_processorLock)
            {
                if (_requestProcessorTask is not null)
                {
                    // Clear any remaining requests
                    while (_requestQueue.Count > 0)
                    {
                        _requestQueue.TryTake(out _);
                    }

                    // Wait for the task to complete without blocking
                    try
                    {
                        // Cancelling the processor's token ends its wait in the queue; only a
                        // request still being handled can hold this wait, for up to 5 seconds.
                        _requestProcessorCancellationTokenSource.Cancel();
                        if (!_requestProcessorTask.Wait(TimeSpan.FromSeconds(5)))
                        {
                            LogError("Request processor did not stop within timeout");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogError($"Error stopping request processor: {ex.Message}");
                    }

                    _requestProcessorTask = null;
                    _requestProcessorCancellationTokenSource.Dispose();
                    LogInfo("Request processor stopped");
                }
            }
        }

        /// <summary>
        /// Consumer side of the queue. GetConsumingEnumerable blocks until a request arrives or the
        /// token is cancelled, and cancellation surfaces as the OperationCanceledException caught
        /// below. An error in one request is reported and the loop goes on, but a failed write ends
        /// the loop, and a new processor only starts after StopRequestProcessor clears this one.
        /// </summary>
        private async Task ProcessRequestQueueAsync(CancellationToken cancellationToken)
        {
            try
            {
                foreach (var request in _requestQueue.GetConsumingEnumerable(cancellationToken))
                {
                    // Requests taken while no client is connected are dropped, because their
                    // response could not be delivered.
                    if (request is null || !IsConnected)
                        continue;

                    try
                    {
                        // Process the request
                        JObject response = ProcessRequestAndCreateResponse(request);

                        // Log request
                        LogInfo($"Response created {response["metadata"]}");

                        // Write the response asynchronously
                        if (!await WriteResponseAsync(response, _cancellationTokenSource.Token).ConfigureAwait(false))
                        {
                            LogError("Failed to send response to client");
                            break;
                        }
                        LogInfo("Response sent");
                    }
                    catch (Exception ex)
                    {
                        LogError($"Error processing request: {ex.Message}");
                        OnError?.Invoke(ex);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when stopping
            }
            catch (Exception ex)
            {
                LogError($"Request processor encountered a fatal error: {ex.Message}");
            }
            // Do not set _requestProcessorTask = null here. StartRequestProcessor/StopRequestProcessor manages lifecycle.
        }

        /// <summary>
        /// Replaces any existing stream under the lock. It allows a single server instance, uses
        /// message mode so ReadRequestAsync can rely on IsMessageComplete, and uses asynchronous
        /// mode for the Begin calls. Exceptions other than IOException propagate at once.
        /// </summary>
        private async Task CreatePipeAsync(string pipeName)
        {
            int attempt = 0;
            while (attempt < PIPE_CREATE_MAX_RETRIES)
            {
                try
                {
                    lock (_pipeStreamLock)
                    {
                        if (_pipeStream is not null)
                        {
                            DisconnectPipeStreamUnsafe();
                            _pipeStream.Dispose();
                            _pipeStream = null;
                        }

                        _pipeStream = new NamedPipeServerStream(
                            pipeName,
                            PipeDirection.InOut,
                            1,
                            PipeTransmissionMode.Message,
                            PipeOptions.Asynchronous,
                            PIPE_BUFSIZE,
                            PIPE_BUFSIZE);
                    }
                    LogInfo($"Created pipe {pipeName}");
                    break;
                }
                catch (IOException) when (attempt < PIPE_CREATE_MAX_RETRIES - 1)
                {
                    await Task.Delay(PIPE_CREATE_RETRY_DELAY_MS * (attempt + 1));
                }
                attempt++;
            }
        }

        /// <summary>
        /// Collects one whole pipe message. A 20000-byte message arrives in reads of 8192, 8192 and
        /// 3616 bytes until IsMessageComplete is true. Decoding only after the last chunk keeps a
        /// multi-byte UTF-8 character split across reads intact.
        /// </summary>
        private async Task<string?> ReadRequestAsync()
        {
            var stream = _pipeStream;
            if (stream is null || !stream.IsConnected)
                return null;

            try
            {
                using var ms = new MemoryStream();
                byte[] buffer = new byte[PIPE_BUFSIZE];

                do
                {
                    int bytesRead = await ReadAsync(buffer, 0, buffer.Length, _cancellationTokenSource.Token);
                    // Zero bytes means the client closed, or ReadAsync found no stream or an
                    // already-cancelled token. Each of these ends the session.
                    if (bytesRead == 0)
                        return null;

                    ms.Write(buffer, 0, bytesRead);
                } while (!stream.IsMessageComplete);

                return Encoding.UTF8.GetString(ms.ToArray());
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                OnError?.Invoke(ex);
                return null;
            }
        }

        /// <summary>
        /// Same Begin/End wrapper as WaitForConnectionAsync, with one difference: a missing stream
        /// or an already-cancelled token returns 0, read as end of stream. Cancellation after
        /// registration gives a cancelled task, which ReadRequestAsync catches as
        /// OperationCanceledException.
        /// </summary>
        private Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<int>();
            var registration = default(CancellationTokenRegistration);

            lock (_pipeStreamLock)
            {
                var stream = _pipeStream;
                if (stream is null || cancellationToken.IsCancellationRequested)
                {
                    tcs.TrySetResult(0);
                    return tcs.Task;
                }

                registration = cancellationToken.Register(() => tcs.TrySetCanceled());

                try
                {
                    stream.BeginRead(buffer, offset, count, ar =>
                    {
                        try
                        {
                            tcs.TrySetResult(stream.EndRead(ar));
                        }
                        catch (ObjectDisposedException)
                        {
                            tcs.TrySetCanceled();
                        }
                        catch (Exception ex)
                        {
                            tcs.TrySetException(ex);
                        }
                        finally
                        {
                            registration.Dispose();
                        }
                    }, null);
                }
                catch (Exception ex)
                {
                    registration.Dispose();
                    tcs.TrySetException(ex);
                }
            }

            return tcs.Task;
        }

        /// <summary>
        /// Takes a snapshot of the stream under the lock and writes outside it. Every failure
        /// becomes false instead of an exception, so the processor decides whether to stop.
        /// </summary>
        private async Task<bool> WriteResponseAsync(JObject response, CancellationToken cancellationToken)
        {
            NamedPipeServerStream stream;
            lock (_pipeStreamLock)
            {
                stream = _pipeStream;
            }
            if (stream is null || !stream.IsConnected)
                return false;

            try
            {
                // The separator is a single byte once encoded, so the written buffer is the UTF-8
                // JSON text plus one byte.
                string messageWithSeparator = response.ToString() + SEPARATOR;
                byte[] buffer = Encoding.UTF8.GetBytes(messageWithSeparator);

                await stream.WriteAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                return true;
            }
            catch (OperationCanceledException)
            {
                LogInfo("Operation cancelled (normal during Stop/Dispose)");
                return false;
            }
            catch
            {
                LogError($"Error while writing response");
                return false;
            }
        }

        /// <summary>
        /// Used by Stop and DisconnectCurrentClient. It disconnects only a connected stream and
        /// ignores any error.
        /// </summary>
        private void DisconnectClient()
        {
            // Clear request queue
            while (_requestQueue.TryTake(out _)) { }

            lock (_pipeStreamLock)
            {
                DisconnectPipeStreamUnsafe();
            }
        }

        /// <summary>
        /// Unlike DisconnectClient, calls Disconnect whatever the connection state.
        /// InvalidOperationException counts as already disconnected and other errors are logged.
        /// The stream is kept so StartAsync can wait on it again.
        /// </summary>
        private void DisconnectClientForReuse()
        {
            // Clear request queue
            while (_requestQueue.TryTake(out _)) { }

            lock (_pipeStreamLock)
            {
                if (_pipeStream is not null)
                {
                    try
                    {
                        _pipeStream.Disconnect();
                    }
                    catch (InvalidOperationException)
                    {
                        // Already disconnected
                    }
                    catch (Exception ex)
                    {
                        LogError($"Error disconnecting: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Does not dispose or clear the field. CreatePipeAsync and Dispose do that after calling
        /// it.
        /// </summary>
        private void DisconnectPipeStreamUnsafe()
        {
            // Must be called with _pipeStreamLock held
            var stream = _pipeStream;
            if (stream is not null)
            {
                try
                {
                    if (stream.IsConnected)
                    {
                        stream.Disconnect();
                    }
                }
                catch
                {
                    // Ignore disconnect errors during cleanup
                }
            }
        }

        /// <summary>
        /// Every message is tagged "PipeServer" and passes the same STARTED status whatever the
        /// level.
        /// </summary>
        private void Log(string message, Util.LogLevel logLevel = Util.LogLevel.Info)
        {
            Util.Log("PipeServer", message, logLevel, SuccessAPIHelper.Status.STARTED);
        }

        private void LogInfo(string message) => Log(message, Util.LogLevel.Info);
        private void LogError(string message) => Log(message, Util.LogLevel.Error);

        /// <summary>
        /// The response carries either "result" from RequestHandler.HandleRequest or "error" with a
        /// "message". A null input is reported as invalid JSON, and a handler exception is stored
        /// with its full ToString text.
        /// </summary>
        private JObject GenerateResponseData(JObject? inputData)
        {
            var responseData = new JObject();

            void SetErrorResponse(string errorMessage)
            {
                var errorObject = new JObject
                {
                    ["message"] = errorMessage
                };
                responseData["error"] = errorObject;
            }

            if (inputData == null)
            {
                SetErrorResponse("Invalid JSON input");
                return responseData;
            }

            try
            {
                var result = RequestHandler.HandleRequest(inputData);
                responseData["result"] = result;
            }
            catch (Exception ex)
            {
                SetErrorResponse($"Error processing request data: {ex}");
            }

            return responseData;
        }

        /// <summary>
        /// Input that fails to parse leaves both request and metadata null, so the reply is
        /// {"error":{"message":"Invalid JSON input"}} with no metadata. A missing or empty opType
        /// keeps the metadata but nulls the request, so that client gets the same error with its
        /// metadata attached.
        /// </summary>
        private JObject ProcessRequestAndCreateResponse(string rawRequest)
        {
            // Will contain the request without the metadata
            JObject? request = null;
            // Will contain the metadata, which will be used in response
            JObject? metadata = null;

            try
            {
                JObject tmpRequest = JObject.Parse(rawRequest);

                // Extract and remove the metadata from the payload to avoid
                // confusing deserialization later and thanks avoid payload
                // clean up in every clients
                metadata = tmpRequest.Value<JObject>("metadata");
                // Removed before the request reaches the handler, so "metadata" only travels in
                // the response.
                tmpRequest.Remove("metadata");
                request = tmpRequest;

                string? opType = request["opType"]?.ToString();
                if (string.IsNullOrEmpty(opType))
                {
                    LogError($"Invalid JSON request received: Missing or empty opType, ignoring.");
                    request = null;
                }
                else
                {
                    LogInfo($"Request received, type: {opType} , metadata: {metadata}");
                }
            }
            catch (Exception ex)
            {
                LogError($"Invalid JSON request received: {ex.Message}, ignoring.");
            }

            JObject response = GenerateResponseData(request);

            // Process and attach metadata to the response
            if (metadata != null)
            {
                response["metadata"] = metadata;
            }

            return response;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing true, Stop cancels the loop first, then the stream is disconnected and
        /// disposed under the lock, and only after that are the processor and the server token
        /// source shut down. The finalizer path only releases the stream.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                Stop(); // Ensure cancellation token is cancelled
            }

            lock (_pipeStreamLock)
            {
                // Proper shutdown sequence
                DisconnectPipeStreamUnsafe();

                if (_pipeStream is not null)
                {
                    _pipeStream.Dispose();
                }
                _pipeStream = null;
            }

            if (disposing)
            {
                // Stop request processor
                StopRequestProcessor();

                _cancellationTokenSource?.Dispose();
            }

            _disposed = true;
        }

        /// <summary>
        /// Reaches only the stream cleanup, because it passes false.
        /// </summary>
        ~PipeServer()
        {
            Dispose(false);
        }
    }
}
