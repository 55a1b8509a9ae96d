/*
 * Bug severity levels, with explicit values rising from Low (0) to Critical (3).
 */
namespace Aldania.Platform.Sdk.Diagnostics.Models;

public enum BugSeverity
{
    Low = 0,
    Medium = 1,
    High = 2,
    Critical = 3
}
