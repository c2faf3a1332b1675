using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using Sellerix.MB.RabbitMq.Constants;
using Sellerix.MB.RabbitMq.Interfaces;
using Sellerix.MB.RabbitMq.Messages;
using Sellerix.MB.RabbitMq.Producer;
using Sellerix.MB.RabbitMq.Services;
using Xunit;
using static Sellerix.MB.RabbitMq.Tests.Broker;

namespace Sellerix.MB.RabbitMq.Tests;

public class JobTests
{
    [Fact]
    public void Register_builds_the_connection_factory_from_the_section()
    {
        var fromUri = Provider(new LogSink(), new()
        {
            ["RabbitMq:Uri"] = "amqp://uriuser:uripass@urihost:5999/urivhost",
            ["RabbitMq:HostName"] = "ignored",
            ["RabbitMq:Port"] = "1234",
        }).GetRequiredService<ConnectionFactory>();
        Assert.Equal(("urihost", 5999, "urivhost", "uriuser"), (fromUri.HostName, fromUri.Port, fromUri.VirtualHost, fromUri.UserName));

        var fromFields = Provider(new LogSink(), new()
        {
            ["RabbitMq:HostName"] = "fieldhost", ["RabbitMq:Port"] = "5673", ["RabbitMq:VirtualHost"] = "fieldvhost",
            ["RabbitMq:UserName"] = "fielduser", ["RabbitMq:Password"] = "fieldpass", ["RabbitMq:AutomaticRecoveryEnabled"] = "false",
        }).GetRequiredService<ConnectionFactory>();
        Assert.Equal(("fieldhost", 5673, "fieldvhost", "fielduser", "fieldpass"),
            (fromFields.HostName, fromFields.Port, fromFields.VirtualHost, fromFields.UserName, fromFields.Password));
        Assert.True(fromFields.DispatchConsumersAsync);
        Assert.False(fromFields.AutomaticRecoveryEnabled);

        var overridden = Provider(new LogSink(), connectionOptions: factory =>
        {
            factory.DispatchConsumersAsync = false;
            factory.AutomaticRecoveryEnabled = false;
        }).GetRequiredService<ConnectionFactory>();
        Assert.False(overridden.DispatchConsumersAsync);
        Assert.False(overridden.AutomaticRecoveryEnabled);
    }

    [Fact]
    public async Task Example_producer_reaches_the_example_handler_through_the_hosted_consumer_service()
    {
        var sink = new LogSink();
        var builder = Host.CreateApplicationBuilder();
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?> { ["RabbitMq:Port"] = "5672" });
        builder.Logging.AddProvider(sink);
        builder.Services.AddRabbitMq(builder.Configuration);
        builder.Services.AddSingleton<ExampleProducer>();
        builder.Services.AddHostedService<RabbitExampleConsumerService>();
        using var host = builder.Build();
        await host.StartAsync();

        var texts = new[] { NewName(), NewName() };
        foreach (var text in texts)
            host.Services.GetRequiredService<ExampleProducer>().Publish(new ExampleMessage { Id = Guid.NewGuid(), Message = text });

        foreach (var text in texts)
            await Until(() => sink.Has($"---- Received message: {text} ----"), text);
        await host.StopAsync();
    }

    [Fact]
    public async Task Consumer_dispatches_notifications_to_all_handlers_and_acknowledges_only_after_dispatch()
    {
        var sink = new LogSink();
        using var provider = Provider(sink);
        var hits = provider.GetRequiredService<Hits>();

        var notes = NewName();
        Producer<Note>(provider, notes, RabbitMqConstants.ExchangeTypeDirect).Publish(new Note { Text = "n" });
        provider.GetRequiredService<IRabbitMqConsumer<Note>>().Consume(notes, notes, notes);
        await Until(() => hits.Contains("first n") && hits.Contains("second n"), "both notification handlers");

        // With a prefetch of one, the failing request is delivered only once the first is acknowledged.
        var asks = NewName();
        var producer = Producer<Ask>(provider, asks, RabbitMqConstants.ExchangeTypeDirect);
        producer.Publish(new Ask { Text = "ok" });
        producer.Publish(new Ask { Text = "bad", Fail = true });
        var consumer = provider.GetRequiredService<IRabbitMqConsumer<Ask>>();
        consumer.Consume(asks, asks, asks);
        await Until(() => sink.Has("Error while retrieving message for " + asks), "the handler's failure");
        Assert.Contains("ask ok", hits);

        consumer.Dispose();
        await Until(() => Queue(provider, asks) == (1, 0), "the failed message back in the queue");
    }

    [Fact]
    public void Serialization_writes_camel_case_without_nulls_and_reads_any_case()
    {
        var serializer = Provider(new LogSink()).GetRequiredService<IRabbitMqSerialization<Payload>>();

        var json = Encoding.UTF8.GetString(serializer.Serialize(new Payload { FirstName = "Ann", Kind = Kind.BigOne }));
        Assert.Equal("{\"firstName\":\"Ann\",\"kind\":\"bigOne\"}", json);

        var read = serializer.Deserialize<Payload>(Encoding.UTF8.GetBytes("{\"FIRSTNAME\":\"Bob\",\"Kind\":\"bigOne\"}"));
        Assert.Equal(("Bob", Kind.BigOne), (read.FirstName, read.Kind));
    }

    public enum Kind { None, BigOne }

    public class Payload
    {
        public string? FirstName { get; set; }
        public string? Missing { get; set; }
        public Kind Kind { get; set; }
    }
}
