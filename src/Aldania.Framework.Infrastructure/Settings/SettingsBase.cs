namespace Aldania.Framework.Infrastructure.Settings;

/// <summary>
/// Base of a settings object; its setting properties are read and written by editors through
/// reflection.
/// </summary>
public abstract class SettingsBase
{
}
