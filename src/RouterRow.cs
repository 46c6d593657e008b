/*
 * Status row built from a RouterConfig. The state shows the last error, else the last success
 * time, else an ellipsis. Ok needs a success and no error.
 */
using MrezhovaKarta.Core;
using MrezhovaKarta.Core.Models;

namespace MrezhovaKarta.App;

/// <summary>Řádek stavu routerů: jméno, host, druh, stav, ok (zjištěno).</summary>
public sealed record RouterRow(string Name, string Host, string Kind, string State, bool Ok)
{
    public RouterRow(RouterConfig r) : this(r.DisplayName ?? r.Host, r.Host, r.Kind.ToString(),
        r.LastError ?? (r.LastOk is { } ok ? $"OK {ok.ToLocalTime():dd.MM HH:mm}" : "…"), r.LastError is null && r.LastOk is not null) { }
}
