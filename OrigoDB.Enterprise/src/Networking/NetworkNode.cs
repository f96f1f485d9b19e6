/*
 * Carries NetworkMessage objects over one TcpClient with BinaryFormatter, using two pool-thread
 * loops queued by Start: a read loop that deserializes incoming messages and raises events, and a
 * write loop that drains the Messages queue, sending a Heartbeat after 30 seconds with nothing
 * queued. A ReaderWriterLockSlim keeps the stream to one user at a time: the read loop holds an
 * upgradeable read lock while reading, and every sender holds the write lock, so SendAndReceive
 * can write a request and read its reply without the read loop taking that reply. Completing the
 * queue through Shutdown ends both loops; the write loop then disconnects and raises
 * ClientDisconnectedEvent.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;
using OrigoDB.Core;
using OrigoDB.Core.Logging;
using OrigoDB.Core.Utilities;

namespace OrigoDB.Enterprise.Networking
{

	public class NetworkNode : IDisposable
	{
	    public event HandleMessage<NetworkNode, NetworkMessage> NewMessageEvent; //clients, servers are notified
        public event ClientConnected ClientConnectedEvent; //clients, servers are notified
	    public event ClientDisconnected ClientDisconnectedEvent; //clients, servers are notified
	    public event ClientInfoUpdated ClientInfoUpdatedEvent;

	    private static readonly ILog _log = LogProvider.Factory.GetLog(MethodBase.GetCurrentMethod().DeclaringType);

        readonly ReaderWriterLockSlim _synchronizer = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
	    private string _name;

	    private TcpClient _connection;

	    public NetworkNode() {  Messages = new BlockingCollection<NetworkMessage>(); }

	    public TcpClient Connection
	    {
	        get { return _connection; }
	        set
	        {
	            _connection = value;
	            _name = value.Client.RemoteEndPoint.ToString().Split(':')[0];
	        }
	    }

	    public NodeState State {get; set;}

	    public BlockingCollection<NetworkMessage> Messages { get; set; }

		public NodeInfo Info { get; set; }

		//If we have info Name is info.Name, otherwise Name is remote ip
		public string Name 
		{
		    get { return Info != null ? Info.Name : _name; }
		    // Writes to whichever source the getter reads now, so a name set while Info is null is
		    // no longer returned once SetInfo assigns Info.
		    set
		    {
                if (Info == null)
                    _name = value;
                else
		          Info.Name = value;
		    }
		}

	    public string IP { get { return Connection.Client.RemoteEndPoint.ToString().Split(':')[0]; } }

        public void OnNewMessage(NetworkMessage message)
        {
            var handler = NewMessageEvent;
            if (handler != null) handler(this, message);
        }

        public void OnClientConnected()
        {
            var handler = ClientConnectedEvent;
            if (handler != null) handler(this);
        }

        public void OnClientDisconnected()
        {
            // The connection is closed before subscribers hear of the disconnect.
            Disconnect(true);
            var handler = ClientDisconnectedEvent;
            if (handler != null) handler(this);
        }

        private void OnClientInfoUpdated()
        {
            var handler = ClientInfoUpdatedEvent;
            if (handler != null) handler(this);
        }

        public void Start()
        {
            // Clears info from an earlier session so Name falls back to the remote address until
            // the peer sends a NodeInfo.
            Info = null;
            ThreadPool.QueueUserWorkItem(ReadLoop);
            ThreadPool.QueueUserWorkItem(WriteLoop);
        }

        /// <summary>
        /// With force the socket is closed with a zero timeout, not waiting for queued data;
        /// otherwise TcpClient.Close is used.
        /// </summary>
        internal void Disconnect(bool force = false)
        {
            State = NodeState.Disconnected;

            if (Connection.Connected)
            {
                if (force)
                    Connection.Client.Close(0);
                else
                    Connection.Close();
            }
        }

		public void Shutdown()
		{
            // No more messages can be added, and both loops stop once Messages.IsCompleted turns
            // true, i.e. after the queue drains.
            Messages.CompleteAdding();
		}


		public object SendAndReceive(NetworkMessage message)
		{
		    return SendAndReceive<object>(message);
		}

		public R SendAndReceive<R>(NetworkMessage message)
		{
			message.RequiresAcknowledgement = true;
			object payload = null;
			var stream = GetStream();
			var formatter = new BinaryFormatter { Binder = new MessageBinder() };
			try
			{
                // Held across both the request and its reply; the read loop needs the upgradeable
                // read lock, so it cannot consume the reply meanwhile.
                _synchronizer.EnterWriteLock();
				formatter.Serialize(stream, message);

			    //Dodge Heartbeat reads
                do
                {
                    // Heartbeats from the peer's write loop can arrive ahead of the reply and are
                    // discarded here.
                    payload = formatter.Deserialize(stream);
                    
                } while (payload is Heartbeat);

				if(payload is NetworkMessage)
				{
					// From here message refers to the reply, so the catch below compares against
					// the reply's Error.
					message = payload as NetworkMessage;

					if (message.Payload is NodeInfo)
						SetInfo(message);

					if(!message.Succeeded) throw message.Error;
				}
			}
			catch(Exception exception)
			{
                // Connection failures are logged and yield default(R), e.g. null for a reference
                // type or 0 for int, instead of throwing.
                if (exception is IOException || exception is SocketException)
                {
                    _log.Warn(exception.Message);
                    return default(R);
                }
                // Other exceptions, such as a deserialization error, are logged and the method
                // falls through to the cast of whatever payload was read.
                _log.Exception(exception);
                // a reply reporting failure reaches the caller
                if (exception == message.Error) throw;
			}
			finally
			{	
                _synchronizer.ExitWriteLock();
			}
			// A NetworkMessage reply is returned whole, not its Payload; any other object is
			// returned as read.
			return (R)payload;
		}

		private Stream GetStream() { return Connection.GetStream(); }

        private bool IsDataAvailable
        {
            get { return Connection.GetStream().DataAvailable; }
        }

        public bool Sync { get; set; }

		public void Send(NetworkMessage message, bool suppressDisconnect = true)
		{
			try
			{
                _synchronizer.EnterWriteLock();
				Stream stream = GetStream();
				var formatter = new BinaryFormatter();
				formatter.Serialize(stream, message);
			}
			catch(Exception exception)
			{
                // With suppressDisconnect false every exception is rethrown; with true only IO and
                // socket errors are logged and dropped.
                if (suppressDisconnect)
                {
                    if (exception is IOException || exception is SocketException)
                    {
                        _log.Warn(exception.Message);
                        return;
                    }
                }
			    throw;
			}
			finally
			{
			    // Checked because EnterWriteLock itself may have thrown, leaving nothing to
			    // release.
			    if (_synchronizer.IsWriteLockHeld) _synchronizer.ExitWriteLock();
			}
		}

        private void ReadLoop(object state)
        {
            if (Connection == null || !Connection.Connected)
                return;

            // Raised from here, so listeners learn of a node only after a live connection has
            // started reading.
            OnClientConnected();

            var stream = GetStream();
            var formatter = new BinaryFormatter { Binder = new MessageBinder() };
            //We are (likely) dependent on the Stream/Socket throwing an error sooner or later
            while (Connection.Client.Connected && !Messages.IsCompleted)
            {
                try
                {
                    // An upgradeable read lock excludes the write lock and other upgradeable
                    // holders, so a read never interleaves with a send or with a SendAndReceive
                    // awaiting its reply.
                    _synchronizer.EnterUpgradeableReadLock();
                    //Can't read on closed or broken Socket
                    if (!IsDataAvailable )
                    {
                        // Released before probing the socket so senders can take the write lock
                        // between polls.
                        _synchronizer.ExitUpgradeableReadLock();
                        if (!Connection.Client.IsConnected())
                            break;
                        continue;
                    }
                    var message = (NetworkMessage)formatter.Deserialize(stream);
                    // NodeInfo payloads update Info and raise ClientInfoUpdatedEvent rather than
                    // NewMessageEvent.
                    if (message.Payload is NodeInfo)
                        SetInfo(message);
                    else
                        OnNewMessage(message);
                }
                catch (Exception exception)
                {
                    // Connection and interruption errors end the loop; other errors are logged and
                    // reading continues.
                    if(exception is IOException || exception is SocketException || exception is ThreadInterruptedException)
                    {
                        _log.Warn(exception.Message);
                        break;
                    }
                    _log.Exception(exception);
                }
                finally
                {
                    if (_synchronizer.IsUpgradeableReadLockHeld) _synchronizer.ExitUpgradeableReadLock();
                }
            }
            // Completing the queue makes the write loop finish, and that loop performs the
            // disconnect.
            Messages.CompleteAdding();
        }

	    private void SetInfo(NetworkMessage message)
	    {
	        Info = (NodeInfo) message.Payload;
            var remoteHost = Connection.Client.RemoteEndPoint.ToString().Split(':')[0];
	        // A host of * is replaced by the address the message came from, so the endpoint names
	        // the peer's actual host.
	        if (Info.NativeEndpoint.Host == "*")
	            Info.NativeEndpoint.Host = remoteHost;

	        if (Info.LocalSyncEndpoint.Host == "*")
                Info.LocalSyncEndpoint.Host = remoteHost;

		    OnClientInfoUpdated();
	    }

		private void WriteLoop(object state)
		{
            if (Connection == null || !Connection.Connected)
                return;
			var stream = GetStream();
			var formatter = new BinaryFormatter();
            while (Connection.Client.Connected && !Messages.IsCompleted)
			{
			    try
			    {
			        NetworkMessage message;
			        // TryTake waits up to 30000 ms; on timeout a Heartbeat goes out. It also fails
			        // at once on a completed, empty queue, which the next line turns into an exit.
			        if (!Messages.TryTake(out message, 30000)) message = new Heartbeat();
			        if (Messages.IsCompleted && (message == null || message is Heartbeat)) break;
			        _synchronizer.EnterWriteLock();
			        formatter.Serialize(stream, message);
			    }
			    catch (Exception exception)
			    {
			        if (exception is IOException || exception is SocketException || exception is ThreadInterruptedException)
			        {
			            _log.Warn(exception.Message);
                        break;
			        }
			        
			        _log.Exception(exception);
                }
			    finally
			    {
                    if (_synchronizer.IsWriteLockHeld) _synchronizer.ExitWriteLock();
			    }
			}

            // Reached on every exit from the loop, since all exceptions are caught, so the
            // connection is closed and ClientDisconnectedEvent raised whether the queue completed
            // or the stream failed.
            OnClientDisconnected();
		}

	    public virtual void Dispose()
	    {
	        // Only completes the queue; the socket closes when the write loop ends.
	        Shutdown();
	    }
	}
}
