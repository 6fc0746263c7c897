using System;

namespace SharedLibrary;

/// <summary>
/// Typen und Versionsgrenzen der ferngesteuerten Maus- und Tastatureingaben.
/// </summary>
public static class RemoteKeyProtocol
{
    public const string TypMaus = "Mouse";
    public const string TypTastatur = "Keyboard";
    public const string TypSteuerung = "Control";

    /// <summary>
    /// Löst sämtliche gehaltenen Eingaben.
    /// </summary>
    public const string AllesLoslassen = "ReleaseAll";

    /// <summary>
    /// Lebenszeichen im Eingabekanal.
    /// </summary>
    public const string Lebenszeichen = "Hold";

    /// <summary>
    /// Ab dieser Client-Version werden echte Modifikatoren unterstützt.
    /// </summary>
    public const string EchteModifikatorenAb = "1.6.4.0";

    public static bool KenntEchteModifikatoren(string clientVersion)
    {
        return Version.TryParse(clientVersion, out Version? geschickt)
            && Version.TryParse(EchteModifikatorenAb, out Version? noetig)
            && geschickt >= noetig;
    }
}
