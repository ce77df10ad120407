// Stand-in for the game's Assembly-CSharp.dll and the one engine member it uses (it is not the
// game): only the types and methods that GameCopy.InstallClient looks up, each name once per type,
// with plain bodies. Its digest is not the supported build's, so GameCopy.Prepare refuses it.
namespace UnityEngine
{
    public static class Time { public static float timeScale { get; set; } }
}

public enum InitiateResult { Success, Fail_AllowNoFriends }

public class Raft_Network
{
    private void Awake() { }
    public InitiateResult CanUserJoinMe(object user) => InitiateResult.Success;
    public void OnIncommingConnection(object connection) { }
}

public class ChatManager { public void SendChatMessage(object message) { } }
public class ChatMessagePanel { public void SetText(object text) { } }
public class ChatTextFieldController { public void SetChatMessagePanelsImage(object panel) { } }
public static class Helper { public static void DropItem(object item, object position, object direction, object parent) { } }
public class Block { public void Damage() { } }
public class BlockCreator { private void Update() { } }

public class Storage_Small
{
    public void Close() { }
    public void OnIsRayed() { }
    public void Open(object player) { }
}

public class Block_CookingStand
{
    public void OnCookingSlotChanged() { }
    public void IncrementFuel() { }
    public void CollectItem() { }
    public void InsertItem() { }
}

public class Hotbar { private void HandleHotbarSelection() { } }
public class AI_StateMachine { private void Update() { } }
public class Throwable_Object { public void Initialize(object thrower) { } }
public class MeleeWeapon { public void OnMeleeHit() { } }

public class PauseMenu
{
    public void Pause() => UnityEngine.Time.timeScale = 0;
    public void ShowDisconnectPopup() { }
    public void SaveGame() { }
    public void Button_YesExit() { }
}

public static class GeneralSettingsBox { public static bool AutoSave = true; }

public class SaveAndLoad
{
    private void HandleAutoSave()
    {
        if (GeneralSettingsBox.AutoSave)
        {
            SaveGame();
        }
    }

    private void SaveGame() { }
}

public class PersonController
{
    public bool HasRaftAsParent => false;
    public void SetCorrectGroundParent(object ground) { }
    public bool SwitchControllerType() => HasRaftAsParent;
    private void HandleSlopes() { }
    private void Update() { }
}

public class Network_Player { public void OnWorldShift() { } }
