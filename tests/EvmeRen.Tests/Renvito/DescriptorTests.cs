using Google.Protobuf;
using Google.Protobuf.Reflection;
using Renvito.Friends;
using Renvito.UserSettings;
using Xunit;

namespace EvmeRen.Tests.Renvito;

public class DescriptorTests
{
    public static TheoryData<string> Files => new()
    {
        "Renvito.Channelservice.V1.NewChannelReflection", "Renvito.CloudsaveService.CloudsaveServiceReflection",
        "Renvito.Download.DownloadReflection", "Renvito.DownloadInstallState.DownloadInstallStateReflection",
        "Renvito.Friends.FriendsReflection", "Renvito.GameCatalogExtension.GameCatalogExtensionReflection",
        "Renvito.GameStarter.GameStarterReflection", "Renvito.InstallationBackup.InstallationBackupReflection",
        "Renvito.Overlay.OverlayReflection", "Renvito.Ownership.OwnershipReflection",
        "Renvito.OwnershipCache.OwnershipCacheReflection", "Renvito.Renvito.RenvitoReflection",
        "Renvito.RenvitoService.RenvitoServiceReflection", "Renvito.Settings.SettingsReflection",
        "Renvito.Statistics.StatisticsReflection", "Renvito.Store.StoreReflection",
        "Renvito.Uplaydll.RenvitoDllReflection", "Renvito.UserSettings.UserSettingsReflection",
        "Renvito.WegameService.WegameServiceReflection",
    };

    [Theory]
    [MemberData(nameof(Files))]
    public void EveryMessage_PointsBackAtItsOwnDescriptor(string reflection)
    {
        var type = typeof(Relationship).Assembly.GetType(reflection, throwOnError: true)!;
        var file = (FileDescriptor)type.GetProperty("Descriptor")!.GetValue(null)!;

        void Check(MessageDescriptor message)
        {
            var own = (MessageDescriptor)message.ClrType.GetProperty("Descriptor")!.GetValue(null)!;
            Assert.Same(message, own);
            foreach (var nested in message.NestedTypes) Check(nested);
        }
        Assert.NotEmpty(file.MessageTypes);
        foreach (var message in file.MessageTypes) Check(message);
    }

    [Fact]
    public void FindTypeByName_GivesAParserForTheMessage()
    {
        var descriptor = FriendsReflection.Descriptor.FindTypeByName<MessageDescriptor>("Relationship");

        Assert.Equal(typeof(Relationship), descriptor.ClrType);
        var bytes = new Relationship { Blacklisted = true, Relation = Relationship.Types.Relation.Friends }.ToByteArray();
        var parsed = (Relationship)descriptor.Parser.ParseFrom(bytes);
        Assert.Equal(Relationship.Types.Relation.Friends, parsed.Relation);
        Assert.Equal("relation", descriptor.FindFieldByNumber(Relationship.RelationFieldNumber).Name);
    }

    [Theory]
    [InlineData(new byte[] { 0x0A, 0x05, 0x08 })]          // length runs past the end
    [InlineData(new byte[] { 0x38, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF })] // varint too long
    [InlineData(new byte[] { 0x00 })]                      // field number 0
    public void MalformedBuffer_IsRejected(byte[] buffer)
    {
        Assert.Throws<InvalidProtocolBufferException>(() => UserSettings.Parser.ParseFrom(buffer));
    }
}
