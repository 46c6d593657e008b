using MrezhovaKarta.Core.Models;

namespace MrezhovaKarta.App;

/// <summary>Ред от събитията (прегледът и историята в картата на устройството); At — кога, за подредбата на историята.</summary>
public sealed record EventRow(string Time, string Text, EventKind Kind, DateTime At = default);
