/*
 * Reads messages of type TValue from a RabbitMQ queue and passes each one to MediatR. Consume
 * stores the queue, exchange, key and stopping token, connects through the base class, checks the
 * channel and QoS settings, attaches the async handlers, sets prefetch and starts delivery. Each
 * delivery is deserialized from JSON bytes inside a new DI scope, then published as a notification
 * or sent as a request, and is acked by hand unless AutoAck is set. A shutdown with certain reply
 * codes disposes the consumer and calls Consume again with the stored values.
 */
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.Exceptions;
using Sellerix.MB.RabbitMq.Base;
using Sellerix.MB.RabbitMq.Interfaces;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sellerix.MB.RabbitMq.Consumer;

// Auto Acknowledgment : The consumer automatically acknowledges the message as soon as it is delivered to it. In other words, the acknowledgment is sent to the broker as soon as the message is received. This is a simple mode of operation, where there is no need for explicit acknowledgment handling. However, if the consumer is not able to process the message due to some reason, the message may be lost, as there is no mechanism to requeue or redeliver it.
/// <summary>
/// https://www.rabbitmq.com/dotnet-api-guide.html#consuming-async
/// https://www.rabbitmq.com/dotnet-api-guide.html#new-async-consumer
/// </summary>
public class RabbitMqConsumer<TValue> : RabbitMqClientBase, IRabbitMqConsumer<TValue>
     where TValue : class
{
    private readonly ILogger<RabbitMqConsumer<TValue>> _logger;
    private readonly IRabbitMqSerialization<TValue> _serializer;

    /// <summary>
    /// Set by Consume and reused by every delivery and by the restart in OnEventShutdown; once it
    /// is cancelled, the next delivery cancels the consumer instead of being processed.
    /// </summary>
    private CancellationToken _stoppingToken;
    /// <summary>
    /// Null until Consume runs and again after Dispose; OnEventReceived relies on it being set.
    /// </summary>
    private AsyncEventingBasicConsumer? _asyncConsumer;

    /// <summary>
    /// The consumer is a singleton, so IMediator and its handlers are resolved per message from a
    /// new scope rather than injected once.
    /// </summary>
    private readonly IServiceScopeFactory _serviceScopeFactory;

    public override string QueueName { get; set; }
    public override string RoutingKeyName { get;  set; }

    public override string ExchangeName { get; set; }
    /// <summary>
    /// With AutoAck false, a message is acked only after its handler finishes; PrefetchCount 1 lets
    /// the broker hold back further messages until that ack.
    /// </summary>
    public virtual bool AutoAck { get;  set; } = false;
    public virtual ushort PrefetchCount { get;  set; } = 1;
    public virtual uint PrefetchSize { get;  set; } = 0;
    public virtual bool PrefetchGlobal { get;  set; } = false;

    /// <summary>
    /// One instance per consumer, thrown by Consume when AutoAck is true and PrefetchCount is above
    /// 0; because PrefetchCount defaults to 1, turning on AutoAck also needs PrefetchCount set to
    /// 0.
    /// </summary>
    protected ArgumentException QoSException = new ArgumentException("The PrefetchCount doesn't have any effect when AutoAck is set to true. Please set PrefetchCount to 0 or AutoAck to false.");

    public RabbitMqConsumer(IServiceScopeFactory serviceScopeFactory, ConnectionFactory connectionFactory, IRabbitMqSerialization<TValue> serializer, ILogger<RabbitMqConsumer<TValue>> consumerLogger, ILogger<RabbitMqClientBase> logger) : base(connectionFactory, logger)
    {
        _serviceScopeFactory = serviceScopeFactory;
        _serializer = serializer;
        _logger = consumerLogger;
    }



    /// <summary>
    /// Exceptions from connecting, checking or subscribing are logged and not rethrown, so the
    /// caller sees a normal return.
    /// </summary>
    public virtual void Consume(string queueName, string? bindingKey, string exchangeName, CancellationToken stoppingToken = default )
    {
        try
        {
            QueueName = queueName;
           
            ExchangeName = exchangeName;
            // A null or blank bindingKey keeps the current RoutingKeyName, so a call that passes
            // no key keeps the key already stored.
            if (!string.IsNullOrWhiteSpace(bindingKey)) RoutingKeyName = bindingKey;

            _stoppingToken = stoppingToken;

            // The base class opens the connection and channel; the check below turns a missing or
            // closed channel into the base ChannelException.
            ConnectToRabbitMq();

            if (Channel is null || Channel.IsClosed)
            {
                throw ChannelException;
            }

            // The PrefetchCount doesn't have any effect when AutoAck is set to true. If PrefetchCount has a value greater than 0, it will throw an exception.
            if ( AutoAck && PrefetchCount > 0)
            {
                throw QoSException;
            }

            // create async consumer
            _asyncConsumer = new AsyncEventingBasicConsumer(Channel);

            // set callback events
            _asyncConsumer.Received += OnEventReceived;

            _asyncConsumer.Registered += OnEventRegistered;

            _asyncConsumer.Shutdown += OnEventShutdown;

            _asyncConsumer.Unregistered += OnEventUnregistered;

            _asyncConsumer.ConsumerCancelled += OnEventConsumerCancelled;


            // Prefetch count configuration.
            Channel.BasicQos(PrefetchSize, PrefetchCount, PrefetchGlobal);

            // Handlers are attached before this call so that no delivery can arrive without
            // OnEventReceived in place.
            Channel.BasicConsume(queue: QueueName, 
                autoAck: AutoAck, 
                consumer: _asyncConsumer);
            

        }
        catch (BrokerUnreachableException ex)
        {
            _logger.LogError(ex, $"Broker for {QueueName} queue and uri {ConnectionFactory.Endpoint} is unreachable");
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Error while consuming message for {QueueName} queue and type {typeof(TValue).Name}");
        }
    }

    /// <summary>
    /// Runs once per delivery. If the body deserializes to an INotification it goes to every
    /// handler through Publish, and if it is an IBaseRequest it goes to its one handler through
    /// Send; any other value runs no handler but is still acked.
    /// </summary>
    protected virtual async Task OnEventReceived(object sender, BasicDeliverEventArgs @event)
    {
        try
        {
            // After cancellation the consumer's OnCancel is called with its current tags and the
            // method returns without acking this delivery.
            if (_stoppingToken.IsCancellationRequested)
            {
                await _asyncConsumer!.OnCancel(_asyncConsumer.ConsumerTags.ToArray());
                return;
            }

            // create scope
            using var scope = _serviceScopeFactory.CreateScope();

            // The mediator and its handlers come from the per-message scope, which is disposed
            // when this method returns.
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

            var eventMessage = _serializer.Deserialize<TValue>(@event.Body.ToArray());


            if (eventMessage is INotification notification)
                await mediator.Publish(notification, _stoppingToken);

            else if (eventMessage is IBaseRequest request)
                await mediator.Send(request, _stoppingToken);

            // Acks only this delivery tag (multiple: false) after the handler completes; a failing
            // handler skips this line because of the rethrow below.
            if (!AutoAck) Channel!.BasicAck(@event.DeliveryTag, false);

        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Error while retrieving message for {QueueName} and type {typeof(TValue).Name}.");
            // Rethrown after logging so the failure reaches the caller of this handler; no ack has
            // been sent for the message.
            throw;
        }
    }
    /// <summary>
    /// Restarts the consumer only when it is no longer running and the shutdown reply code is
    /// ResourceLocked or PreconditionFailed; other shutdowns are only logged.
    /// </summary>
    protected virtual async Task OnEventShutdown(object sender, ShutdownEventArgs @event)
    {
        _logger.LogInformation("Consumer Shutdown has been raised: {0} for {1} queue and type {2}", @event.ToString(), QueueName, typeof(TValue).Name);

        // Go and revive the consumer: https://groups.google.com/g/rabbitmq-users/c/K90BDUIAk8I/m/9NsA-04bBQAJ
        if (_asyncConsumer != null && !_asyncConsumer.IsRunning &&
            _asyncConsumer.ShutdownReason is not null &&
            (_asyncConsumer.ShutdownReason.ReplyCode == RabbitMQ.Client.Constants.ResourceLocked ||
            _asyncConsumer.ShutdownReason.ReplyCode == RabbitMQ.Client.Constants.PreconditionFailed))
        {
            // Dispose detaches the handlers and runs the base cleanup, then Consume reconnects and
            // builds a new AsyncEventingBasicConsumer with the stored queue, key, exchange and
            // token.
            if (Channel is not null) this.Dispose();

            this.Consume(QueueName, RoutingKeyName, ExchangeName, _stoppingToken);
            await Task.CompletedTask;
        }
    }

    /// <summary>
    /// This handler and the Unregistered and ConsumerCancelled handlers below only log the consumer
    /// tags and return a completed task.
    /// </summary>
    protected virtual async Task OnEventRegistered(object sender, ConsumerEventArgs @event)
    {
        _logger.LogInformation("Consumer Registered has been raised with tags: {0} for {1} queue and type {2}", string.Join(",", @event.ConsumerTags), QueueName, typeof(TValue).Name);
        await Task.CompletedTask;
    }
    protected virtual async Task OnEventUnregistered(object sender, ConsumerEventArgs @event)
    {
        _logger.LogInformation("Consumer Unregistered has been raised with tags: {0} for {1} queue and type {2}", string.Join(",", @event.ConsumerTags), QueueName, typeof(TValue).Name);
        await Task.CompletedTask;
    }
    protected virtual async Task OnEventConsumerCancelled(object sender, ConsumerEventArgs @event)
    {
        _logger.LogInformation("Consumer Cancelled has been raised with tags: {0} for {1} queue and type {2}", string.Join(",", @event.ConsumerTags), QueueName, typeof(TValue).Name);
        await Task.CompletedTask;
    }

    /// <summary>
    /// The handlers are removed before base.Dispose so the old consumer object no longer calls into
    /// this instance; setting the field to null makes a second Dispose skip this block.
    /// </summary>
    public override void Dispose()
    {
        if (_asyncConsumer != null)
        {
            _asyncConsumer.Received -= OnEventReceived;
            _asyncConsumer.Registered -= OnEventRegistered;
            _asyncConsumer.Shutdown -= OnEventShutdown;
            _asyncConsumer.Unregistered -= OnEventUnregistered;
            _asyncConsumer.ConsumerCancelled -= OnEventConsumerCancelled;
            _asyncConsumer = null;
        }

        base.Dispose();

    }

}
