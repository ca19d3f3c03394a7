using System;
using System.Collections;
using System.Threading;
using System.Diagnostics;
using System.IO;

using IBM.XMS.Core;
using IBM.XMS.Util;

namespace IBM.XMS.WMQI
{
	/// <summary>
	/// Holds delivered messages in two FIFO queues. The priority queue always drains before the
	/// normal one, and messageCount covers both. When maxMessageCount is above zero it bounds the
	/// queue, and with flow control on, the free space is mirrored into this queue's node in the
	/// shared heap.
	/// </summary>
	class MessageQueue
	{
		private static readonly IBM.XMS.Util.TraceComponent tc =
			 IBM.XMS.Util.Tr.Register(typeof(MessageQueue),
				  "XmsWmqi",
				  "IBM.XMS.CWSWIMessages");
		
		private Queue normalQueue;
		private Queue priorityQueue;
		private volatile bool alive = true;
		private Thread blockedThread;
		private Exception eConnectionClosed;
		/// <summary>
		/// Starts stopped, so Dequeue blocks and the non-blocking reads return null until Start is
		/// called.
		/// </summary>
		private bool stopped = true;
		private bool appConnectionClosed = true;
		private int messageCount;
		private int maxMessageCount;
		/// <summary>
		/// This queue's node in fsh; its priority is the free space last advertised for this queue.
		/// </summary>
		private PriorityQueueNode hdl;
		private PriorityQueue fsh;
		private ClientConnectionImpl conn;
		private bool enableFlowControl;

		/// <summary>
		/// A max of zero or less disables the bound; MoveMessagesFor relies on this for its scratch
		/// queue.
		/// </summary>
		internal MessageQueue(int max, bool enableFlowControl)
		{
			if (tc.EntryEnabled)
			{
				Tr.Entry(tc, "MessageQueue");
			}

			this.enableFlowControl = enableFlowControl;
			
			normalQueue = new Queue();

			priorityQueue = new Queue();
		
			maxMessageCount = max;

			if (tc.EntryEnabled)
			{
				Tr.Exit(tc, "MessageQueue");
			}
		}

		//
		// Called by the connection to attach the Freespace Heap
		// to the queue so it can manage the message count.
		//
		public virtual void SetFreeSpaceHeapStuff(PriorityQueue fsh, PriorityQueueNode hdl, ClientConnectionImpl conn)
		{
			this.fsh = fsh;
			this.hdl = hdl;
			this.conn = conn;
		}

		/// <summary>
		/// Returns false only when the queue is full of non-disposable messages; the queue is then
		/// marked dead and emptied.
		/// </summary>
		internal virtual bool Enqueue(RTTMessage msg)
		{
			if (tc.EntryEnabled)
			{
				Tr.Entry(tc, "Enqueue");
			}

			lock (this)
			{

				//
				// Asynchronous delivery mode - new update
				// if the queue grows out of bounds, kill off any disposable messages
				// then trigger the exception listener, if the queue is still above
				// its max size, kill the connection.
				//
				if (maxMessageCount > 0 && messageCount >= maxMessageCount)
				{
					if (tc.DebugEnabled)
					{
						Tr.Debug(tc, "enqueue", "**>Msg count=" + messageCount
						 + " .ge. max(" + maxMessageCount + ") will clear disposables");
					}

					ArrayList toKeep = new ArrayList(10);
					
					//
					// First release non disposable priority message
					//
					while (priorityQueue.Count > 0)
					{
						RTTMessage inmsg = (RTTMessage)priorityQueue.Dequeue();
						if (!inmsg.disposable)
						{
							toKeep.Add(inmsg);
						}
					}

					// The count is rebuilt from the kept messages. For example, with max 10, 4
					// priority messages (1 disposable) and 6 normal (2 disposable), the count
					// becomes 3 + 4 = 7, and the new message is accepted as the 8th.
					int llen = toKeep.Count;

					messageCount = llen;

					while (llen-- > 0)
					{
						Object o = toKeep[0];
						toKeep.RemoveAt(0);
						priorityQueue.Enqueue(o);
					}

					//
					// Release non disposable normal priority
					// messages
					//
					while (normalQueue.Count > 0)
					{
						RTTMessage inmsg = (RTTMessage)normalQueue.Dequeue();
						
						if (!inmsg.disposable)
						{
							toKeep.Add(inmsg);
						}
					}

					llen = toKeep.Count;
					messageCount += llen;

					while (llen-- > 0)
					{
						Object o = toKeep[0];
						toKeep.RemoveAt(0);
						normalQueue.Enqueue(o);
					}

					if (tc.DebugEnabled)
					{
						Tr.Debug(tc, "enqueue", "***>will attempt alert of JMS exception listener");
					}

					//
					// Notify the exception listener
					//
					foreach (ISICoreConnectionListener conlist
						 in msg.connection.ConnectionListeners)
					{
						conlist.AsynchronousException(msg.consumer,
							new SILimitExceededException());
					}

					//
					// If we are still full, kill the connection
					//
					if (messageCount >= maxMessageCount)
					{
						if (tc.DebugEnabled)
						{
							Tr.Debug(tc, "enqueue", "**>Msg Q full with NON disposables, will throw exception to close connection");
						}

						// Once alive is false, a Dequeue that finds no message returns null or
						// throws instead of waiting.
						alive = false;

						normalQueue.Clear();
						priorityQueue.Clear();
						
						if (tc.EntryEnabled)
						{
							Tr.Exit(tc, "Enqueue", false);
						}

						return false;
					}
				} //max count >0 and messages > max

				// The count is raised before the free space is computed, so the new message is
				// already counted.
				messageCount++;
				//
				// We take the max free space available and reduce it
				// by the number of messages in the queue, this is the amount of freespace that is available
				// left.  We store that value in the Allocation Heap.  We compare the new freespace
				// to the current priority and if we are going to _lower_ the priority of the connection in the
				// queue, we let our connection know so it can send more aggressively.
				// Note that we NEVER allow the connection to demand /less/ free space - we reduce the priority
				// only to make it more able to send immediately.
				if (enableFlowControl)
				{
					// Example: with max 100 and 30 queued, the free space is 70. A node at
					// priority 80 gets a change of -10, and the heap moves it up. Priority is only
					// lowered here; DequeueImmediate raises it.
					int newFreeSpace = maxMessageCount - messageCount;

					long currentPriority = hdl.priority;

					if (newFreeSpace < hdl.priority)
					{
						// fsh is shared with other queues, so its heap is changed only under its
						// own lock.
						lock (fsh)
						{
							fsh.ChangePriority((int)(newFreeSpace - hdl.priority), hdl);
						}

						if (tc.DebugEnabled)
						{
							Tr.Debug(tc, "enqueue", conn +
																		":freeSpace=" + newFreeSpace + ",changed priority from " + currentPriority);
						}
					}
					else
					{
						if (tc.DebugEnabled)
						{
							Tr.Debug(tc, "enqueue", conn +
																		":freeSpace=" + newFreeSpace + ",priority not updated:" + currentPriority);
						}
					}
				} //enableFlowControl

				if (tc.DebugEnabled)
				{
					Tr.Debug(tc, "enqueue", "finally doing it", msg);
				}

				// Messages with priority above 4 go to the queue that DequeueImmediate empties
				// first.
				if (msg.wmqiMessage.Priority > 4)
				{
					priorityQueue.Enqueue(msg);
				}
				else
				{
					normalQueue.Enqueue(msg);
				}

				//
				// Notify any blocked threads
				//
				Monitor.PulseAll(this);

				if (tc.EntryEnabled)
				{
					Tr.Exit(tc, "Enqueue", true);
				}

				return true;
			}
		}

		/// <summary>
		/// Blocks until the queue is started and holds a message. Once closed, it returns null for
		/// an application close and throws SIException otherwise.
		/// </summary>
		internal virtual RTTMessage Dequeue()
		{
			if (tc.EntryEnabled)
			{
				Tr.Entry(tc, "Dequeue");
			}

			lock (this)
			{
				// The loop re-checks after every wake, because Stop, Start and other consumers
				// also pulse this monitor.
				while (stopped
					 || (priorityQueue.Count == 0 && normalQueue.Count == 0))
				{
					if (!alive)
					{
						if (appConnectionClosed)
						{
							return null;
						}
						else
						{
							throw new SIException();
						}
					}

					// Close looks at this to decide whether to record the close reason and wake
					// the waiter. If no thread is blocked, appConnectionClosed keeps its previous
					// value, initially true.
					blockedThread = Thread.CurrentThread;

					try
					{
						Monitor.Wait(this);

						if (!alive)
						{
							if (appConnectionClosed)
							{
								return null;
							}
							else
							{
								throw new SIException();
							}
						}
					}
					catch (ThreadInterruptedException e)
					{
						throw new SIException(e);
					}
					finally
					{
						blockedThread = null;
					}
				} //while...
				
				RTTMessage msg = DequeueImmediate();

				if (tc.EntryEnabled)
				{
					Tr.Exit(tc, "Dequeue", msg);
				}

				return msg;
			}
		}

		/// <summary>
		/// Returns null when the queue is stopped or empty; it never waits.
		/// </summary>
		internal virtual RTTMessage DequeueNoWait()
		{
			if (tc.EntryEnabled)
			{
				Tr.Entry(tc, "DequeueNoWait");
			}

			RTTMessage msg = null;
			
			lock (this)
			{
				if (!stopped
					 && (priorityQueue.Count != 0 || normalQueue.Count != 0))
				{
					msg = DequeueImmediate();
				}
			}

			if (tc.EntryEnabled)
			{
				Tr.Exit(tc, "DequeueNoWait", msg);
			}

			return msg;
		}

		/// <summary>
		/// timeToWait is in milliseconds. Returns null on timeout, and a value of zero or less
		/// returns null at once if no message is ready.
		/// </summary>
		internal virtual RTTMessage DequeueWait(long timeToWait)
		{
			if (tc.EntryEnabled)
			{
				Tr.Entry(tc, "DequeueWait", timeToWait);
			}

			lock (this)
			{
				if (!stopped
					 && (priorityQueue.Count != 0 || normalQueue.Count != 0))
				{
					//
					// We do have a message - just return it
					//
					RTTMessage message = DequeueImmediate();
					
					if (tc.EntryEnabled)
					{
						Tr.Exit(tc, "DequeueWait", message);
					}
					
					return message;
				}

				//
				// Determine how long we should actually wait for
				//
				DateTime current = DateTime.Now;

				// DateTime ticks are 100 ns, so dividing by 10000 gives milliseconds.
				long startTime = current.Ticks / 10000;
				long finishTime = startTime + timeToWait;

				//
				// Now do the wait a lot like above in dequeue
				// remembering to do the time adjustment
				//
				while (finishTime > startTime)
				{
					// Unlike Dequeue, a closed queue here always throws, whatever kind of close it
					// was.
					if (!alive)
					{
						throw new SIConnectionLostException();
					}

					blockedThread = Thread.CurrentThread;

					try
					{
						Monitor.Wait(this, TimeSpan.FromMilliseconds(finishTime - startTime));
					}
					finally
					{
						blockedThread = null;
					}

					//
					// If there is a message then dequeue it and return
					//
					if (!stopped
						 && (priorityQueue.Count != 0 || normalQueue.Count != 0))
					{
						//
						// We do have a message - just return it
						//
						RTTMessage message = DequeueImmediate();
						
						if (tc.EntryEnabled)
						{
							Tr.Exit(tc, "DequeueWait", message);
						}
						
						return message;
					}
					
					//
					// Recalculate the wait time
					//
					current = DateTime.Now;

					startTime = current.Ticks / 10000;
				}

				//
				// If we get here we have waited too long, return null
				//
				if (tc.EntryEnabled)
				{
					Tr.Exit(tc, "DequeueWait", null);
				}

				return null;
			}
		}

		/// <summary>
		/// Callers check that a message is present first. When flow control is on, taking a message
		/// raises this queue's free space in the heap.
		/// </summary>
		internal virtual RTTMessage DequeueImmediate()
		{
			if (tc.EntryEnabled)
			{
				Tr.Entry(tc, "DequeueImmediate");
			}

			lock (this)
			{
				RTTMessage msg = null;

				//
				// Get the message from either queue
				//
				if (priorityQueue.Count != 0)
				{
					msg = (RTTMessage)priorityQueue.Dequeue();
				}
				else if (normalQueue.Count != 0)
				{
					msg = (RTTMessage)normalQueue.Dequeue();
				}

				messageCount--;

				if (enableFlowControl)
				{
					int newFreeSpace = maxMessageCount - messageCount;

					lock (fsh)
					{
						long ol = hdl.priority;

						// Priority is raised only while this node is the heap minimum. Example:
						// with max 100 and 29 left, the free space is 71. A minimum node at 70
						// becomes 71, and if the new heap minimum exceeds 70 the receive window
						// advances to it.
						if (hdl == fsh.MinNode)
						{
							fsh.ChangePriority((int)(newFreeSpace - hdl.priority), hdl);

							if (fsh.MinPriority > ol)
							{
								try
								{
									conn.AdvanceRecvWindow((int)fsh.MinPriority);
								}
								catch (IOException) { }
							}
						}
					}
				}
				
				if (tc.EntryEnabled)
				{
					Tr.Exit(tc, "DequeueImmediate", msg);
				}
				
				return msg;
			}
		}

		/// <summary>
		/// Moves every message, in order, behind those already in otherQueue and transfers the
		/// counts. It bypasses Enqueue, so neither the bound nor the flow-control priority is
		/// applied. Locks are taken in the order this, then otherQueue.
		/// </summary>
		internal virtual void MoveTo(MessageQueue otherQueue)
		{
			if (tc.EntryEnabled)
			{
				Tr.Entry(tc, "MoveTo");
			}
			
			lock (this)
			{
				lock (otherQueue)
				{
					//
					// First restore any priority messages
					//
					while (priorityQueue.Count != 0)
					{
						otherQueue.priorityQueue.Enqueue(priorityQueue.Dequeue());
						otherQueue.messageCount++;
						messageCount--;
					}

					//
					// Now push the normal ones in front
					//
					while (normalQueue.Count != 0)
					{
						otherQueue.normalQueue.Enqueue(normalQueue.Dequeue());
						otherQueue.messageCount++;
						messageCount--;
					}

					Monitor.PulseAll(otherQueue);
				}
			}

			if (tc.EntryEnabled)
			{
				Tr.Exit(tc, "MoveTo");
			}
		}

		/// <summary>
		/// Moves the consumer's messages to otherQueue. The rest go through an unbounded scratch
		/// queue with flow control off and return here in their original order.
		/// </summary>
		internal virtual void MoveMessagesFor(ConsumerSession consumer,
				MessageQueue otherQueue)
		{
			lock (this)
			{
				MessageQueue tempQueue = new MessageQueue(0, false);

				lock (otherQueue)
				{
					//
					// First prepend messages for the consumer in question
					//
					while (priorityQueue.Count != 0)
					{
						RTTMessage message = (RTTMessage)priorityQueue.Dequeue();

						// Every message taken is uncounted here; MoveTo adds the count of the
						// returned ones back.
						messageCount--;

						if (message.consumer == consumer)
						{
							otherQueue.priorityQueue.Enqueue(message);
							otherQueue.messageCount++;
						}
						else
						{
							tempQueue.Enqueue(message);
						}
					}

					//
					// Now push the normal ones in front
					//
					while (normalQueue.Count != 0)
					{
						RTTMessage message = (RTTMessage)normalQueue.Dequeue();

						messageCount--;

						if (message.consumer == consumer)
						{
							otherQueue.normalQueue.Enqueue(message);
							otherQueue.messageCount++;
						}
						else
						{
							tempQueue.Enqueue(message);
						}
					}

					//
					// Restore the queue
					//
					tempQueue.MoveTo(this);

					Monitor.PulseAll(otherQueue);
				}
			}
		}

		/// <summary>
		/// Marks the queue dead. The reason is recorded and a waiter woken only if a thread is
		/// blocked in Dequeue or DequeueWait.
		/// </summary>
		internal virtual void Close(Exception e, bool appClose)
		{
			if (tc.EntryEnabled)
			{
				Tr.Entry(tc, "Close");
			}

			lock (this)
			{
				alive = false;

				if (blockedThread != null)
				{
					appConnectionClosed = appClose;
					eConnectionClosed = e;
					blockedThread = null;

					Monitor.PulseAll(this);
				}
			}

			if (tc.EntryEnabled)
			{
				Tr.Exit(tc, "Close");
			}
		}

		/// <summary>
		/// The pulse makes blocked readers re-check and keep waiting while stopped.
		/// </summary>
		internal virtual void Stop()
		{
			if (tc.EntryEnabled)
			{
				Tr.Entry(tc, "Stop");
			}

			lock (this)
			{
				stopped = true;
				Monitor.PulseAll(this);
			}

			if (tc.EntryEnabled)
			{
				Tr.Exit(tc, "Stop");
			}
		}

		internal virtual void Start()
		{
			if (tc.EntryEnabled)
			{
				Tr.Entry(tc, "Start");
			}

			lock (this)
			{
				stopped = false;
				Monitor.PulseAll(this);
			}

			if (tc.EntryEnabled)
			{
				Tr.Exit(tc, "Start");
			}
		}
	}
}
