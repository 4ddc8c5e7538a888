/*
 * Tests the Garlavik assembler end to end. Each test writes .бз sources into its own Workspace and
 * builds them for a target. It then runs the image and checks its exit code, inspects the bytes
 * with readelf, objdump, llvm-readobj or nm, or checks the text and position of the
 * CompilationException. Portable is a small program in the portable р registers that tests rewrite
 * into each target's registers.
 */
using Xunit;

namespace Garlavik.Tests;

// The Garlavik assembler language, as garlavik-native's users write it.
public sealed class AssemblerTests
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets a fresh workspace and files do not
    /// leak between tests.
    /// </summary>
    private readonly Workspace work = new();

    /// <summary>
    /// Loads 5 and 7, adds them and calls помощь, which returns at once; no target-specific
    /// register names appear.
    /// </summary>
    private const string Portable = """
        точка начало
        код
        начало:
            р0 <- 5
            р1 <- 7
            р0 += р1
            вызов помощь
            возврат
        помощь:
            возврат
        """;

    [Fact]
    public void MacrosRepeatsIncludesConditionsAndStructuresAssembleIntoARunningProgram()
    {
        // The included file subtracts 1, and включить pulls it in at the end of начало.
        work.Write("часть.бз", "    eax -= 1\n");
        // The compile-time condition ОТВЕТ - 40 evaluates to 0, so the иначе branch adds Точка.y
        // instead of zeroing eax, and прибавить uses its default сколько of 1.
        work.Write("главный.бз", """
            точка начало
            константа ОТВЕТ = 40
            макрос прибавить рег, сколько=1
                {рег} += {сколько}
            конец_макроса
            структура Точка
                поле x, 4
                поле y, 8
            конец_структуры
            код
            начало:
                eax <- ОТВЕТ
                прибавить eax
                повторить_при_сборке 3, i
                eax += {i}
                конец_повтора
            если_при_сборке ОТВЕТ - 40
                eax <- 0
            иначе_при_сборке
                eax += Точка.y
            конец_условия
                включить "часть.бз"
                возврат
            """);
        // 40 + 1 + (0 + 1 + 2) + 8 (y is aligned after the 4-byte x) - 1.
        Assert.Equal(51, work.BuildAndRun("главный.бз").Code);
    }

    [Fact]
    public void DynamicLinuxExecutableCallsTheImportedFunction()
    {
        work.Write("импорт.бз", """
            импорт getpid = libc.so.6!getpid
            точка начало
            код
            начало:
                в_стек rbx
                вызов_импорта getpid
                из_стека rbx
                eax <- 9
                возврат
            """);
        // The exit code 9 shows that control came back from the imported getpid call and reached
        // the final load into eax.
        Assert.Equal(9, work.BuildAndRun("импорт.бз").Code);
    }

    [Theory]
    [InlineData("win64", "objdump"), InlineData("linux64", "readelf"), InlineData("x64", "flat"),
     InlineData("win64-obj", "objdump"), InlineData("linux64-obj", "readelf")]
    [InlineData("rv32i", "flat"), InlineData("rv32i-obj", "readelf")]
    [InlineData("arm64", "flat"), InlineData("macos-arm64-obj", "llvm-readobj"), InlineData("ios-arm64-obj", "llvm-readobj"),
     InlineData("iossim-arm64-obj", "llvm-readobj"), InlineData("android-arm64-obj", "readelf")]
    [InlineData("x86", "flat"), InlineData("linux32-obj", "readelf"), InlineData("win32-obj", "objdump"), InlineData("x16", "flat")]
    public void EveryTargetGivesAnImageItsToolsAccept(string target, string tool)
    {
        // rv32i adds an addi and an sw with offset 4 from x2 so the raw RISC-V encoder runs, arm64
        // renames р0/р1 to w0/w1, and the 32-bit x86 targets use eax/ecx. x16 is written by hand
        // with Retnw, since a 16-bit return form must be named.
        var source = target switch
        {
            "rv32i" or "rv32i-obj" => Portable.Replace("    возврат\nпомощь:", "    инструкция addi x5, x0, 3\n    инструкция sw x5, 4(x2)\n    возврат\nпомощь:"),
            _ when target.Contains("arm64") => Portable.Replace("р0", "w0").Replace("р1", "w1"),
            "x86" or "linux32-obj" or "win32-obj" => Portable.Replace("р0", "eax").Replace("р1", "ecx"),
            "x16" => "точка начало\nкод\nначало:\n    инструкция mov ax, 5\n    вызов помощь\n    инструкция Retnw\nпомощь:\n    инструкция Retnw\n",
            _ => Portable,
        };
        // Object targets also call an external function, which needs a relocation.
        if (target is "linux64-obj" or "win64-obj" or "rv32i-obj" or "linux32-obj" or "win32-obj")
            source = source.Replace("точка начало", "внешний outside\nточка начало").Replace("    вызов помощь", "    вызов помощь\n    вызов outside");
        work.Write("п.бз", source);
        var image = Path.Combine(work.Folder, "образ");
        File.WriteAllBytes(image, work.Build(target, "п.бз"));
        // Flat images have no header, so only their size is checked: non-empty, and a multiple of
        // 4 unless the target is x86, x16 or x64.
        var check = tool switch
        {
            "readelf" => Workspace.Run("readelf", "-h", "-S", "-s", "-r", "-W", image),
            "objdump" => Workspace.Run("objdump", "-x", image),
            "llvm-readobj" => Workspace.Run("llvm-readobj", "--file-headers", "--sections", "--symbols", image),
            _ => (Code: new FileInfo(image).Length is > 0 and var size && (target is "x86" or "x16" or "x64" || size % 4 == 0) ? 0 : 1, Output: "", Error: ""),
        };
        // A tool passes only if it exits 0 and writes nothing to its error stream.
        Assert.True(check.Code == 0 && check.Error.Length == 0, check.Error);
        // Only the readelf-checked object targets are searched for the external symbol name.
        if (target is "linux64-obj" or "rv32i-obj" or "linux32-obj") Assert.Contains("outside", check.Output);
        // A real-mode call takes a 16-bit displacement to its label.
        if (target == "x16") Assert.Equal("B80500E80100C3C3", Convert.ToHexString(File.ReadAllBytes(image)));
    }

    [Fact]
    public void TheAbiVerifierRejectsACallWithAnUnalignedStack()
    {
        // начало calls f without adjusting RSP, so the verifier reports at (4,5), the вызов f
        // line, with the entry offset it assumed.
        work.Write("abi.бз", """
            точка начало
            код
            функция начало sysv
                вызов f
                eax <- 0
                возврат
            конец_функции
            функция f sysv
                возврат
            конец_функции
            """);
        var error = Assert.Throws<CompilationException>(() => work.Build("linux64", "abi.бз"));
        Assert.EndsWith("abi.бз(4,5): Нарушение ABI System V AMD64: перед вызовом RSP не выровнен на 16 байт (RSP входа 0)", error.Message);
    }

    [Fact]
    public void WindowsPrologueGetsUnwindCodes()
    {
        work.Write("w.бз", """
            точка начало
            код
            функция начало win64
                в_стек rbx
                инструкция sub rsp, 32
                раскрутка
                eax <- 3
                инструкция add rsp, 32
                из_стека rbx
                возврат
            конец_функции
            """);
        var image = work.Build("win64", "w.бз");
        // UNWIND_INFO version 1, a 5-byte prologue, two codes: alloc 32 at 5, push rbx at 1.
        var info = Convert.ToHexString(image);
        // Contains searches the whole image, so the test does not depend on where the unwind
        // information is placed.
        Assert.Contains("0105020005320130", info);
    }

    [Fact]
    public void ListingShowsDecodedInstructions()
    {
        work.Write("л.бз", Portable);
        // Portable's р0 is expected to appear as r8d in the linux64 listing, and the call is
        // expected to carry a note about registers the ABI lets it change.
        var result = Compiler.CompileWithListing([SourceFiles.Read(Path.Combine(work.Folder, "л.бз"))], new BuildOptions("linux64"));
        var text = Listing.Format(result.Listing, "linux64");
        Assert.StartsWith("Цель linux64 · x86-64", text);
        Assert.Contains("mov r8d,5", text);
        Assert.Contains("вызов может изменить по ABI", text);
    }

    [Fact]
    public void InstructionFormsAreListedAndAMistakeNamesItsPlace()
    {
        // X64Forms lists the exact forms, while a bare ret in source is rejected because it does
        // not name one of them.
        Assert.Contains("Retnq", Compiler.X64Forms("ret"));
        work.Write("ошибка.бз", "точка начало\nкод\nначало:\n    инструкция ret\n");
        var error = Assert.Throws<CompilationException>(() => work.Build("linux64", "ошибка.бз"));
        Assert.Equal((4, "Укажите точную форму x86-64 для «ret». Список форм показывает --инструкции ret"), (error.Line, error.DiagnosticMessage));
    }

    /// <summary>
    /// These mistakes are found only after every statement has been read, so the exception message
    /// is compared whole, with no file or position prefix.
    /// </summary>
    [Theory]
    [InlineData("linux64", "точка нигде\nкод\nначало:\n    возврат\n", "Точка входа «нигде» должна указывать на код")]
    [InlineData("linux64", "данные\nбайты 1\n", "Секция кода пуста")]
    [InlineData("linux64-obj", "экспорт f\nкод\nначало:\n    возврат\n", "Не найдена экспортируемая метка «f»")]
    [InlineData("win64-obj", "внешний f\nкод\nf:\n    возврат\n", "Внешний символ «f» уже определён")]
    [InlineData("linux64", "внешний f\nкод\nначало:\n    вызов f\n    возврат\n", "Не найдена метка «f»")]
    public void MistakesFoundAfterTheLastStatementPrintTheirMessage(string target, string text, string message)
    {
        work.Write("после.бз", text);
        var error = Assert.Throws<CompilationException>(() => work.Build(target, "после.бз"));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public void ExternalNamesALabelThatAnotherFileOfTheBuildDefines()
    {
        // f is declared external in one file and defined in the other, so the build resolves it
        // across files and exits with 7.
        work.Write("вызов.бз", "точка начало\nвнешний f\nкод\nначало:\n    вызов f\n    возврат\n");
        work.Write("f.бз", "код\nf:\n    eax <- 7\n    возврат\n");
        Assert.Equal(7, work.BuildAndRun("вызов.бз", "f.бз").Code);
        var image = Path.Combine(work.Folder, "объект.o");
        File.WriteAllBytes(image, work.Build("linux64-obj", "вызов.бз", "f.бз"));
        // nm marks undefined symbols with " U", so its absence shows f was bound inside the object
        // rather than left for the linker.
        Assert.DoesNotContain(" U f", Workspace.Run("nm", image).Output);
    }
}
