/*
 * Puts a Socket, or an object of a class derived from Socket, behind ISocket. Accept, bind,
 * listen, connect, send, receive and close calls go through MethodInfo objects that the
 * constructor looks up on a given class by exact parameter types and caches in a table. Each of
 * these calls catches the TargetInvocationException that reflection raises and rethrows its inner
 * exception as a comms error built by ExceptionHelper. Accepted connections that do not already
 * implement ISocket are wrapped in a new SocketWrapper of their runtime type. Socket options,
 * Shutdown, the plain properties and Dispose call the wrapped socket directly, without going
 * through the table.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using IBM.XMS.Util;

namespace IBM.XMS.Comms
{
  /// <summary>
  /// Implementation of wrapper on top of .NET's Socket class.
  /// </summary>
  internal class SocketWrapper : ISocket, IDisposable
  {
    /// <summary>
    /// An instance of actual <see cref="System.Net.Sockets.Socket"/> class.
    /// </summary>
    private Socket socket = null;


    /// <summary>
    /// Class of the wrapped socket.
    /// </summary>
    private Type socketClass = null;


    /// <summary>
    /// Contains an instance of <see cref="System.Reflection.MethodInfo"/>
    /// for each method of our Socket that needs to be overrided.
    /// </summary>
    private Hashtable socketMethods = new Hashtable();


    /// <summary>
    /// Trace.
    /// </summary>
    private static readonly TraceComponent tc =
      Tr.Register(typeof(SocketWrapper), "XmsComms", "IBM.XMS.CWSICMessages");


    /// <summary>
    /// Not overloaded methods that needs overriding.
    /// </summary>
    private string[] notOverloadedMethods = {
      "BeginAccept",     "EndAccept",         "Accept",  "Bind",
      "Listen",          "BeginConnect",      "EndConnect",
      "Connect",         "BeginReceive",      "EndReceive",
      "BeginSend",       "EndSend",           "Close" };
    /// <summary>
    /// Runs parallel to notOverloadedMethods: entry i holds the exact parameter types of method i,
    /// so both arrays must keep the same length and order. For example, index 5 pairs BeginConnect
    /// with EndPoint, AsyncCallback and object.
    /// </summary>
    private Type[][] notOverloadedMethodTypes = {
      new Type[] { typeof(AsyncCallback), typeof(object) }, new Type[] { typeof(IAsyncResult) }, Type.EmptyTypes, new Type[] { typeof(EndPoint) },
      new Type[] { typeof(int) }, new Type[] { typeof(EndPoint), typeof(AsyncCallback), typeof(object) }, new Type[] { typeof(IAsyncResult) },
      new Type[] { typeof(EndPoint) }, new Type[] { typeof(byte[]), typeof(int), typeof(int), typeof(SocketFlags), typeof(AsyncCallback), typeof(object) }, new Type[] { typeof(IAsyncResult) },
      new Type[] { typeof(byte[]), typeof(int), typeof(int), typeof(SocketFlags), typeof(AsyncCallback), typeof(object) }, new Type[] { typeof(IAsyncResult) }, Type.EmptyTypes };


    /// <summary>
    /// A constructor.
    /// </summary>
    /// <param name="s">A socket that we are going to wrap.</param>
    /// <param name="socketClass">Class of a given <paramref name="s"/>
    /// socket. This class can be any class derived from base Socket class.
    /// </param>
    internal SocketWrapper(Socket s, Type socketClass)
    {
      // Attach an instance to a wrapper
      this.socket = s;
      // Every lookup below uses this given type rather than s.GetType(). The methods invoked are
      // therefore those that GetMethod resolves on socketClass.
      this.socketClass = socketClass;

      // Cache all methods.
      for (int i=0; i<notOverloadedMethods.Length; i++) 
      {
        // GetMethod yields null when socketClass has no public method with exactly these parameter
        // types, and that null is cached as is. Hashtable.Add throws ArgumentException on a
        // repeated key, so each name may appear only once.
        this.socketMethods.Add(notOverloadedMethods[i], 
	                       socketClass.GetMethod(notOverloadedMethods[i], notOverloadedMethodTypes[i]));
      }

      // Send and Receive overloads share a name, so each overload is stored under a numbered key.
      // The number follows the argument count: _1 takes only the buffer, _2 adds flags, _3 adds
      // size, and _4 takes buffer, offset, size and flags.
      this.socketMethods.Add("Send_1", socketClass.GetMethod("Send", 
         new Type[] { typeof(byte[])}));

      this.socketMethods.Add("Send_2", socketClass.GetMethod("Send", 
         new Type[] { typeof(byte[]), typeof(SocketFlags) }));
      
      this.socketMethods.Add("Send_3", socketClass.GetMethod("Send", 
         new Type[] { typeof(byte[]), typeof(int), typeof(SocketFlags) }));
      
      this.socketMethods.Add("Send_4", socketClass.GetMethod("Send", 
         new Type[] { typeof(byte[]), typeof(int), typeof(int), 
	              typeof(SocketFlags) }));

      this.socketMethods.Add("Receive_1", socketClass.GetMethod("Receive", 
         new Type[] { typeof(byte[])}));

      this.socketMethods.Add("Receive_2", socketClass.GetMethod("Receive", 
         new Type[] { typeof(byte[]), typeof(SocketFlags) }));
      
      this.socketMethods.Add("Receive_3", socketClass.GetMethod("Receive", 
         new Type[] { typeof(byte[]), typeof(int),  typeof(SocketFlags) }));
      
      this.socketMethods.Add("Receive_4", socketClass.GetMethod("Receive", 
         new Type[] { typeof(byte[]), typeof(int), typeof(int),
	              typeof(SocketFlags) }));      
    }


    /// <summary>
    /// Whether this is a secure socket.
    /// </summary>
    public bool IsSecure
    {
      get
      {
        // Compares the runtime type's full name against a fixed string, so only that exact class
        // counts as secure. A subclass of it reports false.
        return (socket.GetType().FullName == 
	        "IBM.XMS.Comms.SSL.SecureSocket");
      }
    }
    

    #region ISocket Members

    public AddressFamily AddressFamily
    {
      // These properties read the wrapped socket directly rather than through the cached methods,
      // so they always use Socket's own members, whatever socketClass is.
      get { return this.socket.AddressFamily; }
    }

    public EndPoint LocalEndPoint
    {
      get { return this.socket.LocalEndPoint; }
    }

    public EndPoint RemoteEndPoint
    {
      get { return this.socket.RemoteEndPoint; }
    }

    public bool Connected
    {
      get { return this.socket.Connected; }
    }

    public bool Blocking
    {
      get { return this.socket.Blocking; }
      set { this.socket.Blocking = value; }
    }
       
    public IAsyncResult BeginAccept(AsyncCallback callback, object state)
    {
      // Invoke returns object, so the result is cast to IAsyncResult. Whatever the target returns,
      // including the wrapped socket's own result object, is passed straight back to the caller.
      IAsyncResult ret = null;

      try
      {
        // Invoke wraps any exception the target throws in a TargetInvocationException, which the
        // catch below unwraps.
        ret = (IAsyncResult)((MethodInfo)this.socketMethods["BeginAccept"])
                .Invoke(socket, new object[] {callback, state});
      }
      catch (TargetInvocationException tie)
      {
        // With no inner exception, the reflection exception itself is rethrown. Otherwise the
        // inner exception becomes the cause of a new Exception under message key
        // COMMS_ERROR_SICO4002, the key used by every routed method in this class.
        if (null == tie.InnerException)
        {
	  throw tie;
	}
        else
	{
          throw ExceptionHelper.Create(typeof(Exception), 
	                               "COMMS_ERROR_SICO4002", 
        	                       null, 
				       tc.NLSHelper, 
				       this,
				       tie.InnerException, 
				       null);
        }
      }

      return ret;
    }

    public ISocket EndAccept(IAsyncResult _asyncResult)
    {
      object ret = null;

      try
      {
        // The result stays typed as object because the target may return either a plain Socket or
        // something that already implements ISocket.
        ret = ((MethodInfo)this.socketMethods["EndAccept"])
                  .Invoke(socket, new object[] {_asyncResult});
      }
      catch (TargetInvocationException tie)
      {
        if (null == tie.InnerException)
        {
	  throw tie;
	}
        else
	{
          throw ExceptionHelper.Create(typeof(Exception), 
	                               "COMMS_ERROR_SICO4002", 
        	                       null, 
				       tc.NLSHelper, 
				       this,
				       tie.InnerException, 
				       null);
        }
      }

      // An accepted socket that already implements ISocket, such as a TcpSocket, is returned as it
      // is. Anything else is cast to Socket and wrapped in a new SocketWrapper keyed to its own
      // runtime type.
      if (ret is ISocket)
      {
        return (ISocket) ret;
      }
      else
      {
        return new SocketWrapper((Socket)ret, ret.GetType());
      }
    }


    public ISocket Accept()
    {
      object ret = null;

      try
      {
        // Blocks until the target's Accept returns a connection. The result is then handled by the
        // same ISocket-or-wrap rule as EndAccept.
        ret = ((MethodInfo)this.socketMethods["Accept"]).Invoke(socket, new object[0]);
      }
      catch (TargetInvocationException tie)
      {
        if (null == tie.InnerException)
        {
	  throw tie;
	}
        else
	{
          throw ExceptionHelper.Create(typeof(Exception), 
	                               "COMMS_ERROR_SICO4002", 
        	                       null, 
				       tc.NLSHelper, 
				       this,
				       tie.InnerException, 
				       null);
        }
      }

      if (ret is ISocket)
      {
        return (ISocket) ret;
      }
      else
      {
        return new SocketWrapper((Socket)ret, ret.GetType());
      }
    }


    public void Bind(System.Net.EndPoint localEP)
    {
      // Nothing is returned, so the only work beyond the call itself is translating a failure.
      try
      {
        ((MethodInfo)this.socketMethods["Bind"]).Invoke(socket, new object[] {localEP});
      }
      catch (TargetInvocationException tie)
      {
        if (null == tie.InnerException)
        {
	  throw tie;
	}
        else
	{
          throw ExceptionHelper.Create(typeof(Exception), 
	                               "COMMS_ERROR_SICO4002", 
        	                       null, 
				       tc.NLSHelper, 
				       this,
				       tie.InnerException, 
				       null);
        }
      }
    }


    public void Listen(int backlog)
    {
      // The backlog int is boxed into the argument array, because Invoke takes every argument as
      // object.
      try
      {
        ((MethodInfo)this.socketMethods["Listen"]).Invoke(socket, new object[] {backlog});
      }
      catch (TargetInvocationException tie)
      {
        if (null == tie.InnerException)
        {
	  throw tie;
	}
        else
	{
          throw ExceptionHelper.Create(typeof(Exception), 
	                               "COMMS_ERROR_SICO4002", 
        	                       null, 
				       tc.NLSHelper, 
				       this,
				       tie.InnerException, 
				       null);
        }
      }
    }


    public IAsyncResult BeginConnect(EndPoint remoteEP, 
                                     AsyncCallback callback, 
				     object state)
    {
      IAsyncResult ret = null;
      // The callback and state pass through untouched, so when and on which thread the callback
      // runs is decided by the wrapped socket, not by this wrapper.
      try
      {
        ret = (IAsyncResult)((MethodInfo)this.socketMethods["BeginConnect"]).Invoke(
	         socket, new object[] {remoteEP, callback, state});
      }
      catch (TargetInvocationException tie)
      {
        if (null == tie.InnerException)
        {
	  throw tie;
	}
        else
	{
          throw ExceptionHelper.Create(typeof(Exception), 
	                               "COMMS_ERROR_SICO4002", 
        	                       null, 
				       tc.NLSHelper, 
				       this,
				       tie.InnerException, 
				       null);
        }
      }
      return ret;
    }


    public void EndConnect(IAsyncResult _asyncResult)
    {
      // Must receive the result object returned by BeginConnect on the same wrapped socket, since
      // it is handed unchanged to the target's EndConnect.
      try
      {
        ((MethodInfo)this.socketMethods["EndConnect"]).Invoke(socket, 
	                                         new object[] {_asyncResult});
      }
      catch (TargetInvocationException tie)
      {
        if (null == tie.InnerException)
        {
	  throw tie;
	}
        else
	{
          throw ExceptionHelper.Create(typeof(Exception), 
	                               "COMMS_ERROR_SICO4002", 
        	                       null, 
				       tc.NLSHelper, 
				       this,
				       tie.InnerException, 
				       null);
        }
      }
    }


    public void Connect(EndPoint remoteEP)
    {
      // Synchronous counterpart of BeginConnect and EndConnect, with the same error translation.
      try
      {
        ((MethodInfo)this.socketMethods["Connect"]).Invoke(socket, 
	                                      new object[] {remoteEP});
      }
      catch (TargetInvocationException tie)
      {
        if (null == tie.InnerException)
        {
	  throw tie;
	}
        else
	{
          throw ExceptionHelper.Create(typeof(Exception), 
	                               "COMMS_ERROR_SICO4002", 
        	                       null, 
				       tc.NLSHelper, 
				       this,
				       tie.InnerException, 
				       null);
        }
      }
    }


    public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, 
                                     SocketFlags socketFlags, 
                                     AsyncCallback callback, 
				     object state)
    {
      IAsyncResult ret = null;
      // The buffer array is passed by reference, so received bytes land in the caller's array once
      // the operation completes.
      try
      {
        ret = (IAsyncResult)((MethodInfo)this.socketMethods["BeginReceive"]).Invoke(
	  socket, 
	  new object[] {buffer, offset, size, socketFlags, callback, state});
      }
      catch (TargetInvocationException tie)
      {
        if (null == tie.InnerException)
        {
	  throw tie;
	}
        else
	{
          throw ExceptionHelper.Create(typeof(Exception), 
	                               "COMMS_ERROR_SICO4002", 
        	                       null, 
				       tc.NLSHelper, 
				       this,
				       tie.InnerException, 
				       null);
        }
      }
      return ret;
    }


    public int EndReceive(IAsyncResult _asyncResult)
    {
      // The initial 0 is never returned on failure, because every failure path throws. On success
      // it is replaced by the target's count.
      int ret = 0;
      try
      {
        // The (int) cast unboxes the target's return value and works only if the invoked method
        // returns an int.
        ret = (int)((MethodInfo)this.socketMethods["EndReceive"]).Invoke(
	                         socket, 
	                         new object[] {_asyncResult});
      }
      catch (TargetInvocationException tie)
      {
        if (null == tie.InnerException)
        {
	  throw tie;
	}
        else
	{
          throw ExceptionHelper.Create(typeof(Exception), 
	                               "COMMS_ERROR_SICO4002", 
        	                       null, 
				       tc.NLSHelper, 
				       this,
				       tie.InnerException, 
				       null);
        }
      }
      return ret;
    }


    public int Receive(byte[] buffer)
    {
      int ret = 0;
      // Each Receive overload picks its MethodInfo by key. The argument array must match the
      // parameter types recorded for that key, or Invoke throws ArgumentException, which this
      // catch does not handle.
      try
      {
        ret = (int)((MethodInfo)this.socketMethods["Receive_1"]).Invoke(
	                                      socket, 
					      new object[] {buffer});
      }
      catch (TargetInvocationException tie)
      {
        if (null == tie.InnerException)
        {
	  throw tie;
	}
        else
	{
          throw ExceptionHelper.Create(typeof(Exception), 
	                               "COMMS_ERROR_SICO4002", 
        	                       null, 
				       tc.NLSHelper, 
				       this,
				       tie.InnerException, 
				       null);
        }
      }
      return ret;
    }


    public int Receive(byte[] buffer, SocketFlags socketFlags)
    {
      int ret = 0;
      // Uses the two-argument overload stored as Receive_2: the buffer plus socket flags.
      try
      {
        ret = (int)((MethodInfo)this.socketMethods["Receive_2"]).Invoke(
	        socket, new object[] {buffer, socketFlags});
      }
      catch (TargetInvocationException tie)
      {
        if (null == tie.InnerException)
        {
	  throw tie;
	}
        else
	{
          throw ExceptionHelper.Create(typeof(Exception), 
	                               "COMMS_ERROR_SICO4002", 
        	                       null, 
				       tc.NLSHelper, 
				       this,
				       tie.InnerException, 
				       null);
        }
      }      
      return ret;
    }


    public int Receive(byte[] buffer, int size, SocketFlags socketFlags)
    {
      int ret = 0;
      // Receive_3 takes a size but no offset, so filling starts at the start of the buffer.
      try
      {        
        ret = (int)((MethodInfo)this.socketMethods["Receive_3"]).Invoke(
	                 socket, 
	                 new object[] { buffer, size, socketFlags });
      }
      catch (TargetInvocationException tie)
      {
        if (null == tie.InnerException)
        {
	  throw tie;
	}
        else
	{
          throw ExceptionHelper.Create(typeof(Exception), 
	                               "COMMS_ERROR_SICO4002", 
        	                       null, 
				       tc.NLSHelper, 
				       this,
				       tie.InnerException, 
				       null);
        }
      }      
      return ret;
    }


    public int Receive(byte[] buffer, int offset, int size, 
                       SocketFlags socketFlags)
    {
      int ret = 0;
      // Receive_4 is the full form. The offset and size select the region of buffer that the
      // target fills.
      try
      {
        ret = (int)((MethodInfo)this.socketMethods["Receive_4"]).Invoke(
	                              socket, 
	                              new object[] { buffer, offset, size, 
				                               socketFlags });
      }
      catch (TargetInvocationException tie)
      {
        if (null == tie.InnerException)
        {
	  throw tie;
	}
        else
	{
          throw ExceptionHelper.Create(typeof(Exception), 
	                               "COMMS_ERROR_SICO4002", 
        	                       null, 
				       tc.NLSHelper, 
				       this,
				       tie.InnerException, 
				       null);
        }
      }
      return ret;
    }


    public IAsyncResult BeginSend(byte[] buffer, int offset, int size, 
                                  SocketFlags socketFlags, 
				  AsyncCallback callback, 
				  object state)
    {
      IAsyncResult ret = null;
      // Mirrors BeginReceive: offset and size choose the slice of buffer to send, and the callback
      // and state go to the target unchanged.
      try
      {
        ret = (IAsyncResult)((MethodInfo)this.socketMethods["BeginSend"]).Invoke(
	                             socket,   
	                             new object[] {buffer, offset, size, 
				                   socketFlags, callback, state});
      }
      catch (TargetInvocationException tie)
      {
        if (null == tie.InnerException)
        {
	  throw tie;
	}
        else
	{
          throw ExceptionHelper.Create(typeof(Exception), 
	                               "COMMS_ERROR_SICO4002", 
        	                       null, 
				       tc.NLSHelper, 
				       this,
				       tie.InnerException, 
				       null);
        }
      }
      return ret;
    }


    public int EndSend(IAsyncResult _asyncResult)
    {
      int ret = 0;
      // Returns the byte count that the target's EndSend reports for the operation started by
      // BeginSend.
      try
      {
        ret = (int)((MethodInfo)this.socketMethods["EndSend"]).Invoke(
	                                socket, 
	                                new object[] { _asyncResult });
      }
      catch (TargetInvocationException tie)
      {
        if (null == tie.InnerException)
        {
	  throw tie;
	}
        else
	{
          throw ExceptionHelper.Create(typeof(Exception), 
	                               "COMMS_ERROR_SICO4002", 
        	                       null, 
				       tc.NLSHelper, 
				       this,
				       tie.InnerException, 
				       null);
        }
      }
      return ret;
    }


    public int Send(byte[] buffer)
    {
      int ret = 0;
      // Send_1 through Send_4 mirror the Receive keys, and each is dispatched and translated the
      // same way.
      try
      {
        ret = (int)((MethodInfo)this.socketMethods["Send_1"]).Invoke(socket, 
	                                new object[] { buffer });
      }
      catch (TargetInvocationException tie)
      {
        if (null == tie.InnerException)
        {
	  throw tie;
	}
        else
	{
          throw ExceptionHelper.Create(typeof(Exception), 
	                               "COMMS_ERROR_SICO4002", 
        	                       null, 
				       tc.NLSHelper, 
				       this,
				       tie.InnerException, 
				       null);
        }
      }
      return ret;
    }


    public int Send(byte[] buffer, SocketFlags socketFlags)
    {
      int ret = 0;
      try
      {
        ret = (int)((MethodInfo)this.socketMethods["Send_2"]).Invoke(
	           socket, 
	           new object[] { buffer, socketFlags });
      }
      catch (TargetInvocationException tie)
      {
        if (null == tie.InnerException)
        {
	  throw tie;
	}
        else
	{
          throw ExceptionHelper.Create(typeof(Exception), 
	                               "COMMS_ERROR_SICO4002", 
        	                       null, 
				       tc.NLSHelper, 
				       this,
				       tie.InnerException, 
				       null);
        }
      }
      return ret;
    }



    public int Send(byte[] buffer, int size, SocketFlags socketFlags)
    {
      int ret = 0;
      // Send_3 sends size bytes counted from the start of the buffer.
      try
      {
        ret = (int)((MethodInfo)this.socketMethods["Send_3"]).Invoke(
	             socket, 
	             new object[] { buffer, size, socketFlags});
      }
      catch (TargetInvocationException tie)
      {
        if (null == tie.InnerException)
        {
	  throw tie;
	}
        else
	{
          throw ExceptionHelper.Create(typeof(Exception), 
	                               "COMMS_ERROR_SICO4002", 
        	                       null, 
				       tc.NLSHelper, 
				       this,
				       tie.InnerException, 
				       null);
        }
      }      
      return ret;
    }



    public int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
    {
      int ret = 0;
      // Send_4 sends size bytes starting at offset within buffer.
      try
      {
        ret = (int)((MethodInfo)this.socketMethods["Send_4"]).Invoke(
	                        socket, 
	                        new object[] 
			          { buffer, offset, size, socketFlags });
      }
      catch (TargetInvocationException tie)
      {
        if (null == tie.InnerException)
        {
	  throw tie;
	}
        else
	{
          throw ExceptionHelper.Create(typeof(Exception), 
	                               "COMMS_ERROR_SICO4002", 
        	                       null, 
				       tc.NLSHelper, 
				       this,
				       tie.InnerException, 
				       null);
        }
      }            
      return ret;
    }


    public void Close()
    {
      // Close goes through the cached method like the other calls, while Dispose below calls
      // IDisposable.Dispose on the wrapped socket directly.
      try
      {
        ((MethodInfo)this.socketMethods["Close"]).Invoke(this.socket, new object[] { });
      }
      catch (TargetInvocationException tie)
      {
        if (null == tie.InnerException)
        {
	  throw tie;
	}
        else
	{
          throw ExceptionHelper.Create(typeof(Exception), 
	                               "COMMS_ERROR_SICO4002", 
        	                       null, 
				       tc.NLSHelper, 
				       this,
				       tie.InnerException, 
				       null);
        }
      }      
    }


    /// <summary>
    /// The disposing flag is not consulted; the wrapped socket is disposed on every call.
    /// </summary>
    public void Dispose(bool disposing)
    {
      ((IDisposable)this.socket).Dispose();
    }

    #endregion
    
    #region ISocket Members


    public void SetSocketOption(SocketOptionLevel optionLevel, 
                                SocketOptionName optionName, object optionValue)
    {
      // Option and shutdown calls go straight to the socket with no reflection and no translation,
      // so exceptions from them reach the caller unchanged.
      this.socket.SetSocketOption(optionLevel, optionName, optionValue);
    }

    public void SetSocketOption(SocketOptionLevel optionLevel, 
                                SocketOptionName optionName, byte[] optionValue)
    {
      this.socket.SetSocketOption(optionLevel, optionName, optionValue);
    }

    public void SetSocketOption(SocketOptionLevel optionLevel, 
                                SocketOptionName optionName, int optionValue)
    {
      this.socket.SetSocketOption(optionLevel, optionName, optionValue);
    }

    public object GetSocketOption(SocketOptionLevel optionLevel, 
                                  SocketOptionName optionName)
    {
      return this.socket.GetSocketOption(optionLevel, optionName);
    }

    public void GetSocketOption(SocketOptionLevel optionLevel, 
                                SocketOptionName optionName, byte[] optionValue)
    {
      // Fills the caller's optionValue array in place rather than returning a value.
      this.socket.GetSocketOption(optionLevel, optionName, optionValue);
    }

    public byte[] GetSocketOption(SocketOptionLevel optionLevel, 
                                  SocketOptionName optionName, int optionLength)
    {
      return this.socket.GetSocketOption(optionLevel, optionName, optionLength);
    }

    public void Shutdown(SocketShutdown how)
    {
      // Applies the requested shutdown direction to the wrapped socket directly.
      this.socket.Shutdown(how);
    }

    #endregion

    #region IDisposable Members

    public void Dispose()
    {
      // Runs the disposal path with disposing set to true, then tells the garbage collector not to
      // finalize this wrapper.
      this.Dispose(true);
      System.GC.SuppressFinalize(this);
    }

    #endregion
  }
}
