/*
 * Runs database loads and persists on one background loop per instance, fed through a bounded
 * channel of task objects. Callers put a task on the channel, and WorkAsync drains it in batches.
 * A session is opened from the provider only when tasks arrive, and it is reused until no task
 * shows up for a second. The load worker blocks its caller on the task's semaphore until
 * ProcessTask releases it, while the persist worker reports through the optional Completed
 * callback. Dispose completes the channel, cancels the loop and waits for it to end.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Storage.Server.Dal;

namespace Storage.Server.Services.Impl.DbWorkers
{
	/// <summary>
	/// Carries one unit of work (a key to load by or an item to persist) plus a one-slot semaphore
	/// that lets a caller wait until the worker has finished it.
	/// </summary>
	public sealed class AwaitableDbTask<T, TK>
	{
		public AwaitableDbTask(TK key, Action<T> completed = null)
		{
			WaitHandle = new Semaphore(1, 1);
			Key = key;
			Completed = completed;
		}

		public AwaitableDbTask(T item, Action<T> completed = null)
		{
			WaitHandle = new Semaphore(1, 1);
			Item = item;
			Completed = completed;
		}

		public Semaphore WaitHandle { get; }
		public TK Key { get; }

		public T Item { get; set; }
		public Action<T> Completed { get; }
	}

	public sealed class DbLoadWorker<T, TK> : DbWorker<T, TK>
	{
		private readonly Func<TK, ISessionContext, T> _funcLoad;

		public DbLoadWorker(ISessionProvider sessionProvider, ILoggerFactory loggerFactory, Func<TK, ISessionContext, T> funcLoad)
			: base(sessionProvider, loggerFactory)
		{
			_funcLoad = funcLoad;
		}

		/// <summary>
		/// With a caller-supplied context the load runs inline on the caller's thread; without one
		/// it goes through the worker and its shared session.
		/// </summary>
		public T Load(TK key, ISessionContext context = null)
		{
			if (context is null)
			{
				var task = new AwaitableDbTask<T, TK>(key);
				AwaitTaskComplete(task);
				return task.Item;
			}

			return _funcLoad(key, context);
		}

		protected override void ProcessTask(AwaitableDbTask<T, TK> task, ISessionContext context)
		{
			try
			{
				task.Item = _funcLoad(task.Key, context);
			}
			finally
			{
				// Released even when the load throws, so the caller blocked in AwaitTaskComplete
				// still wakes; Item then keeps its default value.
				task.WaitHandle.Release();
			}
		}
	}

	public class DbPersistWorker<T, TK> : DbWorker<T, TK>
	{
		private readonly Action<ISessionContext, T, TK> _actionPersist;

		public DbPersistWorker(ISessionProvider sessionProvider, ILoggerFactory loggerFactory, Action<ISessionContext, T, TK> actionPersist)
			: base(sessionProvider, loggerFactory)
		{
			_actionPersist = actionPersist;
		}

		protected override void ProcessTask(AwaitableDbTask<T, TK> task, ISessionContext context)
		{
			ArgumentNullException.ThrowIfNull(task);
			_actionPersist(context, task.Item, task.Key);
			// Completed runs on the worker thread, and only after the persist action returned
			// without throwing.
			task.Completed?.Invoke(task.Item);
		}
	}

	public abstract class DbWorker<T, TK> : IDisposable
	{
		private readonly ISessionProvider _sessionProvider;
		private readonly ILogger _logger;

		private readonly Channel<AwaitableDbTask<T, TK>> _tasks;
		private readonly Task _work;
		private readonly CancellationTokenSource _cts;

		/// <summary>
		/// How long an open session may sit with no tasks before the loop disposes it.
		/// </summary>
		private readonly int _dbSessionIdleTimeMSec = 1000;

		protected DbWorker(ISessionProvider sessionProvider, ILoggerFactory loggerFactory)
		{
			_sessionProvider = sessionProvider;
			_logger = loggerFactory.CreateLogger(GetType());
			// Capacity 64; a write waits while the channel is full and throws once it is completed,
			// so a task is never dropped without a sign.
			_tasks = Channel.CreateBounded<AwaitableDbTask<T, TK>>(new BoundedChannelOptions(64)
			{
				FullMode = BoundedChannelFullMode.Wait,
				// лучше SingleReader (одна задача processor)
				SingleReader = true,
				SingleWriter = false
			});
			_cts = new CancellationTokenSource();
			_work = Task.Run(() => WorkAsync(_cts.Token), _cts.Token);
		}

		protected void AwaitTaskComplete(AwaitableDbTask<T, TK> task)
		{
			ArgumentNullException.ThrowIfNull(task);
			// The semaphore starts at 1, so this wait drops it to 0 and the second wait below
			// blocks until ProcessTask calls Release.
			task.WaitHandle.WaitOne();
			_tasks.Writer.WriteAsync(task).AsTask().GetAwaiter().GetResult();
			task.WaitHandle.WaitOne();
		}

		protected void Enqueue(AwaitableDbTask<T, TK> task)
		{
			ArgumentNullException.ThrowIfNull(task);
			// Returns as soon as the task is queued, blocking only while all 64 slots are taken.
			_tasks.Writer.WriteAsync(task).AsTask().GetAwaiter().GetResult();
		}

		private async Task WorkAsync(CancellationToken ct)
		{
			_logger.LogInformation("Starting WorkAsync");
			ISessionContext dbContext = null;
			var reader = _tasks.Reader;
			while (!ct.IsCancellationRequested)
			{
				try
				{
					var existsTasks = false;

					// With no open session there is nothing to close, so the wait has no time
					// limit.
					if (dbContext is null)
					{
						if (_logger.IsEnabled(LogLevel.Trace))
						{
							_logger.LogTrace("Wait for tasks");
						}

						existsTasks = await reader.WaitToReadAsync(ct).ConfigureAwait(false);
					}
					else
					{
						using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
						timeoutCts.CancelAfter(_dbSessionIdleTimeMSec);

						try
						{
							if (_logger.IsEnabled(LogLevel.Trace))
							{
								_logger.LogTrace("Wait for tasks with timeout");
							}
							existsTasks = await reader.WaitToReadAsync(timeoutCts.Token).ConfigureAwait(false);
						}
						catch (OperationCanceledException)
						{
							if (ct.IsCancellationRequested)
							{
								_logger.LogInformation("Task cancelled");
								break;
							}

							if (timeoutCts.IsCancellationRequested)
							{
								if (_logger.IsEnabled(LogLevel.Trace))
								{
									_logger.LogTrace("Database session idle timeout {DbSessionIdleTimeMSec} (ms), closing", _dbSessionIdleTimeMSec);
								}
								// A full second passed with no task, so the session is closed; the
								// next batch opens a fresh one from the provider.
								dbContext.Dispose();
								dbContext = null;
								continue;
							}
						}
						catch (Exception e)
						{
							_logger.LogError(e, "Error in WorkAsync");
						}
					}

					if (existsTasks)
					{
						if (_logger.IsEnabled(LogLevel.Trace))
						{
							_logger.LogTrace("Task exists");
						}
						dbContext ??= _sessionProvider.Get();

						// Drains every task queued so far on the same session before waiting
						// again.
						while (reader.TryRead(out var task))
						{
							ProcessTask(task, dbContext);
						}
					}
					else
					{
						// WaitToReadAsync returns false once the writer is completed and the
						// channel is empty, which ends the loop after Dispose.
						break;
					}
				}
				catch (OperationCanceledException)
				{
					_logger.LogInformation("Task cancelled");
					break;
				}
				catch (Exception e)
				{
					_logger.LogCritical(e, "Error in WorkAsync");
				}
			}

			_logger.LogInformation("End WorkAsync");
		}

		protected abstract void ProcessTask(AwaitableDbTask<T, TK> task, ISessionContext context);

		public void Dispose()
		{
			// Completing the writer first stops new tasks from queueing; the cancel then ends any
			// pending wait in WorkAsync, and Wait blocks until the loop has exited.
			_tasks.Writer.Complete();
			_cts.Cancel();
			_work.Wait();
			_cts.Dispose();
		}
	}
}
