using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform.Launching;

// Platform launcher contract. Each platform owns its own implementation.
public interface IPlatformLauncher
{
	// Hands the game's install request to the store client.
	Task<bool> TryInstallAsync(GameData game);


	// Hands the game's launch URI to the OS shell.
	Task<bool> TryLaunchAsync(GameData game);

	// Store page for the platform's launcher app, or null when there is none.
	string? BuildStoreFallbackUrl(GameData game);
	// Display name of the platform's launcher app.
	string LauncherName { get; }

	// Whether the launcher app is installed.
	bool IsLauncherInstalled();

	// Download page for the launcher app.
	string LauncherDownloadUrl { get; }
}
