namespace Aldania.Agents.Prompts;

/// <summary>Provides either a complete replacement prompt or no opinion (<c>null</c>).</summary>
public interface IPromptSource {
	/// <summary>
	/// A null result means this source has no opinion and the default prompt stays; a non-null
	/// result replaces the prompt completely.
	/// </summary>
	Task<string?> GetAsync(string promptId, CancellationToken ct = default);
}
