using Mono.Cecil;
using Mono.Cecil.Cil;

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

public sealed class GameCopyTests : IDisposable
{
    private static readonly string StandInGame = Path.Combine(AppContext.BaseDirectory, "Assembly-CSharp.dll");
    private static readonly string StandInClient = Path.Combine(AppContext.BaseDirectory, "RaftOnline.Client.dll");

    private readonly string root = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// A game folder shaped like an installation, holding the stand-in game assembly.
    /// </summary>
    private string GameFolder()
    {
        var game = Path.Combine(root, "game");
        var managed = Directory.CreateDirectory(Path.Combine(game, "Raft_Data", "Managed")).FullName;
        File.Copy(StandInGame, Path.Combine(managed, "Assembly-CSharp.dll"));
        return game;
    }

    private static void Prepare(string game, string copy) =>
        GameCopy.Prepare(game, copy, File.ReadAllBytes(StandInClient), out _);

    [Fact]
    public void PrepareRefusesAnUnsupportedBuildBeforeCreatingAnything()
    {
        var copy = Path.Combine(root, "copy", "game");

        var error = Assert.Throws<InvalidOperationException>(() => Prepare(GameFolder(), copy));

        Assert.Equal("Поддерживается Steam-сборка 22312909 с оригинальной Assembly-CSharp.dll.", error.Message);
        Assert.False(Directory.Exists(Path.Combine(root, "copy")));
        Assert.False(File.Exists(copy + ".lock"));
    }

    [Fact]
    public void PrepareRefusesOverlappingFoldersAndLinks()
    {
        var game = GameFolder();
        const string separate = "Выберите отдельную папку для копии Raft Online.";
        Assert.Equal(separate, Assert.Throws<ArgumentException>(() => Prepare(game, Path.Combine(game, "copy"))).Message);
        Assert.Equal(separate, Assert.Throws<ArgumentException>(() => Prepare(game, root)).Message);

        var link = Path.Combine(root, "link");
        Directory.CreateSymbolicLink(link, game);
        var error = Assert.Throws<InvalidOperationException>(() => Prepare(link, Path.Combine(root, "copy")));
        Assert.Equal("Путь ведёт через ссылку: " + link, error.Message);
    }

    private void InstallClient(byte[] payload) =>
        typeof(GameCopy).GetMethod("InstallClient", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null,
            [StandInGame, Path.Combine(root, "Assembly-CSharp.dll"), payload, Path.Combine(root, "RaftOnline.Client.dll")]);

    private static bool Calls(Instruction instruction, string method) =>
        instruction.OpCode == OpCodes.Call && ((MethodReference)instruction.Operand).Name == method;

    [Fact]
    public void InstallClientWritesTheClientAndAPatchedAssembly()
    {
        var payload = File.ReadAllBytes(StandInClient);

        InstallClient(payload);

        Assert.Equal(payload, File.ReadAllBytes(Path.Combine(root, "RaftOnline.Client.dll")));
        using var game = AssemblyDefinition.ReadAssembly(Path.Combine(root, "Assembly-CSharp.dll"));
        var network = game.MainModule.GetType("Raft_Network");
        var awake = network.Methods.Single(method => method.Name == "Awake").Body.Instructions;
        Assert.Equal("System.Void RaftOnline.Client.ClientBootstrap::Initialize()", ((MethodReference)awake[0].Operand).FullName);

        // ldarg.1; call RejectJoin; brfalse.s to the original body; ldc.i4 Fail_AllowNoFriends; ret.
        var join = network.Methods.Single(method => method.Name == "CanUserJoinMe").Body.Instructions;
        Assert.True(Calls(join[1], "RejectJoin"));
        Assert.Equal(OpCodes.Brfalse_S, join[2].OpCode);
        Assert.Same(join[5], join[2].Operand);
        Assert.Equal((int)InitiateResult.Fail_AllowNoFriends, join[3].Operand);
        Assert.Equal(OpCodes.Ret, join[4].OpCode);

        var pause = game.MainModule.GetType("PauseMenu").Methods.Single(method => method.Name == "Pause").Body.Instructions;
        Assert.Contains(pause, instruction => Calls(instruction, "SetPauseMenuTimeScale"));
        Assert.DoesNotContain(pause, instruction => Calls(instruction, "set_timeScale"));

        var autoSave = game.MainModule.GetType("SaveAndLoad").Methods.Single(method => method.Name == "HandleAutoSave").Body.Instructions;
        Assert.Contains(autoSave, instruction => Calls(instruction, "AllowAutoSave"));
        Assert.DoesNotContain(autoSave, instruction => instruction.OpCode == OpCodes.Ldsfld);
    }

    [Fact]
    public void InstallClientRefusesAPayloadThatIsNotTheClient()
    {
        var error = Assert.Throws<TargetInvocationException>(() => InstallClient(File.ReadAllBytes(StandInGame)));

        Assert.Equal("Ожидается собранный RaftOnline.Client.dll.", error.InnerException!.Message);
        Assert.Empty(Directory.EnumerateFileSystemEntries(root));
    }
}
