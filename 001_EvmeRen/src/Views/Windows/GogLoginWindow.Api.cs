using System.Text.Json.Serialization;

namespace EvmeRen.Views.Windows
{
    /// <summary>The GOG API shapes the sign-in window reads: a product's details and a play session.</summary>
    public partial class GogLoginWindow
    {
        private sealed class GogProduct
        {
            [JsonPropertyName("id")] public long id { get; set; }
            [JsonPropertyName("title")] public string? title { get; set; }
            [JsonPropertyName("release_date")] public string? release_date { get; set; }
            [JsonPropertyName("images")] public GogProductImages? images { get; set; }
            [JsonPropertyName("description")] public GogProductDescription? description { get; set; }
        }

        private sealed class GogProductImages
        {
            [JsonPropertyName("logo")] public string? logo { get; set; }
        }

        private sealed class GogProductDescription
        {
            [JsonPropertyName("full")] public string? full { get; set; }
        }

        private sealed class GogPlaytimeSession
        {
            [JsonPropertyName("time")] public int? time { get; set; }
        }
    }
}
