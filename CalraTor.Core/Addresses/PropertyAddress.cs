namespace CalraTor.Core.Addresses;

/// <summary>
/// A property's address as the report printed it, and in the one form two reports can be
/// compared in: upper case, no punctuation, street types abbreviated, a unit written "3/12".
/// </summary>
public sealed record PropertyAddress(string Raw, string Normalised);
