using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;
using Sellerix.MB.RabbitMq.Constants;
using Sellerix.MB.RabbitMq.Interfaces;
using Sellerix.MB.RabbitMq.Messages;
using Sellerix.MB.RabbitMq.Producer;
using Xunit;
using static Sellerix.MB.RabbitMq.Tests.Broker;

namespace Sellerix.MB.RabbitMq.Tests;

public class BranchTests
{
    [Fact]
    public async Task Auto_ack_with_a_prefetch_count_is_refused_before_consuming()
    {
        var sink = new LogSink();
        using var provider = Provider(sink);
        var consumer = provider.GetRequiredService<IRabbitMqConsumer<Note>>();
        consumer.AutoAck = true;
        var name = NewName();

        consumer.Consume(name, name, name);

        Assert.True(sink.Has("The PrefetchCount doesn't have any effect when AutoAck is set to true"));
        await Until(() => Queue(provider, name) == (0, 0), "a queue with no consumer");
    }

    [Fact]
    public async Task An_inequivalent_queue_is_recreated_only_when_asked()
    {
        var sink = new LogSink();
        using var provider = Provider(sink);
        var (recreated, kept) = (NewName(), NewName());
        using (var connection = provider.GetRequiredService<ConnectionFactory>().CreateConnection())
        using (var channel = connection.CreateModel())
            foreach (var name in new[] { recreated, kept })
                channel.QueueDeclare(name, durable: false, exclusive: false, autoDelete: false);

        var recreating = provider.GetRequiredService<IRabbitMqConsumer<Note>>();
        recreating.RecreateQueueWhenDeclareInterrupted = true;
        recreating.Consume(recreated, recreated, recreated);
        Assert.True(sink.Has("Recreate queue - " + recreated));
        await Until(() => Queue(provider, recreated) == (0, 1), "a consumer on the recreated queue");

        provider.GetRequiredService<IRabbitMqConsumer<Ask>>().Consume(kept, kept, kept);
        Assert.True(sink.Has($"Error while consuming message for {kept} queue and type Ask Channel was not properly initialized"));
        Assert.Equal((0u, 0u), Queue(provider, kept));
    }

    [Fact]
    public void An_unreachable_broker_is_logged_by_the_consumer_and_rethrown_by_the_producer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var sink = new LogSink();
        using var provider = Provider(sink, new() { ["RabbitMq:Port"] = port.ToString() });

        provider.GetRequiredService<IRabbitMqConsumer<ExampleMessage>>().Consume("q", "k", "e");
        Assert.True(sink.Has($"Broker for q queue and uri amqp://localhost:{port} is unreachable"));

        var producer = ActivatorUtilities.CreateInstance<ExampleProducer>(provider);
        Assert.Throws<BrokerUnreachableException>(() => producer.Publish(new ExampleMessage { Message = "m" }));
        Assert.True(sink.Has("Error while publishing"));
    }

    [Fact]
    public async Task A_headers_exchange_is_declared_and_published_to()
    {
        using var provider = Provider(new LogSink());
        var name = NewName();

        Producer<Note>(provider, name, RabbitMqConstants.ExchangeTypeHead).Publish(new Note { Text = "h" });

        await Until(() => Queue(provider, name) == (1, 0), "the message in the bound queue");
    }

    [Fact]
    public async Task Consumer_services_hand_their_settings_to_the_consumer_and_log_its_failure()
    {
        var sink = new LogSink();
        using var loggers = LoggerFactory.Create(logging => logging.AddProvider(sink));

        var consumer = new SpyConsumer();
        var service = new SellerixService(consumer, loggers.CreateLogger<Services.BaseConsumerService<Note>>());
        await service.StartAsync(default);
        await service.ExecuteTask!;
        Assert.Equal("new-queue new-key new-exchange True 7 0 True False True False True True True", consumer.Seen);
        Assert.True(sink.Has("500 ConsumeFailedOnQueue - new-queue, System.InvalidOperationException: consume failed"));

        var older = new SpyConsumer();
        var olderService = new OlderService(older, loggers.CreateLogger<global::MB.RabbitMq.Client.Services.BaseConsumerService<Note>>());
        await olderService.StartAsync(default);
        await olderService.ExecuteTask!;
        Assert.StartsWith("old-queue old-key old-exchange ", older.Seen);
        Assert.True(sink.Has("500 ConsumeFailedOnQueue - old-queue, System.InvalidOperationException: consume failed"));
    }

    /// <summary>
    /// Every setting differs from the consumer's default, so a setting that is not copied shows.
    /// </summary>
    class SellerixService(IRabbitMqConsumer<Note> consumer, ILogger<Services.BaseConsumerService<Note>> logger)
        : Services.BaseConsumerService<Note>(consumer, logger)
    {
        protected override string QueueName { get; set; } = "new-queue";
        protected override string BindingKey { get; set; } = "new-key";
        protected override string ExchangeName { get; set; } = "new-exchange";
        protected override bool AutoAck { get; set; } = true;
        protected override uint PrefetchSize { get; set; } = 7;
        protected override ushort PrefetchCount { get; set; } = 0;
        protected override bool PrefetchGlobal { get; set; } = true;
        public override bool ExchangeDurable { get; set; } = false;
        public override bool ExchangeAutoDelete { get; set; } = true;
        public override bool QueueDurable { get; set; } = false;
        public override bool QueueExclusive { get; set; } = true;
        public override bool QueueAutoDelete { get; set; } = true;
        public override bool RecreateQueueWhenDeclareInterrupted { get; set; } = true;
    }

    class OlderService(IRabbitMqConsumer<Note> consumer, ILogger<global::MB.RabbitMq.Client.Services.BaseConsumerService<Note>> logger)
        : global::MB.RabbitMq.Client.Services.BaseConsumerService<Note>(consumer, logger)
    {
        protected override string QueueName { get; set; } = "old-queue";
        protected override string BindingKey { get; set; } = "old-key";
        protected override string ExchangeName { get; set; } = "old-exchange";
    }

    class SpyConsumer : IRabbitMqConsumer<Note>
    {
        public bool AutoAck { get; set; }
        public uint PrefetchSize { get; set; }
        public ushort PrefetchCount { get; set; } = 1;
        public bool PrefetchGlobal { get; set; }
        public bool ExchangeDurable { get; set; } = true;
        public bool ExchangeAutoDelete { get; set; }
        public bool QueueDurable { get; set; } = true;
        public bool QueueExclusive { get; set; }
        public bool QueueAutoDelete { get; set; }
        public bool RecreateQueueWhenDeclareInterrupted { get; set; }
        public string? Seen;

        public void Consume(string queueName, string bindingKey, string exchangeName, CancellationToken stoppingToken = default)
        {
            Seen = $"{queueName} {bindingKey} {exchangeName} {AutoAck} {PrefetchSize} {PrefetchCount} {PrefetchGlobal} " +
                   $"{ExchangeDurable} {ExchangeAutoDelete} {QueueDurable} {QueueExclusive} {QueueAutoDelete} {RecreateQueueWhenDeclareInterrupted}";
            throw new InvalidOperationException("consume failed");
        }

        public void Dispose() { }
    }
}
