/*
 * Runs the built garlavik-native binary as a child process and checks its exit codes, error text
 * and the programs it produces. It also exercises ProtectedProject. A project folder is packed
 * under a passphrase or a generated key file, then opened, listed and read. It is then built both
 * in memory and through BuildNative, which hands it to the binary. Resealing and tampering are
 * checked as well.
 */
using System.Text;
using Xunit;

namespace Garlavik.Tests;

// garlavik-native run as its users run it, and protected projects opened and built.
public sealed class CommandLineTests
{
    private readonly Workspace work = new();
    /// <summary>
    /// The binary is expected beside the test assembly in the output folder.
    /// </summary>
    private static readonly string Native = Path.Combine(AppContext.BaseDirectory, "garlavik-native");

    [Fact]
    public void BuildsFortAndGarlavikSourcesIntoRunningExecutables()
    {
        work.Write("привет.ф", "сообщить(\"Привет\")\n");
        work.Write("код.бз", "точка начало\nкод\nначало:\n    eax <- 3\n    возврат\n");
        var fort = Path.Combine(work.Folder, "привет");
        var garlavik = Path.Combine(work.Folder, "код");
        Assert.Equal(0, Workspace.Run(Native, "собрать", "linux64", fort, Path.Combine(work.Folder, "привет.ф")).Code);
        Assert.Equal(0, Workspace.Run(Native, "собрать", "linux64", garlavik, Path.Combine(work.Folder, "код.бз")).Code);
        // The FORT program runs twice, once for its exit code and once for its output.
        Assert.Equal((0, "Привет\n"), (Workspace.Run(fort).Code, Workspace.Run(fort).Output));
        Assert.Equal(3, Workspace.Run(garlavik).Code);
    }

    [Fact]
    public void MistakesAndWrongArgumentsExitNonZero()
    {
        var source = work.Write("ошибка.ф", "функция начало(): число<32>\n    вернуть икс\n;\n");
        var failed = Workspace.Run(Native, "собрать", "linux64", Path.Combine(work.Folder, "x"), source);
        Assert.Equal((1, source + "(2,13): Переменная не объявлена в текущей области: «икс»"), (failed.Code, failed.Error.Trim()));
        Assert.Equal(1, Workspace.Run(Native, "собрать", "linux64", source + ".бз", source).Code);
        var entry = work.Write("вход.бз", "точка нигде\nкод\nначало:\n    возврат\n");
        var noEntry = Workspace.Run(Native, "собрать", "linux64", entry + ".out", entry);
        // An entry-point error has no position, so only the message is printed.
        Assert.Equal((1, "Точка входа «нигде» должна указывать на код"), (noEntry.Code, noEntry.Error.Trim()));
        // "собрать" with no target, output or sources matches no command and prints usage with
        // exit code 2.
        Assert.Equal(2, Workspace.Run(Native, "собрать").Code);
    }

    [Fact]
    public void InstructionsOptionListsTheForms()
    {
        var forms = Workspace.Run(Native, "--инструкции", "ret");
        Assert.Equal(0, forms.Code);
        Assert.Equal(["Retnw_imm16", "Retnq_imm16", "Retnw", "Retnq"], forms.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    private string ProjectFolder()
    {
        var folder = Directory.CreateDirectory(Path.Combine(work.Folder, "проект")).FullName;
        // The manifest lists only главный.ф, which includes часть.ф, so output that shows
        // «защищено» proves the included file was packed and read too.
        File.WriteAllText(Path.Combine(folder, "форт.проект"), """{ "исходники": ["главный.ф"], "цели": { "linux64": { "выход": "программа" } } }""");
        File.WriteAllText(Path.Combine(folder, "главный.ф"), "подключить \"часть.ф\"\nсообщить(Часть())\n");
        File.WriteAllText(Path.Combine(folder, "часть.ф"), "функция Часть(): строка\n    вернуть \"защищено\"\n;\n");
        return folder;
    }

    [Fact]
    public void ProtectedProjectOpensWithItsPassphraseAndBuilds()
    {
        var package = Path.Combine(work.Folder, "проект.пакет");
        var passphrase = Encoding.UTF8.GetBytes("верный пароль");
        ProtectedProject.Create(ProjectFolder(), package, passphrase, ProtectedProject.KeyKind.Passphrase);
        // A wrong passphrase fails with the same message a tampered package would give.
        Assert.Equal("Неверный ключ или изменённый защищённый проект",
            Assert.Throws<CompilationException>(() => ProtectedProject.Open(package, "неверный"u8)).Message);
        using var project = ProtectedProject.Open(package, passphrase);
        Assert.Equal(["главный.ф", "форт.проект", "часть.ф"], project.FileNames);
        var image = Path.Combine(work.Folder, "в-памяти");
        SourceFiles.WriteArtifact(image, "linux64", project.Build("linux64"));
        Assert.Equal("защищено\n", Workspace.Run(image).Output);
        var native = Path.Combine(work.Folder, "через-канал");
        // BuildNative runs the binary, which reads the project through the length-prefixed frame
        // its --сборка-из-канала-v1 command expects.
        project.BuildNative(Native, "linux64", native);
        Assert.Equal("защищено\n", Workspace.Run(native).Output);
    }

    [Fact]
    public void ProtectedProjectOpensWithAKeyFileAndResealsAndRefusesAlteredBytes()
    {
        var keyFile = Path.Combine(work.Folder, "ключ");
        ProtectedProject.GenerateKey(keyFile);
        var key = ProtectedProject.ReadKeyFile(keyFile);
        var package = Path.Combine(work.Folder, "проект.пакет");
        ProtectedProject.Create(ProjectFolder(), package, key, ProtectedProject.KeyKind.RandomKey);
        var resealed = Path.Combine(work.Folder, "пароль.пакет");
        using (var project = ProtectedProject.Open(package, key))
            project.Resave(resealed, "новый пароль"u8, ProtectedProject.KeyKind.Passphrase);
        using (var again = ProtectedProject.Open(resealed, "новый пароль"u8))
            Assert.Equal("функция Часть(): строка\n    вернуть \"защищено\"\n;\n", Encoding.UTF8.GetString(again.ReadMember("часть.ф").Span));
        var bytes = File.ReadAllBytes(package);
        // Flipping one bit of the last byte must make Open throw.
        bytes[^1] ^= 1;
        File.WriteAllBytes(package, bytes);
        Assert.Throws<CompilationException>(() => ProtectedProject.Open(package, key));
    }

    [Fact]
    public void PackageUpdatePreparesTheDotNetComponent()
    {
        var manifest = work.Write("форт.проект", """{ "dotnet": { "пакеты": { "Polly.Core": "8.9.1" } } }""");
        var update = Workspace.Run(Native, "пакет", "обновить", manifest, "linux64", "--экосистема", "dotnet");
        Assert.True(update.Code == 0, update.Error);
        // The child's standard output is expected to be the path of an existing Компонент.dll.
        Assert.True(File.Exists(update.Output.Trim()) && update.Output.Trim().EndsWith("Компонент.dll"));
    }
}
