/*
 * Runs a queue consumer as a hosted background service. Subclasses supply the queue, exchange and
 * binding key, and overridable properties carry the exchange, queue and prefetch settings. When
 * the host starts, ExecuteAsync copies every setting onto the injected consumer and only then
 * calls Consume. Failures are logged, not rethrown, and disposal releases the consumer.
 */
using Sellerix.MB.RabbitMq.Interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Sellerix.MB.RabbitMq.Services;

public abstract class BaseConsumerService<TValue> : BackgroundService where TValue : class
{
    private readonly ILogger<BaseConsumerService<TValue>> _logConsumerLogger;
    private readonly IRabbitMqConsumer<TValue> _consumer;
    private bool _disposed;

    protected BaseConsumerService(IRabbitMqConsumer<TValue> consumer,
        ILogger<BaseConsumerService<TValue>> logConsumerLogger)
    {
        _consumer = consumer;
        _logConsumerLogger = logConsumerLogger;
    }

    /// <summary>
    /// Subclasses must supply these three names; they are passed to Consume in the order queue,
    /// binding key, exchange.
    /// </summary>
    protected abstract string QueueName { get; set; }
    protected abstract string BindingKey { get; set; }
    protected abstract string ExchangeName { get; set; }
    protected virtual bool AutoAck { get; set; }
    public virtual bool ExchangeDurable { get; set; } = true;
    public virtual bool ExchangeAutoDelete { get; set; } = false;
    public virtual bool QueueDurable { get; set; } = true;
    public virtual bool QueueExclusive { get; set; } = false;
    public virtual bool QueueAutoDelete { get; set; } = false;
    /// <summary>
    /// Prefetch defaults to count 1, size 0 and non-global scope; like the other settings, these
    /// are read only once, when ExecuteAsync runs.
    /// </summary>
    protected virtual ushort PrefetchCount { get; set; } = 1;
    protected virtual uint PrefetchSize { get; set; } = 0;
    protected virtual bool PrefetchGlobal { get; set; } = false;
    public virtual bool RecreateQueueWhenDeclareInterrupted { get; set; } = false;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken = default)
    {
        try
        {
            // Every setting is copied before Consume, so the consumer sees the final values when
            // it starts.
            _consumer.AutoAck = AutoAck;
            _consumer.PrefetchSize = PrefetchSize;
            _consumer.PrefetchCount = PrefetchCount;
            _consumer.PrefetchGlobal = PrefetchGlobal;
            _consumer.ExchangeDurable = ExchangeDurable;
            _consumer.ExchangeAutoDelete = ExchangeAutoDelete;
            _consumer.QueueDurable = QueueDurable;
            _consumer.QueueExclusive = QueueExclusive;
            _consumer.QueueAutoDelete = QueueAutoDelete;
            _consumer.RecreateQueueWhenDeclareInterrupted = RecreateQueueWhenDeclareInterrupted;
            _consumer.Consume(QueueName, BindingKey, ExchangeName, stoppingToken);
        }
        catch (Exception e)
        {
            // After logging with code 500, the queue name and the exception, the error is
            // swallowed, so ExecuteAsync completes normally and the host keeps running.
            _logConsumerLogger.LogError("{0} ConsumeFailedOnQueue - {1}, {2}", 500, QueueName, e);
        }

        await Task.CompletedTask;
    }

    public override void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // The flag makes repeated calls do nothing.
        if (_disposed)
            return;

        if (disposing)
        {
            if (_consumer != null)
            {
                _consumer.Dispose();
                base.Dispose();
            }
        }

        _disposed = true;
    }

    ~BaseConsumerService()
    {
        // From the finalizer only the disposed flag is set; the consumer is not touched.
        Dispose(false);
    }
}
