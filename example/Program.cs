// The host's part: registers the library, runs the example consumer service and publishes each
// command-line argument through ExampleProducer.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Sellerix.MB.RabbitMq;
using Sellerix.MB.RabbitMq.Messages;
using Sellerix.MB.RabbitMq.Producer;
using Sellerix.MB.RabbitMq.Services;

// appsettings.json is read beside the program, wherever it is started from.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddRabbitMq(builder.Configuration);
builder.Services.AddSingleton<ExampleProducer>();
builder.Services.AddHostedService<RabbitExampleConsumerService>();

using var host = builder.Build();
await host.StartAsync();

var producer = host.Services.GetRequiredService<ExampleProducer>();
foreach (var text in args)
    producer.Publish(new ExampleMessage { Id = Guid.NewGuid(), Message = text });

await host.WaitForShutdownAsync();
