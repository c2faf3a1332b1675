/*
 * A MediatR request, so the consumer passes it to mediator.Send.
 */
using MediatR;
using System;

namespace Sellerix.MB.RabbitMq.Messages;

public class ExampleMessage : IRequest
{
    public Guid Id { get; set; } = default;

    public string Message { get; set; } = default!;
}
