namespace Sellerix.Configuration.Interfaces;

/// <summary>
/// A settings class bound from the configuration section it names.
/// </summary>
public interface IConfigurationModel
{
    string SectionName { get; }
}
