/*
 * Subscribes to file and folder events for a drive and reads the socket on a background task. Each
 * complete message is decoded from UTF-8 JSON and added to a blocking collection over a concurrent
 * queue, so Take returns messages in arrival order. When reading stops for any reason,
 * OnWebSocketClose is raised. Start must run before Take, and Dispose closes the socket and the
 * collection.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.WebSocket.ServerMessage;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.WebSocket
{
    /// <summary>
    /// Reads the drive's event subscription in the background and queues its messages in FIFO
    /// order for a single consumer.
    /// </summary>
    public class FileApiWebSocket : IFileApiWebSocket
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly IFileApiModule _fileApiModule;
        /// <summary>
        /// Wraps _messageQueue, so adds and takes through it keep FIFO order.
        /// </summary>
        private readonly BlockingCollection<IEntityEventMessage> _messageBlockingCollection;
        /// <summary>
        /// Kept as a field because BlockingCollection has no peek; TryPeek reads the queue
        /// directly.
        /// </summary>
        private readonly ConcurrentQueue<IEntityEventMessage> _messageQueue;
        private ClientWebSocket _webSocket;

        public event Action OnWebSocketClose;

        public FileApiWebSocket(IFileApiModule fileApiModule)
        {
            _fileApiModule = fileApiModule;
            _messageQueue = new ConcurrentQueue<IEntityEventMessage>();
            _messageBlockingCollection = new BlockingCollection<IEntityEventMessage>(_messageQueue);
        }

        public async Task Start(Guid driveId, CancellationToken cancellationToken)
        {
            // Subscribes to both file and folder events in a single call.
            _webSocket = await _fileApiModule.Subscribe(driveId, new[] { EntityEventMessage.FileType, EntityEventMessage.FolderType }, cancellationToken);
            // Not awaited: Start returns once subscribed, and the same token later stops reading.
            _ = Task.Run(() => Receive(cancellationToken));
        }

        public IEntityEventMessage Take(CancellationToken cancellationToken)
        {
            // Blocks until a message is queued or the token is cancelled.
            return _messageBlockingCollection.Take(cancellationToken);
        }

        public bool TryTake(out IEntityEventMessage message)
        {
            // A timeout of 0 returns false at once when the queue is empty.
            return _messageBlockingCollection.TryTake(out message, 0);
        }

        public bool TryPeek(out IEntityEventMessage message)
        {
            return _messageQueue.TryPeek(out message);
        }

        public void Dispose()
        {
            try
            {
                // Errors from either disposal are swallowed; after this, Take throws because the
                // collection is disposed.
                _webSocket?.Dispose();
                _messageBlockingCollection.Dispose();
            }
            catch (Exception)
            {
            }
        }

        private async Task Receive(CancellationToken cancellationToken)
        {
            // A message longer than 8192 bytes arrives over several reads and is joined in the
            // stream.
            var buffer = new byte[8192];
            try
            {
                while (_webSocket.State == WebSocketState.Open)
                {
                    using (var message = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            // Reads fragments until EndOfMessage, so one JSON text is decoded only
                            // when it is complete.
                            result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                            message.Write(buffer, 0, result.Count);
                        }
                        while (!result.EndOfMessage);

                        // A close frame ends the loop without adding a message.
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            break;
                        }

                        // Text that cannot be read as an event throws, which ends the receive
                        // loop.
                        var entityEvent = JsonConvert.DeserializeObject<EntityEventMessage>(Encoding.UTF8.GetString(message.ToArray()));
                        _logger.Trace($"Received {entityEvent}");
                        _messageBlockingCollection.Add(entityEvent);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Info($"{nameof(Receive)} ended: {e.Message}");
            }
            finally
            {
                // Raised on every exit, whether by close frame, error, cancellation or a socket no
                // longer open.
                OnWebSocketClose?.Invoke();
            }
        }
    }
}
