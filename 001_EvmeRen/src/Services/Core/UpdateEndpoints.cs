/*
 * Three fixed update addresses: the version file, the executable and the changelog.
 */
namespace EvmeRen.Services.Core
{
    public static class UpdateEndpoints
    {
        public const string VersionUrl = "https://updates.example/version.txt";
        public const string ExeUrl = "https://updates.example/EvmeRen.exe";
        public const string ChangelogUrl = "https://updates.example/changelog.txt";
    }
}
