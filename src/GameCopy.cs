/*
 * Copies a supported installation of the game into a separate working folder, then rewrites the
 * copy's main game assembly with Mono.Cecil so that it calls into a client add-on. Prepare
 * normalizes both paths and rejects any reparse point along them. It verifies the installed
 * assembly's SHA-256 against a fixed digest, then copies the game files once, guarded by a lock
 * file and two marker files. On every successful call it passes the untouched source assembly to
 * InstallClient. InstallClient injects calls to ClientBootstrap methods into many game methods and
 * writes the client DLL and the patched assembly into the copy through Replace.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

internal static class GameCopy
{
    private const string Build = "22312909";
    internal const string WorkingCopyName = "raft-client-" + Build;
    /// <summary>
    /// Compared with plain string equality against Convert.ToHexString output, which is uppercase,
    /// so this digest must stay uppercase.
    /// </summary>
    private const string OriginalHash = "0A6F0527856A9CE538D8D4217358B467C58FDCFAD95E0EBEBF9588C48F24F72E";
    private const string GameAssembly = "Assembly-CSharp.dll";
    private const string ClientAssembly = "RaftOnline.Client.dll";

    /// <summary>
    /// Only these files and the folders below reach the copy; anything else in the installation
    /// stays behind.
    /// </summary>
    private static readonly string[] GameFiles = ["Raft.exe", "UnityPlayer.dll", "UnityCrashHandler64.exe", "steam_appid.txt"];
    private static readonly string[] GameFolders = ["Raft_Data", "MonoBleedingEdge"];

    public static void Prepare(string sourcePath, string targetPath, byte[] payloadBytes, out string target)
    {
        // Full paths without a trailing separator keep the Contains checks and the marker's
        // identity text stable; "C:\G\" and "C:\G" both become "C:\G".
        var source = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourcePath));
        target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetPath));

        // Checked in both directions so that neither folder lies inside the other. A target inside
        // a copied source folder could otherwise be enumerated by CopyDirectory while it is being
        // written.
        if (Contains(source, target) || Contains(target, source))
        {
            throw new ArgumentException("Выберите отдельную папку для копии Raft Online.");
        }

        RejectLinks(source);
        RejectLinks(target);

        var managed = Managed(source);
        var assembly = Path.Combine(managed, GameAssembly);
        RejectLinks(assembly);

        // A mismatch throws before anything is created at the target.
        if (Hash(assembly) != OriginalHash)
        {
            throw new InvalidOperationException("Поддерживается Steam-сборка 22312909 с оригинальной Assembly-CSharp.dll.");
        }

        // Only the parent is created here; a path with no parent directory throws.
        Directory.CreateDirectory(Path.GetDirectoryName(target) ?? throw new ArgumentException("Нужна отдельная папка для игры."));
        // The lock file sits beside the target, not inside it. It stays open with FileShare.None
        // until Prepare returns, through copying and patching, so a concurrent Prepare on the same
        // target fails to open it.
        var guard = target + ".lock";
        RejectLinks(guard);
        using var lockFile = new FileStream(guard, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
        var marker = Path.Combine(target, ".raft-online-copy");
        RejectLinks(marker);
        // Ties the copy to this build and to this exact normalized source path, so a folder made
        // from a different source is refused.
        var identity = Build + "\n" + source;
        if (Directory.Exists(target))
        {
            // An existing folder without a matching marker is refused rather than overwritten, so
            // an unrelated folder is never filled with game files.
            if (!File.Exists(marker) || File.ReadAllText(marker) != identity)
            {
                throw new InvalidOperationException("Рабочая папка уже существует. Выберите новую папку для копии.");
            }
        }

        // The ready file is written only after every copy succeeds. After an interrupted run the
        // marker exists but the ready file does not, so the next run copies everything again with
        // overwrite.
        var ready = Path.Combine(target, ".raft-online-ready");
        RejectLinks(ready);
        if (!File.Exists(ready))
        {
            Directory.CreateDirectory(target);
            File.WriteAllText(marker, identity);
            Console.WriteLine("Создаётся отдельная локальная копия Raft. Это потребуется при первом запуске.");
            foreach (var file in GameFiles)
            {
                CopyFile(Path.Combine(source, file), Path.Combine(target, file));
            }

            foreach (var folder in GameFolders)
            {
                CopyDirectory(Path.Combine(source, folder), Path.Combine(target, folder));
            }

            File.WriteAllText(ready, Build);
        }

        // Patching runs on every call, not just after the first copy. Its input is always the
        // verified source assembly, so hooks are never stacked on an already patched copy.
        var targetAssembly = Path.Combine(Managed(target), GameAssembly);
        var targetPayload = Path.Combine(Managed(target), ClientAssembly);
        RejectLinks(targetAssembly);
        RejectLinks(targetPayload);
        RejectLinks(Path.Combine(target, "Raft.exe"));
        InstallClient(assembly, targetAssembly, payloadBytes, targetPayload);
    }

    private static void InstallClient(string original, string target, byte[] payload, string installedPayload)
    {
        using var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(Path.GetDirectoryName(original));
        // InMemory reads the whole file up front. The resolver's search directory lets Cecil
        // resolve the game's dependencies from the same folder.
        var readParameters = new ReaderParameters { InMemory = true, AssemblyResolver = resolver };
        using var game = AssemblyDefinition.ReadAssembly(original, readParameters);
        using var clientStream = new MemoryStream(payload, false);
        using var client = AssemblyDefinition.ReadAssembly(clientStream, readParameters);
        if (client.Name.Name != "RaftOnline.Client")
        {
            throw new InvalidOperationException("Ожидается собранный RaftOnline.Client.dll.");
        }

        var bootstrap = client.MainModule.GetType("RaftOnline.Client.ClientBootstrap")
            ?? throw new InvalidOperationException("В клиенте отсутствует точка запуска.");
        // SingleOrDefault also throws if more than one public static parameterless Initialize
        // exists.
        var initialize = bootstrap.Methods.SingleOrDefault(method =>
            method.Name == "Initialize" && method.IsPublic && method.IsStatic && !method.HasParameters)
            ?? throw new InvalidOperationException("В клиенте отсутствует точка запуска.");
        var networkType = game.MainModule.GetType("Raft_Network");
        var awake = networkType?.Methods.SingleOrDefault(method => method.Name == "Awake" && method.HasBody && !method.HasParameters)
            ?? throw new InvalidOperationException("Точка запуска изменилась в установленной Raft.");
        var processor = awake.Body.GetILProcessor();
        // Makes the client's Initialize the very first thing Raft_Network.Awake runs.
        processor.InsertBefore(awake.Body.Instructions[0],
            processor.Create(OpCodes.Call, game.MainModule.ImportReference(initialize)));

        // Looks hooks up by name alone, so a missing or overloaded hook name makes Single throw
        // and aborts the whole patch.
        MethodReference BootstrapHook(string name) => game.MainModule.ImportReference(bootstrap.Methods.Single(method => method.Name == name));

        // Emits loads of the listed arguments (0 gives ldarg.0, any other value ldarg.1), then the
        // hook call, a brfalse.s back to the original first instruction, and a ret. If the hook
        // returns false the original body runs; if it returns true the method returns at once. For
        // example, Prepend("X", m, 1) yields ldarg.1; call X; brfalse.s first; ret.
        void Prepend(string hook, MethodDefinition targetMethod, params int[] arguments)
        {
            var il = targetMethod.Body.GetILProcessor();
            var first = targetMethod.Body.Instructions[0];
            foreach (var argument in arguments)
            {
                il.InsertBefore(first, il.Create(argument is 0 ? OpCodes.Ldarg_0 : OpCodes.Ldarg_1));
            }

            il.InsertBefore(first, il.Create(OpCodes.Call, BootstrapHook(hook)));
            il.InsertBefore(first, il.Create(OpCodes.Brfalse_S, first));
            il.InsertBefore(first, il.Create(OpCodes.Ret));
        }

        // Rewrites each existing ret in place into ldarg.0, then inserts the hook call and a new
        // ret after it. Because the instruction object is reused, branches that targeted the old
        // ret now land on ldarg.0 and still run the hook. ToArray snapshots the rets so the
        // collection is not changed during enumeration.
        void AppendThis(string hook, MethodDefinition targetMethod)
        {
            var il = targetMethod.Body.GetILProcessor();
            foreach (var exit in targetMethod.Body.Instructions.Where(instruction => instruction.OpCode == OpCodes.Ret).ToArray())
            {
                exit.OpCode = OpCodes.Ldarg_0;
                var hookCall = il.Create(OpCodes.Call, BootstrapHook(hook));
                il.InsertAfter(exit, hookCall);
                il.InsertAfter(hookCall, il.Create(OpCodes.Ret));
            }
        }

        // Like Prepend, but on a true result it returns the integer constant of
        // InitiateResult.Fail_AllowNoFriends instead of a bare ret. The connecting user argument
        // goes to RejectJoin.
        var canJoin = game.MainModule.GetType("Raft_Network").Methods.Single(m => m.Name == "CanUserJoinMe");
        var canJoinIl = canJoin.Body.GetILProcessor();
        var firstJoin = canJoin.Body.Instructions[0];
        canJoinIl.InsertBefore(firstJoin, canJoinIl.Create(OpCodes.Ldarg_1));
        canJoinIl.InsertBefore(firstJoin, canJoinIl.Create(OpCodes.Call, BootstrapHook("RejectJoin")));
        canJoinIl.InsertBefore(firstJoin, canJoinIl.Create(OpCodes.Brfalse_S, firstJoin));
        canJoinIl.InsertBefore(firstJoin, canJoinIl.Create(OpCodes.Ldc_I4,
            (int)game.MainModule.GetType("InitiateResult").Fields.Single(f => f.Name == "Fail_AllowNoFriends").Constant));
        canJoinIl.InsertBefore(firstJoin, canJoinIl.Create(OpCodes.Ret));

        Prepend("ChatCommand",
            game.MainModule.GetType("ChatManager").Methods.Single(method => method.Name == "SendChatMessage"), 1);
        AppendThis("FormatChat", game.MainModule.GetType("ChatMessagePanel").Methods.Single(method => method.Name == "SetText" && method.Parameters.Count == 1));
        Prepend("ChatAvatar",
            game.MainModule.GetType("ChatTextFieldController").Methods.Single(method => method.Name == "SetChatMessagePanelsImage"), 1);
        Prepend("RejectPlayer",
            game.MainModule.GetType("Raft_Network").Methods.Single(m => m.Name == "OnIncommingConnection"), 1);
        Prepend("ShareResource",
            game.MainModule.GetType("Helper").Methods.Single(method => method.Name == "DropItem" && method.Parameters.Count == 4), 0);
        // No arguments are pushed, so these hooks are called with none.
        Prepend("ProtectRaft", game.MainModule.GetType("Block").Methods.Single(m => m.Name == "Damage"));
        Prepend("BlockBuild", game.MainModule.GetType("BlockCreator").Methods.Single(m => m.Name == "Update"));
        (string Type, string Method)[] deckMethods =
        [
            ("Storage_Small", "Close"),
            ("Block_CookingStand", "OnCookingSlotChanged"),
            ("Block_CookingStand", "IncrementFuel"),
            ("Block_CookingStand", "CollectItem"),
            ("Block_CookingStand", "InsertItem")
        ];
        // A plain notification with no branch, so the original method body always runs after
        // DeckChanged.
        foreach (var (typeName, methodName) in deckMethods)
        {
            var method = game.MainModule.GetType(typeName).Methods.Single(m => m.Name == methodName);
            var il = method.Body.GetILProcessor();
            il.InsertBefore(method.Body.Instructions[0], il.Create(OpCodes.Call, BootstrapHook("DeckChanged")));
        }
        Prepend("Talking", game.MainModule.GetType("Hotbar").Methods.Single(m => m.Name == "HandleHotbarSelection"));
        Prepend("ServerAnimal", game.MainModule.GetType("AI_StateMachine").Methods.Single(m => m.Name == "Update"), 0);
        Prepend("CheckStorage", game.MainModule.GetType("Storage_Small").Methods.Single(m => m.Name == "OnIsRayed"), 0);

        // Opened receives the instance and the first argument; there is no branch, so Open
        // continues normally.
        var storageOpen = game.MainModule.GetType("Storage_Small").Methods.Single(m => m.Name == "Open");
        var openIl = storageOpen.Body.GetILProcessor();
        var firstOpen = storageOpen.Body.Instructions[0];
        openIl.InsertBefore(firstOpen, openIl.Create(OpCodes.Ldarg_0));
        openIl.InsertBefore(firstOpen, openIl.Create(OpCodes.Ldarg_1));
        openIl.InsertBefore(firstOpen, openIl.Create(OpCodes.Call, BootstrapHook("Opened")));
        var launch = game.MainModule.GetType("Throwable_Object").Methods.Single(m => m.Name == "Initialize");
        var launchIl = launch.Body.GetILProcessor();
        var firstLaunch = launch.Body.Instructions[0];
        launchIl.InsertBefore(firstLaunch, launchIl.Create(OpCodes.Ldarg_0));
        launchIl.InsertBefore(firstLaunch, launchIl.Create(OpCodes.Ldarg_1));
        launchIl.InsertBefore(firstLaunch, launchIl.Create(OpCodes.Call, BootstrapHook("Launched")));
        // Melee receives only the instance and never skips OnMeleeHit.
        var melee = game.MainModule.GetType("MeleeWeapon").Methods.Single(m => m.Name == "OnMeleeHit");
        var meleeIl = melee.Body.GetILProcessor();
        var firstMelee = melee.Body.Instructions[0];
        meleeIl.InsertBefore(firstMelee, meleeIl.Create(OpCodes.Ldarg_0));
        meleeIl.InsertBefore(firstMelee, meleeIl.Create(OpCodes.Call, BootstrapHook("Melee")));

        // Redirects the single Time.timeScale setter call in PauseMenu.Pause to the client's
        // method. The float is already on the stack, so the replacement must take it. Single
        // throws if there is no such call or more than one.
        var setPauseMenuTimeScale = bootstrap.Methods.Single(method => method.Name == "SetPauseMenuTimeScale");
        var pause = game.MainModule.GetType("PauseMenu").Methods.Single(method => method.Name == "Pause");
        pause.Body.Instructions.Single(instruction =>
            instruction.OpCode == OpCodes.Call &&
            instruction.Operand is MethodReference call &&
            call.FullName == "System.Void UnityEngine.Time::set_timeScale(System.Single)")
            .Operand = game.MainModule.ImportReference(setPauseMenuTimeScale);
        var pauseMenuType = pause.DeclaringType;
        // Runs after every return from Pause and ShowDisconnectPopup.
        AppendThis("HideWorldSaveButtons", pauseMenuType.Methods.Single(method => method.Name == "Pause"));
        AppendThis("HideWorldSaveButtons", pauseMenuType.Methods.Single(method => method.Name == "ShowDisconnectPopup"));
        Prepend("BlockManualSave", pauseMenuType.Methods.Single(method => method.Name == "SaveGame"), 0);
        Prepend("ExitManagedWorld", pauseMenuType.Methods.Single(method => method.Name == "Button_YesExit"), 0);

        // Swaps the read of the static AutoSave setting for a hook call. The hook must take
        // nothing and return a bool so the stack shape stays the same.
        var autoSave = game.MainModule.GetType("SaveAndLoad").Methods.Single(method => method.Name == "HandleAutoSave");
        var autoSaveCheck = autoSave.Body.Instructions.Single(instruction =>
            instruction.OpCode == OpCodes.Ldsfld &&
            instruction.Operand is FieldReference field && field.FullName == "System.Boolean GeneralSettingsBox::AutoSave");
        autoSaveCheck.OpCode = OpCodes.Call;
        autoSaveCheck.Operand = BootstrapHook("AllowAutoSave");

        var personController = game.MainModule.GetType("PersonController");
        // Pushes both the instance and the first argument before the hook.
        Prepend("SetDiagnosticDeckSupport", personController.Methods.Single(method => method.Name == "SetCorrectGroundParent"), 0, 1);
        var switchControllerType = personController.Methods.Single(method => method.Name == "SwitchControllerType");
        // Replaces the instance getter call. The instance already on the stack becomes the hook's
        // argument, and its bool result takes the getter's place.
        switchControllerType.Body.Instructions.Single(instruction =>
            instruction.OpCode == OpCodes.Call &&
            instruction.Operand is MethodReference call && call.FullName == "System.Boolean PersonController::get_HasRaftAsParent()")
            .Operand = BootstrapHook("HasRaftSupportForSwimming");
        Prepend("HasDiagnosticDeckContact", personController.Methods.Single(method => method.Name == "HandleSlopes"), 0);
        var update = personController.Methods.Single(method => method.Name == "Update");
        var updateIl = update.Body.GetILProcessor();
        var firstUpdate = update.Body.Instructions[0];
        // Called at the start of every Update with the instance, with no way to skip the original.
        updateIl.InsertBefore(firstUpdate, updateIl.Create(OpCodes.Ldarg_0));
        updateIl.InsertBefore(firstUpdate, updateIl.Create(OpCodes.Call, BootstrapHook("UpdateDiagnosticPassenger")));
        Prepend("MovesWithDiagnosticDeck", game.MainModule.GetType("Network_Player").Methods.Single(method => method.Name == "OnWorldShift"), 0);

        // The client DLL is written first, then the patched assembly; each file is replaced on its
        // own.
        Replace(installedPayload, stream => stream.Write(payload));
        Replace(target, game.Write);
    }

    /// <summary>
    /// Writes to a uniquely named temp file beside the target, flushes it to disk, then moves it
    /// over the target with overwrite. Readers therefore see either the old file or the complete
    /// new one. CreateNew fails rather than reuse an existing temp name.
    /// </summary>
    private static void Replace(string target, Action<Stream> write)
    {
        var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                write(output);
                output.Flush(true);
            }

            File.Move(temp, target, true);
        }
        finally
        {
            // Runs after a successful move too. File.Delete does not throw for a missing file, so
            // only a leftover temp from a failed write is actually removed.
            File.Delete(temp);
        }
    }

    /// <summary>
    /// Recurses depth-first and overwrites existing files. Files already in the target that are
    /// absent from the source are left in place.
    /// </summary>
    private static void CopyDirectory(string source, string target)
    {
        RejectLinks(source);
        RejectLinks(target);
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source))
        {
            CopyFile(file, Path.Combine(target, Path.GetFileName(file)));
        }

        foreach (var folder in Directory.EnumerateDirectories(source))
        {
            CopyDirectory(folder, Path.Combine(target, Path.GetFileName(folder)));
        }
    }

    private static void CopyFile(string source, string target)
    {
        RejectLinks(source);
        RejectLinks(target);
        File.Copy(source, target, true);
    }

    /// <summary>
    /// Streams the file through SHA-256 rather than loading it whole.
    /// </summary>
    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Walks from the path up to its root, and GetDirectoryName returns null at the root to end the
    /// loop. Each existing component with the ReparsePoint attribute throws. Missing components are
    /// skipped, so paths not created yet pass; "D:\a\b" checks D:\a\b, then D:\a, then D:\.
    /// </summary>
    private static void RejectLinks(string path)
    {
        for (var current = path; current != null; current = Path.GetDirectoryName(current))
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidOperationException("Путь ведёт через ссылку: " + current);
                }
            }
            catch (Exception exception) when (
                exception is FileNotFoundException or DirectoryNotFoundException)
            {
            }
        }
    }

    /// <summary>
    /// Case-insensitive. Appending a separator before the prefix test keeps "C:\Game" from matching
    /// "C:\Games2", while "C:\Game\Data" matches.
    /// </summary>
    private static bool Contains(string root, string candidate) =>
        string.Equals(root, candidate, StringComparison.OrdinalIgnoreCase) ||
        candidate.StartsWith(Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both the source and the copy keep managed assemblies under this folder, so one helper serves
    /// both.
    /// </summary>
    private static string Managed(string root) => Path.Combine(root, "Raft_Data", "Managed");
}
