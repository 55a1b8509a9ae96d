/*
 * Holds an ordered list of models to try and refuses to exist without at least one. Of builds a
 * chain directly from its arguments.
 */
namespace Aldania.Agents.Models;

using System.Collections.Immutable;
using ChatClients;
using OneShot;

/// <summary>
/// An ordered list of models to try.
/// </summary>
public sealed record AgentModelChain
{
    public IReadOnlyList<AgentModel> Models { get; }

    public AgentModelChain(IReadOnlyList<AgentModel> models)
    {
        ArgumentNullException.ThrowIfNull(models);
        if (models.Count is 0)
        {
            throw new ArgumentException("A model chain needs at least one model.", nameof(models));
        }

        Models = models;
    }

    /// <summary>
    /// Calling Of with no arguments passes an empty array, so the constructor throws.
    /// </summary>
    public static AgentModelChain Of(params AgentModel[] models) => new(models);
}
