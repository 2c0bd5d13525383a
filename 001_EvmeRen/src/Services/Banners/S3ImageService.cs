namespace EvmeRen.Services.Banners;

/// <summary>
/// Fetches banner images from the program's image host; registered at start-up.
/// </summary>
public sealed class S3ImageService
{
}
