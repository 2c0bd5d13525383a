// Builds a user-settings message of the Renvito library with nested and repeated fields,
// writes it to bytes, parses the bytes back and prints the result.
using Google.Protobuf;
using Renvito.UserSettings;

var settings = new UserSettings
{
    ActivityStatus = "Playing",
    FavouriteGames = new FavouriteGames(),
    LastPlayedGames = new PlayedGames(),
    GameLibrary = new GameLibrary
    {
        Style = GameLibraryStyle.GameLibraryStyle_List,
        ShowFavoriteGames = true,
    },
};
settings.FavouriteGames.Games.Add(new FavouriteGame { ProductId = 635 });
settings.FavouriteGames.Games.Add(new FavouriteGame { ProductId = 4311 });
settings.LastPlayedGames.Games.Add(new PlayedGame { ProductId = 635, Timestamp = 1_700_000_000, PlayTime = 5400 });

byte[] bytes = settings.ToByteArray();
UserSettings parsed = UserSettings.Parser.ParseFrom(bytes);

Console.WriteLine($"{bytes.Length} bytes, equal after parsing: {parsed.Equals(settings)}");
Console.WriteLine(parsed);
