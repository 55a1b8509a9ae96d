/*
 * Bit flags, so one value can combine several clipboard formats.
 */
namespace Hermes.Contracts.DataTransfer;

[Flags]
public enum HermesDataFormats
{
    None = 0,
    Text = 1,
    Html = 2,
    Image = 4,
    Files = 8,
    Url = 16,
}
