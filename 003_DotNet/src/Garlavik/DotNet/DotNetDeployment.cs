/*
 * Publishes a built program next to its destination, with the bundle directory (destination plus
 * ".dotnet") always replaced as a whole. Publish first checks the target and the surroundings
 * under a directory lock. It then hands two callbacks to NuGetProject.Prepare: one stages every
 * file into a hidden pending sibling, and the other commits that staged layout by renames. During
 * commit the old bundle waits inside pending as "previous", so a failure can restore it.
 */
namespace Garlavik.DotNet
{
  internal static class DotNetDeployment
  {
    // Маркер своей выкладки в каталоге bundle. Каталог рядом с программой без этого
    // маркера считается чужим.
    private const string Ownership = ".fort-dotnet";

    internal static void Publish(string manifest, string target, string image,
      string destination, string compilerDirectory,
      string imports = null, string[] standardModules = null)
    {
      destination = Path.GetFullPath(destination);
      string directory = Path.GetDirectoryName(destination);
      string bundle = destination + ".dotnet";
      // Only these two targets are accepted; the adapter names decide which files are verified,
      // staged and placed.
      string[] adapters = target switch
      {
        "win64" => ["fort_dotnet.dll", "nethost.dll"],
        "linux64" => ["libfort_dotnet.so", "libnethost.so"],
        _ => throw new ArgumentException($"Цель «{target}» для .NET не поддерживается.")
      };
      Directory.CreateDirectory(directory);
      // With FileShare.None, another publish into the same directory fails at this open rather
      // than sharing it, and the lock is held until Publish returns, covering staging and commit.
      using var guard = new FileStream(Path.Combine(directory, ".fort-dotnet.lock"),
        FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

      // Занятость проверяем под замком: при гонке выигрывает один, второй узнаёт
      // о занятости до того, как Commit станет сдвигать чужой каталог в previous.
      if (File.Exists(Path.Combine(bundle, Ownership)) is false
        && (Directory.Exists(bundle) || File.Exists(destination)))
        throw new IOException($"Каталог «{bundle}» занят. Укажите другой выход файла проекта.");

      // Адаптер уже стоящей рядом программы тоже не трогают, если он другой.
      foreach (string adapter in adapters)
      {
        string source = Path.Combine(compilerDirectory, adapter);
        if (File.Exists(source) is false)
          throw new IOException($"В комплекте компилятора не найден «{source}».");
        string adjacent = Path.Combine(directory, adapter);
        // Whole files are compared byte for byte; an identical adapter already present is
        // accepted, and Commit later leaves it in place.
        if (File.Exists(adjacent) && File.ReadAllBytes(adjacent).AsSpan()
          .SequenceEqual(File.ReadAllBytes(source)) is false)
          throw new IOException(
            $"Рядом с программой уже есть другая версия «{adapter}». "
            + "Укажите отдельный выходной каталог.");
      }

      // Being in the same directory as destination keeps Commit's moves as renames within one
      // volume.
      string pending = Path.Combine(directory, $".fort-dotnet-{Guid.NewGuid():N}");
      bool succeeded = false;
      try
      {
        // The first callback checks imports only when they are given, then stages from the
        // directory Prepare passes in; the second callback commits.
        NuGetProject.Prepare(manifest, target, false, bundleDirectory =>
        {
          if (imports != null)
            DotNetMetadata.CheckImports(bundleDirectory, imports);
          Stage(bundleDirectory, image, pending, adapters, compilerDirectory);
        }, () =>
        {
          Commit(pending, destination, bundle, adapters);
        }, standardModules);
        succeeded = true;
      }
      finally
      {
        // After a failed Commit whose rollback could not restore the old bundle, pending still
        // holds it as previous and is kept. Otherwise, including success where previous is the
        // replaced bundle, pending is deleted best-effort.
        if (succeeded || Directory.Exists(Path.Combine(pending, "previous")) is false)
          TryDelete(pending);
      }
    }

    // Собирает слой в скрытом соседе: копии сшиваются единым атомарным переименованием.
    private static void Stage(string componentDirectory, string image,
      string pending, string[] adapters, string compilerDirectory)
    {
      Directory.CreateDirectory(pending);
      File.Copy(image, Path.Combine(pending, "image"));
      // Mode 755 means owner read/write/execute and group and others read/execute, so the image
      // can run outside Windows.
      if (OperatingSystem.IsWindows() is false)
        File.SetUnixFileMode(Path.Combine(pending, "image"),
          UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
          | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
          | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
      // Layout in pending: image and adapters at the top; under bundle, the packages in пакеты,
      // the three runtime files and the marker.
      string bundle = Directory.CreateDirectory(Path.Combine(pending, "bundle")).FullName;
      CopyTree(componentDirectory, Path.Combine(bundle, "пакеты"));
      foreach (string part in new[]
      {
        "Garlavik.DotNet.dll", "Garlavik.DotNet.deps.json", "Garlavik.DotNet.runtimeconfig.json"
      })
        File.Copy(Path.Combine(AppContext.BaseDirectory, part), Path.Combine(bundle, part));
      File.WriteAllText(Path.Combine(bundle, Ownership), "1\n");
      foreach (string adapter in adapters)
        File.Copy(Path.Combine(compilerDirectory, adapter), Path.Combine(pending, adapter));
    }

    // bundle сменяется одним переименованием и только для слоя; при сбое посреди адаптеров
    // сделанное ими откатывается, чтобы не осталась смесь прежних и новых копий.
    private static void Commit(string pending, string destination, string bundle,
      string[] adapters)
    {
      string previous = Path.Combine(pending, "previous");
      var placed = new List<string>();
      // The old bundle is parked inside pending so that the catch can move it back.
      if (Directory.Exists(bundle))
        Directory.Move(bundle, previous);
      bool moved = false;
      try
      {
        Directory.Move(Path.Combine(pending, "bundle"), bundle);
        moved = true;
        foreach (string adapter in adapters)
        {
          string place = Path.Combine(Path.GetDirectoryName(destination), adapter);
          // Адаптер стоящей рядом копии уже проверен сличением байт; перезапись займёт
          // его — Windows не удалит открытую dll, и своя программа не запустится.
          if (File.Exists(place) is false)
          {
            // placed records only the adapters this commit created, so rollback never deletes ones
            // that already existed.
            File.Move(Path.Combine(pending, adapter), place);
            placed.Add(place);
          }
        }
        // The image moves last, with overwrite, so any earlier failure leaves destination
        // unchanged.
        File.Move(Path.Combine(pending, "image"), destination, overwrite: true);
      }
      catch
      {
        foreach (string file in placed)
          File.Delete(file);
        // Undo runs in reverse order: the new bundle goes back into pending, then previous returns
        // to bundle. If one of these throws, that exception propagates instead of the original.
        if (moved)
          Directory.Move(bundle, Path.Combine(pending, "bundle"));
        if (Directory.Exists(previous))
          Directory.Move(previous, bundle);
        throw;
      }
    }

    private static void CopyTree(string source, string destination)
    {
      // Copying goes depth-first, files before subdirectories, into the destination that Stage has
      // just created.
      Directory.CreateDirectory(destination);
      foreach (string file in Directory.EnumerateFiles(source))
        File.Copy(file, Path.Combine(destination, Path.GetFileName(file)));
      foreach (string directoryPath in Directory.EnumerateDirectories(source))
        CopyTree(directoryPath, Path.Combine(destination, Path.GetFileName(directoryPath)));
    }

    private static void TryDelete(string path)
    {
      // Delete failures are swallowed so that cleanup in Publish's finally never replaces the
      // outcome.
      try { Directory.Delete(path, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
  }
}
