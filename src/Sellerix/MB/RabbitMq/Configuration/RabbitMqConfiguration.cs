using RabbitMQ.Client;
using Sellerix.Configuration.Interfaces;
using System.ComponentModel.DataAnnotations;

namespace Sellerix.MB.RabbitMq.Configuration;

public class RabbitMqConfiguration : IConfigurationModel
{

    public const string SectionKey = "RabbitMq";

    // this code defines a public property called SectionName that returns a constant value called SectionKey.
    public string SectionName => SectionKey;

     
    /// <summary>
    /// Only checked by validation that honours data annotations; when set, the registration builds
    /// the connection from it and ignores the host, port, virtual host and credential properties.
    /// </summary>
    [Required]
    public string? Uri { get; set; } = default;

    public string? HostName { get; set; } = "localhost";

    /// <summary>
    /// Used only when Uri is empty.
    /// </summary>
    public int Port { get; set; } = AmqpTcpEndpoint.DefaultAmqpSslPort;

    public string? VirtualHost { get; set; } = "/";

    public string? UserName { get; set; } = "guest";

    public string? Password { get; set; } = "guest";

    /// <summary>
    /// If AutomaticRecoveryEnabled is set to true, then the connection will automatically attempt to recover the connection from transient network failures.
    /// </summary>
    public bool AutomaticRecoveryEnabled { get; set; } = true;

}
