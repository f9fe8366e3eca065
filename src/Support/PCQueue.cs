/*
 * Runs a single background consumer thread over a bounded BlockingCollection. Producers call
 * Enqueue, which blocks when the queue is full, or TryEnqueue, which returns false instead; the
 * thread passes each item in order to onDequeued. Stop closes the queue to adding, lets the thread
 * drain the backlog and waits up to 1 s for it; Dispose then disposes the collection.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.Support
{
	public class PCQueue<T> : IDisposable
	{
		/// <summary>
		/// Read for each item, so it may be set after construction; items taken while it is null
		/// get no handler.
		/// </summary>
		public Action<T> onDequeued; 
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		
		
		private string _name;

		
		/// <summary>
		/// Captured on the constructing thread and assigned on the worker thread before its first
		/// item.
		/// </summary>
		private readonly object _ambient = SOLNOTECPolling.ambient;

		
		private Thread _thread;

		
		private BlockingCollection<T> _queue;
		
		public PCQueue(string name,
		               ThreadPriority priority = ThreadPriority.Normal,
		               int max = 100)
		{
			SetName(name);
			// max bounds the backlog, 100 by default.
			SetQueue(new BlockingCollection<T>(max));
			SetThread(new Thread(Run)
			    {
				    IsBackground = true, 
				    Priority = priority 
			    });
			GetThread().Start(); 
		}
		
		private string GetName()
		{
			return _name;
		}
		
		private void SetName(string name)
		{
			_name = name;
		}
		
		private Thread GetThread()
		{
			return _thread;
		}
		
		private void SetThread(Thread thread)
		{
			_thread = thread;
		}
		
		private BlockingCollection<T> GetQueue()
		{
			return _queue;
		}
		
		private void SetQueue(BlockingCollection<T> queue)
		{
			_queue = queue;
		}
		
		public void Stop(bool join = true)
		{
			try
			{
				// A second Stop returns at once.
				if (GetQueue().IsAddingCompleted)
				{
					return ;
				}
				GetQueue().CompleteAdding(); 
				// A Stop from inside onDequeued skips the join, which would otherwise wait on its
				// own thread.
				if (join && Thread.CurrentThread != GetThread())
				{
					// Waits at most 1000 ms; a longer backlog keeps draining after Stop returns.
					GetThread()?.Join(1000); 
				}
			}
			catch (Exception)
			{ }
		}
		
		public bool TryTake(out T item)
		{
			item = default(T);
			try
			{
				// Removes an item without blocking, so that item bypasses onDequeued; false when
				// the queue is empty or disposed.
				return GetQueue().TryTake(out item); 
			}
			catch (Exception)
			{
				return false;
			}
		}
		
		public void Clear()
		{
			try
			{
				T discarded;
				// Empties the backlog; an item the thread has already taken still runs.
				while (GetQueue().TryTake(out discarded)) 
				{
				}
			}
			catch (Exception ex)
			{
				onException?.Invoke("PCQueue: " + GetName() + " clear failed", ex);
			}
		}
		
		public void Enqueue(T item)
		{
			try
			{
				onConsole?.Invoke($"PCQueue: {GetName()} enqueue (-> backlog {item})");
				// Blocks while the queue holds max items; after Stop the add throws
				// InvalidOperationException, which is swallowed, and the item is lost.
				GetQueue().Add(item); 
			}
			catch (InvalidOperationException) 
			{ }
			catch (Exception ex)
			{
				onException?.Invoke("PCQueue: " + GetName() + " enqueue failed", ex);
			}
		}
		
		public bool TryEnqueue(T item)
		{
			try
			{
				// Fails at once when the queue is full instead of blocking.
				if (!GetQueue().TryAdd(item))
				{
					return false;
				}
				onConsole?.Invoke($"PCQueue: {GetName()} enqueue (-> backlog {item})");
				return true;
			}
			catch (InvalidOperationException) 
			{
				return false;
			}
			catch (Exception ex)
			{
				onException?.Invoke("PCQueue: " + GetName() + " enqueue failed", ex);
				return false;
			}
		}
		
		private void Run()
		{
			onConsole?.Invoke("PCQueue: " + GetName() + " thread started");
			SOLNOTECPolling.ambient = _ambient;
			try
			{
				// Blocks waiting for items and ends once adding is complete and the backlog is
				// empty.
				foreach (var item in GetQueue().GetConsumingEnumerable()) 
				{
					try
					{
						onDequeued?.Invoke(item); 
					}
					catch (Exception ex)
					{
						// A failing handler is reported, and the loop goes on with the next item.
						onException?.Invoke("PCQueue: " + GetName() + " dequeued callback failed", ex);
					}
				}
			}
			catch (ObjectDisposedException) 
			{ }
			catch (Exception ex)
			{
				onException?.Invoke("PCQueue: " + GetName() + " thread method failed", ex);
			}
			onConsole?.Invoke("PCQueue: " + GetName() + " thread ended");
		}
		
		public void Dispose()
		{
			try
			{
				Stop();
				// If the thread outlived the 1 s join, disposing the collection ends its loop
				// through the ObjectDisposedException caught in Run.
				GetQueue().Dispose(); 
			}
			catch (Exception)
			{ }
		}
	}
}
