/*
 * Read-only record pairing a received message buffer with the proxy queue it belongs to and a flag
 * marking the final entry of a batch.
 */
using IBM.XMS.Util;
using IBM.XMS.SIB.Comms.Client.ProxyQueue;

namespace IBM.XMS.SIB.Comms.Client.ProxyQueue.Queue
{
  internal class QueueData
  {
    private IProxyQueue proxyQueue;

    private bool lastInBatch;

    private IByteBuffer data;

    public QueueData(IProxyQueue proxyQueue, bool lastInBatch, IByteBuffer data)
    {
	this.proxyQueue = proxyQueue;
	this.lastInBatch = lastInBatch;
	this.data = data;
    }

    public IByteBuffer Data { 
		get { return data; } 
	}

    public bool LastInBatch { 
		get { return lastInBatch; } 
	}

    public IProxyQueue ProxyQueue {
		get { return proxyQueue; } 
	}
  }
}
