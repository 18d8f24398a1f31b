/*
 * Plain holder of four strings describing one update, with no behaviour.
 */
namespace CalveTix.Launcher
{
    /// <summary>Angaben zu einem Update.</summary>
    internal class UpdateInfo
    {
        public string Version;
        public string Url;
        public string Sha256;
        public string Hinweis;
    }
}
