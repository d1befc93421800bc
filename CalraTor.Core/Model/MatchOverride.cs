/*
 * Abstract base record that holds only Comment; derived override records supply it through their
 * constructors.
 */
namespace CalraTor.Core.Model;

public abstract record MatchOverride(string Comment);
