/*
 * Holds fixed addresses as compile-time constants: direct installer and plugin downloads, their
 * matching web pages, a status endpoint, store and community pages, and two custom-scheme links
 * that pass a server address to an installed client.
 */
namespace CalveTix.Launcher;

/// <summary>
/// Quell-URLs.
/// </summary>
internal static class Quellen
{
    public const string FiveM = "https://runtime.fivem.net/client/FiveM.exe";
    public const string FiveMSeite = "https://fivem.net/";
    /// <summary>
    /// The release number appears twice, in the folder and the file name, so a version change must
    /// edit both.
    /// </summary>
    public const string TeamSpeak3 = "https://files.teamspeak-services.com/releases/client/3.6.2/TeamSpeak3-Client-win64-3.6.2.exe";
    public const string TeamSpeakSeite = "https://www.teamspeak.com/de/downloads/";
    /// <summary>
    /// The plugin version sits in the file name.
    /// </summary>
    public const string SaltyChat = "https://rp-server.example/downloads/SaltyChat_4.1.0.ts3_plugin";

    public const string Status = "https://shop.rp-server.example/shop/api/status";

    public const string Steam = "https://store.steampowered.com/app/271590/";
    public const string Epic = "https://store.epicgames.com/de/p/grand-theft-auto-v";
    public const string Rockstar = "https://www.rockstargames.com/de/gta-v";

    public const string Discord = "https://discord.gg/rpserver";
    public const string Ucp = "https://ucp.rp-server.example";
    public const string Regelwerk = "https://rp-server.example/regelwerk/";
    public const string Installation = "https://rp-server.example/installation/";

    /// <summary>
    /// Custom schemes are opened by whichever application the operating system has registered for
    /// them, not by a browser.
    /// </summary>
    public const string Ts3Verbinden = "ts3server://ts.rp-server.example";
    public const string FiveMVerbinden = "fivem://connect/rp-server.example";
}
