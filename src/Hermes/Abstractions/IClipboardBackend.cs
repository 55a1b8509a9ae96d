/*
 * A platform clipboard contract. Read takes format flags and custom MIME types and returns a
 * HermesDataPackage, and Write takes one. Changed is raised while monitoring.
 */
using Hermes.Contracts.DataTransfer;

namespace Hermes.Abstractions;

/// <summary>A platform clipboard.</summary>
public interface IClipboardBackend
{
    bool IsSupported { get; }
    string? UnsupportedReason { get; }
    /// <summary>Raised after the clipboard changes, while monitoring.</summary>
    event Action? Changed;
    HermesDataFormats GetFormats();
    bool HasCustom(string mimeType);
    HermesDataPackage Read(HermesDataFormats formats, IReadOnlyList<string> customTypes);
    void Write(HermesDataPackage package);
    void Clear();
    void StartMonitoring();
    void StopMonitoring();
}
