// Stand-in for the client add-on (it is not the add-on): the entry point and every hook that
// GameCopy.InstallClient injects calls to, in the shape its IL needs, with plain bodies. Hooks that
// return bool answer false, so the game's own code runs.
namespace RaftOnline.Client;

public static class ClientBootstrap
{
    public static void Initialize() { }
    public static bool RejectJoin(object user) => false;
    public static bool ChatCommand(object message) => false;
    public static void FormatChat(object panel) { }
    public static bool ChatAvatar(object panel) => false;
    public static bool RejectPlayer(object connection) => false;
    public static bool ShareResource(object item) => false;
    public static bool ProtectRaft() => false;
    public static bool BlockBuild() => false;
    public static void DeckChanged() { }
    public static bool Talking() => false;
    public static bool ServerAnimal(object animal) => false;
    public static bool CheckStorage(object storage) => false;
    public static void Opened(object storage, object player) { }
    public static void Launched(object thrown, object thrower) { }
    public static void Melee(object weapon) { }
    public static void SetPauseMenuTimeScale(float scale) { }
    public static void HideWorldSaveButtons(object menu) { }
    public static bool BlockManualSave(object menu) => false;
    public static bool ExitManagedWorld(object menu) => false;
    public static bool AllowAutoSave() => false;
    public static bool SetDiagnosticDeckSupport(object person, object ground) => false;
    public static bool HasRaftSupportForSwimming(object person) => false;
    public static bool HasDiagnosticDeckContact(object person) => false;
    public static void UpdateDiagnosticPassenger(object person) { }
    public static bool MovesWithDiagnosticDeck(object player) => false;
}
