using MrezhovaKarta.Core;

namespace MrezhovaKarta.App;

/// <summary>Varování ve struktuře pro binding.</summary>
public sealed record WarningItem(string Text, bool Severe);
