namespace Talmemex;

/// <summary>What the strip is currently showing.</summary>
/// <remarks>An abstract record rather than an enum so each mode can carry its own rows, and so adding one later doesn’t mean
/// rewriting every switch that decides how Up and Enter behave.</remarks>
abstract record Pick;

/// <summary>Viewing a book: the formats the current one ships in.</summary>
sealed record FormatPick(int Index) : Pick;

/// <summary>Picking among the tools.</summary>
sealed record ToolPick(int Index) : Pick;
