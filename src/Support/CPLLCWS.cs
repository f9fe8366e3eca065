/*
 * Keeps one websocket client session at a time for callers that work through callbacks. Link
 * stores a ws or wss URL. Open starts a background thread that connects with growing retry delays,
 * raises onOpened, then reads messages and hands them to onBytesReceived or onMessageReceived
 * until the connection drops or is stopped. Send and SendBytes reach the current session's
 * transport under _sendLock, and they call Open when no session exists. Close and Dispose detach
 * the session under _sync, close and abort its transport, cancel it and join its thread; onClosed
 * fires at most once per session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using WebSocketException = System.Net.WebSockets.WebSocketException;

namespace SOLNOTEC.Support
{
	public class CPLLCWS : IDisposable
	{
		/// <summary>
		/// Set true once a connect succeeds and false when the session ends or is closed; this
		/// class never reads it.
		/// </summary>
		public bool Connected { get; set; }
		/// <summary>
		/// ConnectTimeout, SendTimeout and MaxRetryDelay are in seconds; zero or less falls back to
		/// 10, 10 and 30 where they are used.
		/// </summary>
		public int ConnectTimeout { get; set; } = 10;
		public int SendTimeout { get; set; } = 10;
		public int MaxRetryDelay { get; set; } = 30;

		/// <summary>
		/// Read at every connect attempt: true picks ClientSocketTransport, false picks
		/// ManagedSocketTransport.
		/// </summary>
		public bool UseOwnClient { get; set; }

		/// <summary>
		/// Null or empty requests no subprotocol.
		/// </summary>
		public string SubProtocol { get; set; }
		/// <summary>
		/// Seconds without any received frame before the connection is aborted; zero or less
		/// disables the check. It is read when a session opens.
		/// </summary>
		public int SilentSeconds { get; set; }

		/// <summary>
		/// Callbacks run on the session thread, except onClosed, which Close can also raise on its
		/// caller's thread; exceptions thrown by them are passed to onException.
		/// </summary>
		public Action onOpened;
		public Action<string> onError;
		public Action onClosed;
		public Action<string> onMessageReceived;
		public Action<byte[]> onBytesReceived;
		public Action<string, Exception> onException;
		public Action<string> onConsole;

		/// <summary>
		/// Guards _headers, _session, _thread, _reopenTimer and each Session's Transport and
		/// SilentTimer; no connect, send or join runs while it is held.
		/// </summary>
		private readonly object _sync = new object();
		/// <summary>
		/// One send at a time across threads; StopSession also takes it, so the close frame never
		/// interleaves with a send.
		/// </summary>
		private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
		/// <summary>
		/// Header names match case-insensitively, so "Foo" and "foo" replace each other.
		/// </summary>
		private readonly Dictionary<string, string> _headers =
			new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		private string _url;
		/// <summary>
		/// The live session, or null; Open is ignored while it is set.
		/// </summary>
		private Session _session;
		private Thread _thread;
		private SOLNOTECTimer _reopenTimer;
		/// <summary>
		/// Once set, Open, Reopen and the send path no longer start sessions.
		/// </summary>
		private volatile bool _disposed;

		public CPLLCWS()
		{ }
		
		public void SetRequestHeader(string name, string value)
		{
			onConsole?.Invoke("SetRequestHeader: " + name + "=" + value);
			// A null or empty name is ignored, and a null or empty value removes the header;
			// changes apply from the next connect attempt, which copies the set.
			if (string.IsNullOrEmpty(name))
			{
				return ;
			}
			lock (_sync)
			{
				if (string.IsNullOrEmpty(value))
				{
					_headers.Remove(name);
					return;
				}
				_headers[name] = value;
			}
		}

		public void ClearRequestHeaders()
		{
			onConsole?.Invoke("ClearRequestHeaders");
			lock (_sync)
			{
				_headers.Clear();
			}
		}

		public bool Link(string url)
		{
			// Only validates and stores the URL: a running session keeps the URL it parsed when it
			// started. A parse failure or wrong scheme is reported as "Link failed" and leaves the
			// previous URL in place.
			try
			{
				onConsole?.Invoke("Link: " + url);
				var uri = new Uri(url);
				if (uri.Scheme != "ws" && uri.Scheme != "wss")
				{
					throw new ArgumentException("Schema must be ws or wss but is: " + uri.Scheme, nameof(url));
				}
				_url = url;
				return true;
			}
			catch (Exception e)
			{
				onException?.Invoke("Link failed", e);
			}
			return false;
		}

		public void Open()
		{
			// A disposed client never reopens; a missing URL is reported through onException
			// rather than thrown.
			if (_disposed)
			{
				onConsole?.Invoke("Open ignored: disposed");
				return ;
			}
			if (string.IsNullOrEmpty(_url))
			{
				onException?.Invoke("Connect failed", new InvalidOperationException("Link url is not set"));
				return ;
			}
			lock (_sync)
			{
				// The check and the assignment happen under one lock, so concurrent Open calls
				// start at most one thread.
				if (_session != null)
				{
					onConsole?.Invoke("Open ignored: already open");
					return ;
				}
				var session = new Session();
				// A background thread, so it does not keep the process alive.
				var thread = new Thread(() => RunSession(session))
				             {
					             IsBackground = true,
					             Name = "CPLLCWS"
				             };
				// Published before Start, so a Close that races the new thread can already find
				// and stop it.
				_session = session;
				_thread = thread;
				thread.Start();
			}
		}
		
		private void RunSession(Session session)
		{
			// attempt drives the retry delay; wasOpened picks "connection lost" over "Connect
			// failed" and decides whether onClosed fires.
			int attempt = 0;
			var wasOpened = false;
			try
			{
				var uri = new Uri(_url);
				while (true)
				{
					// Checked on every attempt, so a Close or Dispose between retries ends the
					// loop.
					if (session.Cancellation.IsCancellationRequested)
					{
						return;
					}
					attempt++;
					onConsole?.Invoke($"connect attempt {attempt}: {_url}, useOwn={UseOwnClient}");
					// A new transport for each attempt; a failed one is discarded, never reused.
					IWebSocketTransport transport = !UseOwnClient
						?    (IWebSocketTransport)new ManagedSocketTransport(onConsole)
						: new ClientSocketTransport(onConsole); 
					Dictionary<string, string> headers;
					// Stored before Connect so StopSession can abort a transport that is still
					// connecting; the headers are copied so SetRequestHeader calls during the
					// connect do not race it.
					lock (_sync)
					{
						session.Transport = transport;
						headers = new Dictionary<string, string>(_headers, StringComparer.OrdinalIgnoreCase);
					}
					try
					{
						transport.Connect(
							uri,
							headers,
							SubProtocol,
							ConnectTimeout > 0
								? ConnectTimeout
								: 10,
							session.Cancellation.Token);
						break;
					}
					catch (Exception ex) when (IsTransient(ex) && !session.Cancellation.IsCancellationRequested)
					{
						// Only transient failures, and only while the session is not stopping, are
						// retried; any other exception reaches the outer catch and ends the
						// session.
						DiscardTransport(session, transport);
						// The delay grows by 2 s per attempt up to the cap: attempt 3 waits 6 s,
						// and attempt 20 would wait 40 s but is held to MaxRetryDelay, 30 by
						// default.
						var wait = Math.Min(attempt * 2, MaxRetryDelay > 0 ? MaxRetryDelay : 30);
						var err = FlattenMessage(ex);
						onConsole?.Invoke($"connect attempt {attempt} failed ({err}), retrying in {wait}s");
						// Every failed attempt reaches onError, so callers see each retry.
						RaiseError(err);
						// Waits on the cancellation handle, so Close ends the delay at once
						// instead of after wait seconds.
						if (session.Cancellation.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(wait)))
						{
							return;
						}
					}
				}
				// A connect that finished just as Close cancelled counts as never opened, so
				// neither onOpened nor onClosed is raised from here.
				if (session.Cancellation.IsCancellationRequested)
				{
					return;
				}
				wasOpened = true;
				Connected = true;
				onConsole?.Invoke("connected");
				InvokeSafe(onOpened, "onOpened callback failed");
				// Started before the receive loop, because ReceiveLoop blocks until the connection
				// ends.
				StartSilentDetection(session);
				// Returns when the peer closes, the connection drops or the session is cancelled;
				// the session then ends, with no reconnect inside this method.
				ReceiveLoop(session);
			}
			catch (OperationCanceledException) when (session.Cancellation.IsCancellationRequested)
			{

			}
			catch (Exception ex)
			{
				// Reached by non-transient connect errors, cancellations not caused by stopping,
				// and anything ReceiveLoop lets through; a stopped session reports nothing.
				if (!session.Cancellation.IsCancellationRequested)
				{
					onException?.Invoke(wasOpened ? "connection lost" : "Connect failed", ex);
				}
				// onError is raised here only for connect failures, because ReceiveLoop reports
				// its own drops.
				if (!wasOpened && !session.Cancellation.IsCancellationRequested)
				{
					RaiseError(FlattenMessage(ex));
				}
			}
			finally
			{
				IWebSocketTransport leftover;
				SOLNOTECTimer silentTimer;
				// Detaches under the lock and disposes outside it, since disposal can block.
				lock (_sync)
				{
					leftover = session.Transport;
					silentTimer = session.SilentTimer;
					session.Transport = null;
					session.SilentTimer = null;
					// Close may already have detached this session and Open may have started
					// another, so only this session's own entry is cleared.
					if (ReferenceEquals(_session, session))
					{
						_session = null;
						_thread = null;
						Connected = false;
					}
				}
				// Each disposal is wrapped on its own, so one failure does not skip the others.
				try
				{
					silentTimer?.Dispose();
				}
				catch { /* best effort cleanup */ }
				try
				{
					leftover?.Dispose();
				}
				catch { /* best effort cleanup */ }
				try
				{
					session.Cancellation.Dispose();
				}
				catch { /* best effort cleanup */ }
				onConsole?.Invoke("receive loop ended");
				// Sessions that never opened raise no onClosed here; RaiseClosed's flag prevents a
				// second onClosed after Close has raised one.
				if (wasOpened)
				{
					RaiseClosed(session);
				}
			}
		}
		
		private void StartSilentDetection(Session session)
		{
			// Captured once, so the checks keep the value the session started with.
			var silentSeconds = SilentSeconds;
			if (silentSeconds <= 0)
			{
				return;
			}
			onConsole?.Invoke($"silent detection set: {silentSeconds}s");
			// The check interval and the ping threshold are both max(5, SilentSeconds / 3):
			// SilentSeconds 30 gives 10, and SilentSeconds 9 gives 5.
			int interval = Math.Max(5, silentSeconds / 3); 
			var silentTimer = new SOLNOTECTimer(() =>
				                                CheckActivity(session, silentSeconds),
			                                interval,
			                                true,
			                                false);
			// If Close cancelled the session while the timer was being built, the timer is
			// disposed here; otherwise it would outlive the session.
			lock (_sync)
			{
				if (session.Transport == null || session.Cancellation.IsCancellationRequested)
				{
					silentTimer.Dispose();
					return;
				}
				session.SilentTimer = silentTimer;
			}
		}
		
		private void CheckActivity(Session session, int silentSeconds)
		{
			onConsole?.Invoke("checking connection for activity");
			try
			{
				IWebSocketTransport transport;
				lock (_sync)
				{
					transport = session.Transport;
				}
				// The timer may fire after the session ended; such calls do nothing.
				if (transport == null || session.Cancellation.IsCancellationRequested)
				{
					return;
				}
				// Whole seconds since the last frame, truncated, so 29999 ms counts as 29.
				var silent = (TransportClock.Milliseconds() - transport.LastActivity()) / 1000;
				// Silence at or past the limit: Abort breaks the blocked Receive, ReceiveLoop
				// reports "connection lost", and the session ends.
				if (silent >= silentSeconds)
				{
					onConsole?.Invoke("silent detection timeout, connection is dead, non-graceful disconnect " + silent + "s");
					
					transport.Abort();
				}
				else if (silent >= Math.Max(5, silentSeconds / 3))
				{
					onConsole?.Invoke("silent detection, connection is silent for a while, pinging " + silent + "s");
					
					// Shorter silence triggers a ping, so a live peer's pong, or
					// ManagedSocketTransport's open check, refreshes LastActivity before the limit
					// is reached.
					transport.Ping(SendTimeout > 0
						                        ? SendTimeout
						                        : 10);
				}
			}
			catch (Exception ex)
			{
				// Failures are only logged, so the timer keeps running.
				onConsole?.Invoke($"activity check failed: {ex.Message}");
			}
		}
		
		private static bool IsTransient(Exception exception)
		{
			// Failure kinds that a retry may cure; OperationCanceledException includes a
			// ConnectTimeout expiry, and RunSession also requires that the session is not
			// stopping.
			return exception is WebSocketException
			       || exception is OperationCanceledException
			       || exception is WebException
			       || exception is IOException
			       || exception is SocketException
			       || exception is System.Security.Authentication.AuthenticationException
			       || exception is AggregateException;
		}
		
		private static string FlattenMessage(Exception exception)
		{
			// Joins the message chain from outer to inner, for example "A --> B --> C".
			var message = new StringBuilder(exception.Message);
			for (var ex = exception.InnerException; ex != null; ex = ex.InnerException)
			{
				message.Append(" --> " + ex.Message);
			}
			return message.ToString();
		}

		public void Send(string message)
		{
			onConsole?.Invoke("send raw message: " + message);
			// null is sent as an empty text message; text is encoded as UTF-8.
			SendInternal(Encoding.UTF8.GetBytes(message ?? string.Empty), false); 
		}

		public void SendBytes(byte[] data)
		{
			onConsole?.Invoke($"send raw bytes: {(data == null ? 0 : data.Length)}");
			// null is sent as an empty binary message.
			SendInternal(data ?? new byte[0], true); 
		}
		
		private void SendInternal(byte[] data, bool binary)
		{
			IWebSocketTransport transport;
			Session session;
			// Session and transport are read together under the lock; the send itself runs outside
			// it.
			lock (_sync)
			{
				session = _session;
				transport = session != null
					    ? session.Transport
					    : null;
			}
			var state = transport == null
				            ? "none"
				            : transport.State().ToString();
			onConsole?.Invoke($"send attempt (connected {state}), size {data.Length}, binary {binary}");
			// While connecting, after a drop or after a stop, the message is dropped, not queued.
			if (transport == null || !transport.IsOpen())
			{
				onConsole?.Invoke("send dropped: not connected");
				// No session at all means the previous one has ended, so a new one is started for
				// later sends; this message is still lost.
				if (session == null && !_disposed && !string.IsNullOrEmpty(_url))
				{
					Open();
				}
				return;

			}
			// Waits without a time limit for any earlier send to finish.
			_sendLock.Wait();
			try
			{
				if (binary)
				{
					transport.SendBinary(data, SendTimeout > 0
						                        ? SendTimeout
						                        : 10, session.Cancellation.Token);
				}
				else
				{
					transport.SendText(data, SendTimeout > 0
						                        ? SendTimeout
						                        : 10, session.Cancellation.Token);
				}
			}
			catch (OperationCanceledException)
			{
				// A timeout or a session stop leaves the frame stream in an unknown state, so the
				// connection is aborted unless the session is stopping.
				onConsole?.Invoke("send canceled");
				HandleCorruptedSocket(session, transport);
			}
			catch (Exception ex) when (ex is ObjectDisposedException
			                           || ex is IOException
			                           || ex is WebSocketException
			                           || ex is SocketException)
			{
				onConsole?.Invoke("send failed: " + ex.Message);
				HandleCorruptedSocket(session, transport);
			}
			catch (Exception ex)
			{
				// Other exceptions are reported, but the connection is left as it is.
				onException?.Invoke("Send failed", ex);
			}
			finally
			{
				_sendLock.Release();
			}
		}
		
		private void HandleCorruptedSocket(Session session, IWebSocketTransport transport)
		{
			onConsole?.Invoke("handling corrupted socket");
			// Defaults to true, so if the check itself throws, nothing is aborted.
			var cancel = true;
			try
			{
				cancel = session.Cancellation.IsCancellationRequested;
			}
			catch
			{ }
			if (cancel)
			{
				return;
			}
			try
			{
				// Aborting makes ReceiveLoop fail with an I/O error, which ends the session and
				// raises onClosed; the next send then starts a new session.
				transport.Abort(); 
			}
			catch
			{ }
		}

		private void ReceiveLoop(Session session)
		{
			IWebSocketTransport transport;
			lock (_sync)
			{
				transport = session.Transport;
			}
			// Null when the session was stopped before reading began.
			if (transport == null)
			{
				return;
			}
			try
			{
				// IsOpen is checked before each message; ClientSocketTransport reports false once
				// our close is sent, which ends the reads.
				while (!session.Cancellation.IsCancellationRequested && transport.IsOpen())
				{
					// A fresh stream for each message, which Receive fills up to the final
					// fragment.
					using (var memoryStream = new MemoryStream())
					{
						string error;
						if (!transport.Receive(memoryStream,
								                    session.Cancellation.Token,
								                    out error))
						{
							onConsole?.Invoke("receive loop ended with error: " + error);
							// Completes the close handshake where the transport still needs it;
							// ClientSocketTransport has already answered and returns at once.
							transport.Close(); 
							break;
						}
						// When onBytesReceived is set it gets every message as bytes, text or
						// binary, and onMessageReceived is skipped.
						var bytesHandler = onBytesReceived;
						if (bytesHandler != null)
						{
							try
							{
								bytesHandler(memoryStream.ToArray());
							}
							catch (Exception ex)
							{
								onException?.Invoke("onBytesReceived callback failed", ex);
							}
						}
						else
						{
							// GetBuffer avoids a copy; only the first Length bytes are decoded as
							// UTF-8.
							var message = Encoding.UTF8.GetString(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
							try
							{
								onMessageReceived?.Invoke(message);
							}
							catch (Exception ex)
							{
								onException?.Invoke("onMessageReceived callback failed", ex);
							}
						}
					}
				}
			}
			catch (OperationCanceledException) when (session.Cancellation.IsCancellationRequested)
			{
				
			}
			catch (ObjectDisposedException) when (session.Cancellation.IsCancellationRequested)
			{
				
			}
			catch (Exception ex) when (ex is WebSocketException
			                           || ex is IOException
			                           || ex is ObjectDisposedException
			                           || ex is SocketException
			                           || ex is OperationCanceledException)
			{
				// Drops during a stop are silent; otherwise the drop goes to onError and the
				// session ends in RunSession.
				if (session.Cancellation.IsCancellationRequested)
				{
					return;
				}
				var err = FlattenMessage(ex);
				onConsole?.Invoke("receive dropped: " + err + " (state " + transport.State() + "), reconnecting");
				RaiseError("connection lost: " + err);
			}
		}
		
		public void Close(bool reset = false)
		{
			onConsole?.Invoke($"close, restart: {reset}");
			try
			{
				Session session;
				Thread thread;
				// Detaching first means RunSession's finally leaves _session alone, and a
				// concurrent Close finds nothing to stop.
				lock (_sync)
				{
					session = _session;
					thread = _thread;
					_session = null;
					_thread = null;
				}
				if (session != null)
				{
					// Can block for up to 2 s on the send lock and up to 3 s on the thread join,
					// plus the close handshake's own wait.
					StopSession(session, thread);
					Connected = false;
					// Raised here as well as in RunSession; the per-session flag keeps it to one
					// call, and it fires even when the connection never opened.
					RaiseClosed(session);
				}
				// Without reset, or once disposed, no reopen is scheduled.
				if (!reset || _disposed)
				{
					return;
				}
				lock (_sync)
				{
					// Replacing any pending reopen timer keeps repeated resets down to one reopen.
					_reopenTimer?.Dispose();
					_reopenTimer = new SOLNOTECTimer(Reopen,
					                    1.0,
					                    false,
					                    false);
				}
			}
			catch (Exception ex)
			{
				onException?.Invoke("Close failed", ex);
			}
		}
		
		private void StopSession(Session session, Thread thread)
		{
			IWebSocketTransport transport;
			lock (_sync)
			{
				transport = session.Transport;
			}
			// Closes gracefully only while the connection is open; the send lock, awaited for up
			// to 2 s, keeps the close frame out of an ongoing send, and the graceful close is
			// skipped if a send holds the lock longer.
			if (transport != null && transport.IsOpen())
			{
				if (_sendLock.Wait(TimeSpan.FromSeconds(2))) 
				{
					try
					{
						transport.Close(); 
					}
					finally
					{
						_sendLock.Release();
					}
				}
			}
			try
			{
				// Cancelling wakes the retry wait and cancels a pending Connect or Receive.
				session.Cancellation.Cancel();
			}
			catch { /* best effort cleanup */ } 
			try
			{
				// Aborting after Close covers a close that hung and a transport that was still
				// connecting.
				transport?.Abort(); 
			}
			catch
			{ }
			// A Close from inside a callback runs on the session thread, which cannot wait for its
			// own end; other callers wait up to 3 s.
			if (thread != null && thread != Thread.CurrentThread && !thread.Join(TimeSpan.FromSeconds(3)))
			{
				onConsole?.Invoke("receive loop shutdown timed out");
			}
		}

		private void DiscardTransport(Session session, IWebSocketTransport transport)
		{
			lock (_sync)
			{
				// The field is cleared only if it still holds this transport, so a newer one is
				// never dropped.
				if (ReferenceEquals(session.Transport, transport))
				{
					session.Transport = null;
				}
			}
			try
			{
				transport.Dispose();
			}
			catch
			{ }
		}
		
		private void RaiseClosed(Session session)
		{
			// Interlocked flag: whichever of Close or the session thread gets here first raises
			// onClosed, and later callers return.
			if (Interlocked.Exchange(ref session.ClosedRaised, 1) != 0)
			{
				return;
			}
			InvokeSafe(onClosed, "onClosed callback failed");
		}
		
		private void RaiseError(string message)
		{
			try
			{
				onError?.Invoke(message);
			}
			catch (Exception ex)
			{
				onException?.Invoke("onError callback failed", ex);
			}
		}
		
		private void InvokeSafe(Action callback, string failureMessage)
		{
			if (callback == null)
			{
				return;
			}
			try
			{
				callback();
			}
			catch (Exception ex)
			{
				onException?.Invoke(failureMessage, ex);
			}
		}
		
		public void Dispose()
		{
			if (_disposed)
			{
				return;
			}
			_disposed = true;
			onConsole?.Invoke("dispose");
			try
			{
				Session session;
				Thread thread;
				lock (_sync)
				{
					// The reopen timer goes first, so a pending reset cannot start a new session
					// after disposal.
					_reopenTimer?.Dispose();
					_reopenTimer = null;
					session = _session;
					thread = _thread;
					_session = null;
					_thread = null;
				}
				if (session != null)
				{
					// Marked as closed beforehand, so disposing raises no onClosed.
					Interlocked.Exchange(ref session.ClosedRaised, 1);
					StopSession(session, thread);
				}
				Connected = false;
			}
			catch (Exception ex)
			{
				onException?.Invoke("dispose", ex);
			}
		}
		
		private void Reopen()
		{
			onConsole?.Invoke("reopen");
			// A Dispose between scheduling and firing cancels the reopen here.
			if (!_disposed)
			{
				Open();
			}
		}
		
		/// <summary>
		/// State of one Open call: its own cancellation, the current transport, the silence timer
		/// and the once-only onClosed flag. Each Open gets a new Session, so late work from an old
		/// one cannot touch the next.
		/// </summary>
		private sealed class Session
		{
			public readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
			public IWebSocketTransport Transport;
			/// <summary>
			/// 0 until onClosed has been raised or suppressed; an int so that Interlocked.Exchange
			/// can set it.
			/// </summary>
			public int ClosedRaised;
			public SOLNOTECTimer SilentTimer;
		}
	}
}
