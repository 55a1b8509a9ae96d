namespace Aldania.Framework.Infrastructure;

/// <summary>
/// Opens a link outside the app, with the handler the operating system has for it.
/// </summary>
public interface ILinkOpenService
{
    Task OpenLinkAsync(string url);
}
