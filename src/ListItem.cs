namespace MrezhovaKarta.App
{
    /// <summary>Стойност + етикет за падащи списъци.</summary>
    public sealed record ListItem<T>(T Value, string Text)
    {
        public override string ToString() { return Text; }
    }
}
