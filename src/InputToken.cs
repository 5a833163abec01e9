/*
 * One parsed input action, with its character for Char tokens.
 */
namespace EvvoVio.Core;

public readonly record struct InputToken(InputTokenKind Kind, char Char = '\0');
