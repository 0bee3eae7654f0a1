/*
 * Runs JSON-RPC over one newline-delimited UTF-8 stream, matching replies to waiting calls by
 * numeric id. The read loop started by the constructor parses each line: objects with a string
 * method go to OnNotification, objects with an id complete the matching call, and unparseable
 * lines are reported through OnError and skipped. Call registers a completion source under a fresh
 * id, writes the request under a lock and awaits the reply. When reading fails or the stream ends,
 * every waiting call is cancelled and the client is marked closed, so later calls throw at once.
 */
using SelnoTro.WalletBackend;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SelnoTro
{
	class JsonRpcStreamClient : IJsonRpcClient
	{
		private System.IO.TextReader reader;
		private System.IO.TextWriter writer;
		/// <summary>
		/// Serializes writes so lines from concurrent calls never interleave.
		/// </summary>
		private SemaphoreSlim writerLock = new SemaphoreSlim(1, 1);
		/// <summary>
		/// Set once on the first failure; read and written only under the callQueue lock.
		/// </summary>
		private bool closed = false;
		/// <summary>
		/// The first id handed out is 1, since Call increments before use.
		/// </summary>
		private int call_id = 0;
		/// <summary>
		/// Pending calls keyed by request id; every access locks on this dictionary.
		/// </summary>
		private System.Collections.Generic.Dictionary<uint, TaskCompletionSource<JsonDocument>> callQueue = new System.Collections.Generic.Dictionary<uint, TaskCompletionSource<JsonDocument>>();

		/// <summary>
		/// OnError fires for each read, parse or handler error, while OnFailed fires only once,
		/// when the connection is lost.
		/// </summary>
		public System.EventHandler<JsonRpcErrorEventArgs> OnError;
		public System.EventHandler OnFailed;

		public System.EventHandler<System.Tuple<string, JsonElement>> OnNotification;

		public JsonRpcStreamClient(System.IO.Stream inputStream, System.IO.Stream outputStream)
		{
			reader = new System.IO.StreamReader(inputStream, System.Text.Encoding.UTF8, false);
			// No byte order mark is written, AutoFlush sends each line at once, and "\n" ends each
			// message.
			writer = new System.IO.StreamWriter(outputStream, new System.Text.UTF8Encoding(false))
			{
				AutoFlush = true,
				NewLine = "\n"
			};
			ReadLoop();
		}
		public JsonRpcStreamClient(System.IO.Stream stream)
		{
			reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8, false);
			writer = new System.IO.StreamWriter(stream, new System.Text.UTF8Encoding(false))
			{
				AutoFlush = true,
				NewLine = "\n"
			};
			ReadLoop();
		}

		/// <summary>
		/// Cancelling makes each awaiting Call throw TaskCanceledException; reportFailure limits
		/// the events to the first failure.
		/// </summary>
		void HandleFailure(System.Exception ex)
		{
			bool reportFailure = false;
			lock (callQueue)
			{
				foreach (var call in callQueue.Values)
				{
					call.TrySetCanceled();
				}
				callQueue.Clear();
				reportFailure = !closed;
				closed = true;
			}
			if (reportFailure)
			{
				var arg = new JsonRpcErrorEventArgs(ex);
				OnError?.Invoke(this, arg);
				OnFailed?.Invoke(this, arg);
			}
		}

		async void ReadLoop()
		{
			while (true)
			{
				string json;
				try
				{
					json = await reader.ReadLineAsync();
				}
				catch (System.Exception ex)
				{
					HandleFailure(ex);
					break;
				}
				// A null line means the stream ended.
				if (json == null)
				{
					HandleFailure(new System.IO.EndOfStreamException());
					break;
				}
				JsonDocument doc;
				try
				{
					doc = JsonDocument.Parse(json);
				}
				catch (JsonException jex)
				{
					OnError?.Invoke(this, new JsonRpcErrorEventArgs(jex));
					continue;
				}
				var root = doc.RootElement;
				// Checked before id, so a message carrying both a method and an id is handled as a
				// notification.
				if (root.TryGetProperty("method", out JsonElement prop) && prop.ValueKind == JsonValueKind.String)
				{
					string method = prop.GetString();
					JsonElement @params;
					root.TryGetProperty("params", out @params);
					try
					{
						OnNotification?.Invoke(this, new System.Tuple<string, JsonElement>(method, @params));
					}
					catch (System.Exception ex)
					{
						OnError?.Invoke(this, new JsonRpcErrorEventArgs(ex));
					}
				}
				else if (root.TryGetProperty("id", out JsonElement id))
				{
					// Ids that do not fit a uint and replies whose call already finished are
					// dropped.
					if (id.TryGetUInt32(out uint call_id))
					{
						TaskCompletionSource<JsonDocument> taskCompletionSource;
						lock (this.callQueue)
						{
							if (!callQueue.TryGetValue(call_id, out taskCompletionSource))
							{
								taskCompletionSource = null;
							}
						}
						// Completed outside the lock; the caller's continuation runs
						// asynchronously, so it does not block this loop.
						taskCompletionSource?.TrySetResult(doc);
					}
				}
			}
		}

		public async Task<JsonElement> Call(string method, params object[] @params)
		{
			int call_id = System.Threading.Interlocked.Increment(ref this.call_id);
			TaskCompletionSource<JsonDocument> resultCompletionSource = new TaskCompletionSource<JsonDocument>(TaskCreationOptions.RunContinuationsAsynchronously);
			var request = JsonSerializer.Serialize(new JsonRpcRequest()
			{
				id = (uint)call_id,
				method = method,
				@params = @params
			});
			// Checked in the same lock HandleFailure uses, so no call can be registered after the
			// queue was cleared.
			lock (callQueue)
			{
                if(closed)
                    throw new System.InvalidOperationException("The RPC connection has failed");
				// Registered before writing so even a very fast reply finds its entry.
				callQueue[(uint)call_id] = resultCompletionSource;
			}
			try
			{
				await writerLock.WaitAsync();
				try
				{
					await writer.WriteLineAsync(request);
				}
				finally
				{
					writerLock.Release();
				}
				var result = await resultCompletionSource.Task;

				var root = result.RootElement;
				// An absent or null error counts as success.
				if (root.TryGetProperty("error", out JsonElement error) && error.ValueKind != JsonValueKind.Null)
				{
					throw new JsonRpcException(method, error);
				}
				return root.GetProperty("result");
			}
			finally
			{
				// Removes the entry whether the call succeeded, failed or was cancelled.
				lock (callQueue)
				{
					callQueue.Remove((uint)call_id);
				}
			}
		}
	}

	/// <summary>
	/// ErrorCode and ErrorMessage are read lazily and throw if the error object lacks those
	/// members; the message falls back to the raw JSON text, so error 42 gives "RPC m failed: 42".
	/// </summary>
	class JsonRpcException : System.InvalidOperationException
	{
		public JsonElement ErrorObject { get; private set; }
		public int ErrorCode => ErrorObject.GetProperty("code").GetInt32();
		public string ErrorMessage => ErrorObject.GetProperty("message").GetString();
		public string Method { get; private set; }

		private static string GetExceptionMessage(string method, JsonElement errorObject)
		{
			if (errorObject.ValueKind == JsonValueKind.Object &&
				errorObject.TryGetProperty("message", out JsonElement message) &&
				message.ValueKind == JsonValueKind.String)
				return $"RPC {method} failed: {message.GetString()}";
			return $"RPC {method} failed: {errorObject}";
		}

		public JsonRpcException(string method, JsonElement errorObject)
			: base(GetExceptionMessage(method, errorObject))
		{
			this.Method = method;
			this.ErrorObject = errorObject;
		}
	}

	class JsonRpcErrorEventArgs : System.EventArgs
	{
		public System.Exception Exception { get; private set; }
		public JsonRpcErrorEventArgs(System.Exception exception)
		{
			this.Exception = exception;
		}
	}
}
