using MrezhovaKarta.Core;

namespace MrezhovaKarta.App;

/// <summary>Řádek stavu routerů: jméno, host, druh, stav, ok (zjištěno).</summary>
public sealed record RouterRow(string Name, string Host, string Kind, string State, bool Ok);
