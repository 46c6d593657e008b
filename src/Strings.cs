/*
 * A single declaration of string constants, one per localized text key, grouped under one class so
 * callers reference keys by member rather than by literal.
 */
namespace MrezhovaKarta.App;

/// <summary>Ключовете от Lang/*.xaml, които MainWindow иска с nameof; стойността е самият ключ.</summary>
public static class Strings
{
    /// <summary>
    /// Each value comes from nameof, so renaming a constant also changes the key it names, and the
    /// new name must then match the resource entry.
    /// </summary>
    public const string AppTitle = nameof(AppTitle), Delete = nameof(Delete), DonateOther = nameof(DonateOther),
        HaNeedToken = nameof(HaNeedToken), HaOk = nameof(HaOk), ImportDone = nameof(ImportDone), ImportNothing = nameof(ImportNothing),
        InfraModule = nameof(InfraModule), InfraNeedLogin = nameof(InfraNeedLogin), InfraNoModule = nameof(InfraNoModule),
        InfraReading = nameof(InfraReading), InfraSnmpAuto = nameof(InfraSnmpAuto), MenuRename = nameof(MenuRename),
        NewProfile = nameof(NewProfile), NotifyNoChannel = nameof(NotifyNoChannel), NotifyTestOk = nameof(NotifyTestOk),
        NotifyTestText = nameof(NotifyTestText), NotifyTgTokenTip = nameof(NotifyTgTokenTip), RoleAp = nameof(RoleAp),
        RoleGateway = nameof(RoleGateway), RoleHypervisor = nameof(RoleHypervisor), RoleRouter = nameof(RoleRouter),
        RoleSwitch = nameof(RoleSwitch), RouterPassKeep = nameof(RouterPassKeep), Save = nameof(Save), Saved = nameof(Saved),
        SetAdapterAuto = nameof(SetAdapterAuto), WipeConfirm = nameof(WipeConfirm);
}
