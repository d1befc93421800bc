namespace CalraTor.Core.Workspace;

/// <summary>A PIN, as it is kept: the hash, and what is needed to re-derive it.</summary>
public sealed record PinHash(string Salt, string Hash, int Iterations);
