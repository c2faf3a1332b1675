using System;
using Sellerix.MB.RabbitMq.Constants;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.Exceptions;

namespace Sellerix.MB.RabbitMq.Base;

/// <summary>
/// Base client, it contains basic settings and channel and connection logic.
/// </summary>
public abstract class RabbitMqClientBase : Interfaces.IRabbitMqClientBase, IDisposable
{
    /// <summary>
    /// Null until ConnectToRabbitMq runs, and set back to null by CloseConnection, so a later
    /// connect opens a new connection.
    /// </summary>
    protected IConnection? Connection;
    protected readonly ConnectionFactory ConnectionFactory;
    private readonly ILogger<RabbitMqClientBase> _logger;

    /// <summary>
    /// Name of exchange.
    /// </summary>
    public virtual string ExchangeName { get; set; } = RabbitMqConstants.ExchangeName;

    /// <summary>
    /// Exchange will be declared as durable.
    /// Default value is true.
    /// </summary>
    /// <remarks>
    /// http://www.rabbitmq.com/api-guide.html#exchanges
    /// </remarks>
    public virtual bool ExchangeDurable { get; set; } = true;
    
    /// <summary>
    /// Exchange will be declared as auto deleted.
    /// Default value is false.
    /// </summary>
    /// <remarks>
    /// http://www.rabbitmq.com/api-guide.html#exchanges
    /// </remarks>
    public virtual bool ExchangeAutoDelete { get; set; }
    
    /// <summary>
    /// Name of queue.
    /// By default it is {VirtualHost}.queue
    /// </summary>
    public virtual string QueueName { get; set; } = RabbitMqConstants.VirtualHost + ".queue";
    
    /// <summary>
    /// Routing key
    /// By default it is {VirtualHost}.queue.key
    /// </summary>
    public virtual string RoutingKeyName { get; set; } = RabbitMqConstants.VirtualHost + ".queue.key";
    
    /// <summary>
    /// Queue will be declared as exclusive.
    /// Default value is false.
    /// </summary>
    /// <remarks>
    /// http://www.rabbitmq.com/api-guide.html#exclusivity
    /// </remarks>
    public virtual bool QueueExclusive { get; set; }
     
    /// <summary>
    /// Queue will be declared as durable.
    /// Default value is true.
    /// </summary>
    /// <remarks>
    /// http://www.rabbitmq.com/api-guide.html#exchanges
    /// </remarks>
    public virtual bool QueueDurable { get; set; } = true;
    
    /// <summary>
    /// Queue will be declared as auto deleted.
    /// Default value is false.
    /// </summary>
    /// <remarks>
    /// http://www.rabbitmq.com/api-guide.html#exchanges
    /// </remarks>
    public virtual bool QueueAutoDelete { get; set; }
    
    /// <summary>
    /// Whether to recreate queue when declaration of queue is interrupted by an inequivalent queue.
    /// Default value is false.
    /// </summary>
    public virtual bool RecreateQueueWhenDeclareInterrupted { get; set; }

    /// <summary>
    /// Replaced in InitQueue after a failed declaration, because the broker closes the channel that
    /// received a 405 or 406 reply.
    /// </summary>
    protected IModel? Channel { get; private set; }
    protected ArgumentException ChannelException = new ArgumentException($"Channel was not properly initialized. Please set {nameof(RecreateQueueWhenDeclareInterrupted)} to true for queue recreation.");
    protected virtual string ExchangeType { get; set; } = RabbitMqConstants.ExchangeTypeDirect;
    
    protected RabbitMqClientBase(ConnectionFactory connectionFactory, ILogger<RabbitMqClientBase> logger)
    {
        ConnectionFactory = connectionFactory;
        _logger = logger;
    }

    /// <summary>
    /// Safe to call repeatedly, since only a missing or closed connection or channel is recreated.
    /// A new channel always declares the exchange before the queue, because the queue binding needs
    /// the exchange to exist.
    /// </summary>
    protected void ConnectToRabbitMq()
    {
        if (Connection == null || !Connection.IsOpen)
        {
            // Handlers are attached only to a newly created connection, so repeated calls do not
            // subscribe twice.
            Connection = ConnectionFactory.CreateConnection();
            Connection.ConnectionShutdown += RabbitMq_ConnectionShutdown;
            Connection.ConnectionBlocked += RabbitMq_ConnectionBlocked;
            Connection.ConnectionUnblocked += RabbitMq_ConnectionUnblocked;
        }

        if (Channel == null || !Channel.IsOpen)
        {
            Channel = Connection.CreateModel();

            DeclareExchange();
            
            InitQueue();
        }
    }

    protected virtual void DeclareExchange()
    {
        // Redeclaring an existing exchange with different type, durability or auto-delete settings
        // makes the broker close the channel. This case is not caught here.
        Channel!.ExchangeDeclare(
            ExchangeName,
            type: ExchangeType,
            ExchangeDurable,
            ExchangeAutoDelete);
    }
    
    /// <summary>
    /// Expects Channel and Connection to be set already, which ConnectToRabbitMq does before
    /// calling it.
    /// </summary>
    protected virtual void InitQueue()
    {
        try
        {
            Channel.QueueDeclare(queue: QueueName, 
                durable: QueueDurable,
                exclusive: QueueExclusive,
                autoDelete: QueueAutoDelete);
            
            Channel.QueueBind(
                queue: QueueName,
                exchange: ExchangeName,
                routingKey: RoutingKeyName);
        }
        catch (OperationInterruptedException e) 
            when (e.ShutdownReason.ReplyCode is RabbitMQ.Client.Constants.ResourceLocked or RabbitMQ.Client.Constants.PreconditionFailed)
        {
            _logger.LogError(e, e.Message);
            
            if (RecreateQueueWhenDeclareInterrupted)
            {
                _logger.LogWarning("Recreate queue - {0} due to {1}", QueueName, e.ShutdownReason.ReplyText);
                
                // The failed channel is already unusable, so a fresh one is opened for the delete
                // and the new declare.
                CloseChannel();

                Channel = Connection.CreateModel();

                // Deletes unconditionally, even when the queue is not empty or has consumers, so
                // any messages waiting in it are lost.
                Channel.QueueDelete(QueueName, false, false);

                Channel.QueueDeclare(queue: QueueName,
                    durable: QueueDurable,
                    exclusive: QueueExclusive,
                    autoDelete: QueueAutoDelete);

                Channel.QueueBind(
                    queue: QueueName,
                    exchange: ExchangeName,
                    routingKey: RoutingKeyName);
            }
            else
            {
                // Without recreation the connection is aborted, so the next ConnectToRabbitMq
                // opens a new connection and channel.
                Connection.Abort();
            }
        }
    }
    
    private void RabbitMq_ConnectionShutdown(object? sender, ShutdownEventArgs e)
    {
        _logger.LogInformation(
            "The connection shutdown has been raised. Cause:{0}, Initiator:{1}, ReplyCode:{2}, ReplyText:{3}", 
            e.Cause, 
            e.Initiator, 
            e.ReplyCode, 
            e.ReplyText);
    }

    private void RabbitMq_ConnectionBlocked(object? sender, ConnectionBlockedEventArgs e)
    {
        _logger.LogInformation(
            "The connection has been blocked due to a reason:{0}", 
            e.Reason);
    }
    
    private void RabbitMq_ConnectionUnblocked(object? sender, EventArgs e)
    {
        _logger.LogInformation("The connection has been unblocked");
    }

    /// <summary>
    /// The channel is closed before its connection. Any failure is logged rather than thrown, so
    /// Dispose never throws from here.
    /// </summary>
    public virtual void Dispose()
    {
        try
        {
            CloseChannel();
            CloseConnection();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Cannot dispose RabbitMQ channel or connection");
        }
    }

    private void CloseConnection()
    {
        if (Connection == null)
            return;
        
        // Handlers are detached before closing, so this client's shutdown handler does not log its
        // own close.
        Connection.ConnectionShutdown -= RabbitMq_ConnectionShutdown;
        Connection.ConnectionBlocked -= RabbitMq_ConnectionBlocked;
        Connection.ConnectionUnblocked -= RabbitMq_ConnectionUnblocked;
            
        Connection.Close();
        Connection.Dispose();
            
        Connection = null;
    }

    private void CloseChannel()
    {
        if (Channel == null)
            return;
        
        Channel.Close();
        Channel.Dispose();
            
        Channel = null;
    }
}
