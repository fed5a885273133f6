/*
 * Extends HttpServer with long-polled push. Push queues content under a url, and a session's
 * request for that url waits until content arrives, PushTimeout passes or the client disconnects.
 * Each url has one shared PushedContentQueue in m_PushedContentMap, created by StartPush or by the
 * first Push. Each session gets its own subscriber queue per url on its first request; these are
 * kept in m_SessionContentQueue and released when the session stops. m_ContentQueueLock guards
 * both maps. Requests for other urls, and all server and session callbacks, go to the handler
 * given to Start.
 */
using System;
using System.Collections.Generic;
using DALRORO.Utility.SimpleHttpServer.Common;
using DALRORO.Utility.SimpleHttpServer.Server;
using DALRORO.Utility.SimpleHttpServer.Helpers;
using DALRORO.Utility.SimpleHttpServer.Client;
using System.Net;
using DALRORO.Utility.Logging;

namespace DALRORO.Utility.SimpleHttpServer.TwoWayServer
{
	class TwoWayServer : HttpServer, IHttpServerHandler, ITwoWayServer
	{
		static Logger s_logger = LogManager.Instance.CreateLogger("TwoWayServer", LogLevel.Warning);

		/// <summary>
		/// Default PushTimeout in milliseconds, measured against Environment.TickCount differences.
		/// </summary>
		static int s_defaultPushTimeout = 60000;
		/// <summary>
		/// Each dequeue waits at most this long, so a disconnect is seen within about a second even
		/// when PushTimeout is long.
		/// </summary>
		static int s_dequeueTryPushTimeout = 1000;

		IHttpTwoWayServerHandler m_twoWayHandler;
		int m_pushTimeout = s_defaultPushTimeout;

		/// <summary>
		/// One session's map from url to its own subscriber queue.
		/// </summary>
		class ContentQueue : Dictionary<string, Helpers.BlockingQueue<PushedContent>> { } // url->queue
		class PushedContentQueue : MultiBlockingQueue<PushedContent> { };
		/// <summary>
		/// Maps a url to the shared queue that Push writes into. This class only adds entries and
		/// never removes them.
		/// </summary>
		class PushedContentMap : Dictionary<string, PushedContentQueue> { }; // url->subscribing queues
		/// <summary>
		/// Maps a session to its url map. An entry is added on the session's first request for a
		/// pushed url and removed when the session stops.
		/// </summary>
		class SessionContentQueue : Dictionary<IHttpSession, ContentQueue> { }

		SessionContentQueue m_SessionContentQueue = new SessionContentQueue();
		PushedContentMap m_PushedContentMap = new PushedContentMap();

		object m_ContentQueueLock = new object();

		#region ITwoWayServer

		public TwoWayServer()
		{
		}

		/// <summary>
		/// This overload always throws, so callers must use the one that takes an
		/// IHttpTwoWayServerHandler.
		/// </summary>
		public void Start(IHttpServerHandler handler, int listenPort)
		{
			throw new NotImplementedException("Use DALRORO.Utility.SimpleHttpServer.TwoWayServer.Start() instead");
		}

		/// <summary>
		/// Stores the handler before starting, then passes this object to the base server so that
		/// its callbacks arrive here and are forwarded.
		/// </summary>
		public void Start(IHttpTwoWayServerHandler handler, int listenPort) 
		{ 
			m_twoWayHandler = handler; 
			base.Start(this, listenPort); 
		}

		public int PushTimeout 
		{ 
			get{ return m_pushTimeout; } 
			set { m_pushTimeout = value; } 
		}


        /// <summary>
        /// Creating the url's shared queue up front makes requests for the url wait for pushes, not
        /// go to the handler, even before the first Push.
        /// </summary>
        public void StartPush(string url)
        {
            GetPushedContentQueue(url);
        }

		public void Push(string url, string contentType, byte[] content)
		{
			// A push without a callback uses EmptyCompletedHandler, which OnHttpSessionRequest
			// recognises and does not call.
			Push(url, contentType, content, PushedContent.EmptyCompletedHandler, null);
		}

		public void Push(string url, string contentType, byte[] content, PushCompletedHandler completed, object context)
		{
			PushedContentQueue pushQueue = GetPushedContentQueue(url);

			// The callback and context stay with the content, so the request that sends it can
			// report the result.
			PushedContent pushContent = new PushedContent(url, contentType, content, completed, context);
			pushQueue.Enqueue(pushContent);
		}

		#endregion

		#region IHttpServerHandler (Delegated to the handler)

		public void OnHttpServerStart(bool ok, string message) { m_twoWayHandler.OnHttpServerStart(ok, message); }
		public void OnHttpServerStop(string message) { m_twoWayHandler.OnHttpServerStop(message); }
		public void OnHttpServerError(string message) { m_twoWayHandler.OnHttpServerError(message); }

		public void OnHttpSessionStart(IHttpSession session) { m_twoWayHandler.OnHttpSessionStart(session); }
		/// <summary>
		/// The handler is told first; then the session's subscriber queues go back to their url
		/// queues.
		/// </summary>
		public void OnHttpSessionStop(IHttpSession session) 
		{
			m_twoWayHandler.OnHttpSessionStop(session);
			ReleaseSessionContentQueue(session);		
		}

		/// <summary>
		/// Returns null for a url without a shared queue, which sends the request to the handler.
		/// Otherwise it allocates the session's subscriber queue for the url on the first request.
		/// The same queue then serves every later request from that session until it stops.
		/// </summary>
		private Helpers.BlockingQueue<PushedContent> GetContentQueue(IHttpSession session, string url)
		{
			lock (m_ContentQueueLock)
			{
				if (!m_PushedContentMap.ContainsKey(url))
				{
					return null;
				}

				PushedContentQueue pushedContentQueue = m_PushedContentMap[url];

				if (!m_SessionContentQueue.ContainsKey(session))
				{
					m_SessionContentQueue[session] = new ContentQueue();
				}
				ContentQueue contentQueue = m_SessionContentQueue[session];

				if (!contentQueue.ContainsKey(url))
				{
					contentQueue[url] = pushedContentQueue.AllocateQueue();
				}

				return contentQueue[url];
			}
		}

		private PushedContentQueue GetPushedContentQueue(string url)
		{
			lock (m_ContentQueueLock)
			{				
				if (!m_PushedContentMap.ContainsKey(url))
				{
					m_PushedContentMap[url] = new PushedContentQueue();
				}

				return m_PushedContentMap[url];
			}
		}



		/// <summary>
		/// Each url in a session's map is also in m_PushedContentMap, because subscriber queues are
		/// only allocated for urls found there and that map never loses entries, so the lookup
		/// below finds it.
		/// </summary>
		private void ReleaseSessionContentQueue(IHttpSession session)
		{
			lock (m_ContentQueueLock)
			{
				if (!m_SessionContentQueue.ContainsKey(session)) return;

				ContentQueue contentQueue = m_SessionContentQueue[session];

				foreach (KeyValuePair<string, Helpers.BlockingQueue<PushedContent>> urlQueue in contentQueue)
				{
					string url = urlQueue.Key;
					Helpers.BlockingQueue<PushedContent> subscribingQueue = urlQueue.Value;
					
					PushedContentQueue pushedQueue = m_PushedContentMap[url];
					pushedQueue.ReleaseQueue(subscribingQueue);
                    
				}

                m_SessionContentQueue.Remove(session);

			}
		}

		public void OnHttpSessionRequest(IHttpSession session, IHttpRequest request, IResponseHeaders headers)
		{
			// Urls with a shared queue are long-polled; any other request goes to the handler
			// unchanged.
			Helpers.BlockingQueue<PushedContent> queue = GetContentQueue(session, request.Url);

			if (queue == null)
			{
				m_twoWayHandler.OnHttpSessionRequest(session, request, headers);
				return;
			}

			try
			{
				// Example: TickCount 5000 and PushTimeout 60000 give a deadline of 65000. The
				// difference stays right when the tick counter wraps around.
				int deadTick = Environment.TickCount + PushTimeout;
				PushedContent content;
				do
				{
					// Waits in one-second slices until content arrives, the deadline passes or the
					// session disconnects. For example, with PushTimeout 60000 and nothing pushed,
					// about sixty dequeues run before it gives up.
					content = queue.Dequeue(s_dequeueTryPushTimeout);
				} while (content == null && (Environment.TickCount - deadTick < 0 && session.IsConnected));

                // A disconnected session gets no response; content already dequeued for it is
                // reported to its pusher as not sent.
                if (!session.IsConnected) 
				{
					// EmptyCompletedHandler marks a push with no caller callback, so it is never
					// invoked.
					if (content != null && content.Completed != PushedContent.EmptyCompletedHandler)
						content.Completed(content, false);
					return;
				}

				// No content while still connected means the deadline passed, so the answer is
				// 408.
				if (content == null)
				{
					session.SendResponse(HttpStatusCode.RequestTimeout);
				}
				else
				{
					headers.ContentType = content.ContentType;
					// ok is whether SendResponse reported success; the push's completion callback
					// receives it.
					bool ok = session.SendResponse(HttpStatusCode.OK, headers, content.Content);

					if (content.Completed != PushedContent.EmptyCompletedHandler)
						content.Completed(content, ok);

				}
			}
			catch(Exception ex)
			{
				// Errors from dequeueing, sending or a completion callback are logged here and not
				// thrown to the caller.
				s_logger.Exception("OnHttpSessionRequest", ex);
			}
		}

		#endregion
	}
}
