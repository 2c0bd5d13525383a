namespace EvmeRen.Models
{
    /// <summary>
    /// An installed Valdemex game found locally.
    /// </summary>
    public sealed class ValdemexInstalledGame
    {
        public string RenvitoId { get; set; } = "";
        public string InstallDir { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string PrimaryExePath { get; set; } = "";
    }

    /// <summary>
    /// An owned Valdemex game; the install fields are empty while IsInstalled is false.
    /// </summary>
    public sealed class ValdemexOwnedGame
    {
        public string RenvitoId { get; set; } = "";
        public string Name { get; set; } = "";
        public string SpaceId { get; set; } = "";
        public bool IsInstalled { get; set; } = false;
        public string InstallDir { get; set; } = "";
        public string PrimaryExePath { get; set; } = "";
    }
}
