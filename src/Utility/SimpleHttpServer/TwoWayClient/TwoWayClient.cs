/*
 * Keeps one long-polling GET loop on the thread pool for each observed url against the current
 * Address, and raises ObserveUrlEvent with each response or unexpected error. AddUrlObserver and
 * RemoveUrlObserver reference-count urls in m_observedUrls. The first add of a url starts its
 * loop, and setting a different Address starts a fresh loop for every url. Each loop keeps the
 * freshness number current when it started. It exits once Address is null, a newer address raises
 * the counter, its url is no longer observed, or a newer loop owns its url.
 */
using System;
using System.Collections.Generic;
using DALRORO.Utility.SimpleHttpServer.Common;
using DALRORO.Utility.SimpleHttpServer.Client;
using DALRORO.Utility.Logging;
using System.Threading;
using System.Net;
using System.IO;

namespace DALRORO.Utility.SimpleHttpServer.TwoWayClient
{
	class TwoWayClient : HttpClient, ITwoWayClient
	{
		/// <summary>
		/// Reference count per url. Locking this dictionary also guards m_observeLoops.
		/// </summary>
		IDictionary<string, int> m_observedUrls = new Dictionary<string, int>();

		/// <summary>
		/// The newest loop per url, under the same lock; a loop that is no longer the newest for its
		/// url ends, so a url removed and added again keeps one loop.
		/// </summary>
		IDictionary<string, ObserveUrlArg> m_observeLoops = new Dictionary<string, ObserveUrlArg>();

		/// <summary>
		/// Raised on every real Address change; loops that hold a smaller value stop.
		/// </summary>
		int m_addressFreshness;
		HttpAddress m_address;
		
		const int s_defaultConnectRetryInterval = 2000;
		int m_ConnectRetryInterval = s_defaultConnectRetryInterval;

		/// <summary>
		/// Used as the RequestTimeout of each loop's own client.
		/// </summary>
		const int s_defaultObserveTimeout = 600000;

		public TwoWayClient()
		{
			ObserveTimeout = s_defaultObserveTimeout;
		}

		public HttpAddress Address
		{
			get { return m_address; }
			set
			{
				// Setting the same address again, or null over null, returns early so that running
				// loops are not restarted.
				if (m_address == null && value == null) return;
				if (m_address != null && value != null && m_address.Equals(value)) return;

				// The counter is raised before the store. Loops started below therefore hold the
				// newest value, and every earlier loop holds a smaller one.
				int freshness = Interlocked.Increment(ref m_addressFreshness);				

				m_address = value;				

				// Setting null starts nothing; the existing loops read the null Address and
				// return.
				if (m_address != null)
				{
					lock (m_observedUrls)
					{
						foreach (string url in m_observedUrls.Keys)
						{
							StartUrlObserver(url, freshness);
						}
					}
				}

			}
		}

		public int ObserveTimeout { get; set; }

		public int ConnectRetryInterval 
		{
			get { return m_ConnectRetryInterval; }
			set { m_ConnectRetryInterval = value; }
		}

		public void AddUrlObserver(string url)
		{
			lock (m_observedUrls)
			{
				if (!m_observedUrls.ContainsKey(url))
				{
					this.m_observedUrls[url] = 0;
					
					// A new url gets its loop under the current freshness; its count then rises to
					// 1.
					StartUrlObserver(url, m_addressFreshness);
				}

				// Example: two adds and one remove leave the count at 1, and the loop keeps
				// running.
				m_observedUrls[url] = m_observedUrls[url] + 1;
			}
		}

		public void RemoveUrlObserver(string url)
		{
			lock (m_observedUrls)
			{
				if (!m_observedUrls.ContainsKey(url)) return;

				// At zero the url is removed, and its loop ends at the top of its next pass.
				if ((m_observedUrls[url] = m_observedUrls[url] - 1) <= 0)
				{
					m_observedUrls.Remove(url);
				}
			}
		}

		/// <summary>
		/// Callers hold the m_observedUrls lock. Recording arg as the newest loop for the url makes
		/// any older loop for that url end.
		/// </summary>
		void StartUrlObserver(string url, int freshness)
		{
			ObserveUrlArg arg = new ObserveUrlArg(url, freshness);
			m_observeLoops[url] = arg;
			ThreadPool.QueueUserWorkItem(ObserveUrlThreadEntry, arg);
		}

		object m_observeUrlLock = new object();
		public event EventHandler<ObserveUrlEventArgs> ObserveUrlEvent
		{
			add { lock (m_observeUrlLock) { m_observeUrlEvent += value; } }
			remove { lock (m_observeUrlLock) { m_observeUrlEvent -= value; } }
		}

		event EventHandler<ObserveUrlEventArgs> m_observeUrlEvent;
		/// <summary>
		/// Copies the invocation list under the lock and calls the handlers outside it, so a
		/// handler can subscribe or unsubscribe without deadlock. Each handler's exception is
		/// swallowed, so the other handlers still run and the loop thread continues.
		/// </summary>
		void RaiseObserveUrlEvent(ObserveUrlEventArgs e)
		{
			Delegate[] handlers;
			lock (m_observeUrlLock)
			{
				if (m_observeUrlEvent == null)
					return;

				handlers = m_observeUrlEvent.GetInvocationList();
			}


			foreach (EventHandler<ObserveUrlEventArgs> handler in handlers)
			{
				try
				{
					handler(this, e);
				}
				catch {}
			}
		}

		void ObserveUrlThreadEntry(object state)
		{
			ObserveUrlArg arg = state as ObserveUrlArg;

			IHttpClient client = new HttpClient();
			client.RequestTimeout = ObserveTimeout;
			
			while (true)
			{
				// Address is read once per pass, so the request below uses one value even if
				// Address changes meanwhile.
				HttpAddress address = Address;

				if (address == null)
					return;

				if (arg.Freshness < m_addressFreshness)
					return;

				lock (m_observedUrls)
				{
					if (!m_observedUrls.ContainsKey(arg.Url) || m_observeLoops[arg.Url] != arg)
						break;
				}

				DateTime responseTime = DateTime.Now;

				try
				{

					HttpStatusCode status;
					WebHeaderCollection headers;
					byte[] content;

					status = client.Get(address, arg.Url, out headers, out content);		
					// The status is passed on as returned, so handlers also see non-OK codes here.
					ObserveUrlEventArgs args = new ObserveUrlOKEventArgs(arg.Url, status, headers, content);

					// The address changed, or a newer loop took the url, while this request was in
					// flight, so its result is dropped instead of reported.
					if (arg.Freshness < m_addressFreshness)
						break;
					lock (m_observedUrls)
					{
						if (m_observeLoops[arg.Url] != arg)
							break;
					}


					RaiseObserveUrlEvent(args);
					
					// A completed request polls again at once, without the retry delay.
					continue;
				}
				catch (WebException)
				{
				}
				catch (IOException)
				{
				}
				catch (Exception err)
				{
					// Other failures are reported as error events. Web and IO exceptions are not
					// reported. Both kinds then wait out the retry delay.
					ObserveUrlEventArgs args = new ObserveUrlErrorEventArgs(arg.Url, err.Message);

					RaiseObserveUrlEvent(args);
				}				

				#region Reconnect logic

				// responseTime marks when the request started, so each failed attempt is padded to
				// ConnectRetryInterval. With 2000 ms and a failure after 500 ms, the loop sleeps
				// 1500 ms; after 2500 ms it does not sleep.
				DateTime now = DateTime.Now;
				TimeSpan diff = now.Subtract(responseTime);
				int sleepTime = ConnectRetryInterval - (int)diff.TotalMilliseconds;

				if (sleepTime > 0)
					Thread.Sleep(sleepTime);

				#endregion
			}
		}
	}

	
}
