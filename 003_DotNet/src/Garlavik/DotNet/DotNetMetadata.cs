/*
 * Reads .NET assemblies as metadata through PEReader and MetadataReader, without loading them, and
 * serves two callers. Search lists the public members of public non-generic types in a built
 * component folder as Cards for a catalog. CheckImports checks each line of an import list against
 * the component and platform assemblies and writes a JSON map from call numbers to Bindings.
 * CheckType, FindNested and CheckMember resolve types through nesting, forwarders and base types.
 * SignatureTypes decodes every signature twice: as readable names for display, and as short codes
 * that IsSupported, Matches and Allows use to judge what the bridge can pass.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Text.Json;

namespace Garlavik.DotNet;

// Читает только метаданные выбранной цели. Сборка в память и выполнение
// компонентов в этом меню не появляются.
internal static class DotNetMetadata
{
    // Карта целочисленных номеров вызовов, записываемая рядом с компонентом.
    internal const string SignatureFile = "fort-dotnet-signatures.json";
    /// <summary>
    /// A resolved call: the simple assembly name, the method's metadata token, the operation and
    /// the member name. These are the values CheckImports serializes under each call number.
    /// </summary>
    internal sealed record Binding(string Assembly, int Token, string Operation, string Name);

    /// <summary>
    /// One member parsed from an import line. ArgumentTypes holds one type code per argument, and
    /// its length was checked to equal ArgumentCount. It is null when the line has only five
    /// fields.
    /// </summary>
    private sealed record MemberRequest(
        string Operation,
        string Name,
        int ArgumentCount,
        string ArgumentTypes)
    {
        /// <summary>
        /// Set by CheckMember only when a single overload matches exactly; otherwise it stays null
        /// and the line gets no entry in the map.
        /// </summary>
        internal Binding? Address { get; set; }
        /// <summary>
        /// Descriptions of overloads that Matches rejected, with the reason, gathered for the error
        /// message CheckImports throws.
        /// </summary>
        internal List<string> Candidates { get; } = [];
    }

    /// <summary>
    /// One catalog entry for a method, constructor, property or field. Supported is true only when
    /// the decoded codes contain no "!" (and, for methods, when IsSupported also accepts it).
    /// </summary>
    internal sealed record Card(
        string Name,
        string FullName,
        string Assembly,
        string Signature,
        string[] Parameters,
        string Result,
        bool Static,
        bool Supported);

    /// <summary>
    /// Maps the target to a runtime identifier, finds the component folder that the build leaves
    /// next to the manifest, and reads each DLL there in ordinal file order. The query filters
    /// members by substring.
    /// </summary>
    internal static Card[] Search(string manifest, string target, string query)
    {
        // Only these two targets have a component folder; any other target throws
        // ArgumentException before any disk access.
        string runtime = target switch
        {
            "win64" => "win-x64",
            "linux64" => "linux-x64",
            _ => throw new ArgumentException($"Справочник .NET недоступен для цели «{target}».")
        };
        // Example: a manifest at /w/p/app with target linux64 gives
        // /w/p/зависимости/nuget/net10.0/linux-x64/компонент.
        string outputBase = Path.GetDirectoryName(Path.GetFullPath(manifest))!;
        string output = Path.Combine(
            outputBase,
            "зависимости",
            "nuget",
            "net10.0",
            runtime,
            "компонент");
        // The .fort-dotnet marker shows a build has run; without it the search throws instead of
        // returning an empty list.
        if (!File.Exists(Path.Combine(output, ".fort-dotnet")))
            throw new InvalidOperationException($"Сначала соберите проект для цели «{target}», " +
                "чтобы получить метаданные пакетов.");

        List<Card> cards = [];
        foreach (string file in Directory.EnumerateFiles(output, "*.dll")
            .Order(StringComparer.Ordinal)) {
            using FileStream stream = File.OpenRead(file);
            using PEReader pe = new(stream);
            // Native DLLs carry no metadata and are skipped.
            if (!pe.HasMetadata)
                continue;
            MetadataReader metadata = pe.GetMetadataReader();
            // Module-only files (no assembly row) are skipped, since GetAssemblyDefinition below
            // needs one.
            if (!metadata.IsAssembly)
                continue;
            string assembly = metadata.GetString(metadata.GetAssemblyDefinition().Name);
            foreach (TypeDefinitionHandle handle in metadata.TypeDefinitions) {
                TypeDefinition type = metadata.GetTypeDefinition(handle);
                // NestedFamORAssem has every visibility bit set, so it works as the visibility
                // mask here. Only top-level public types pass; all nested types are left out of
                // the catalog.
                if ((type.Attributes & TypeAttributes.NestedFamORAssem) != TypeAttributes.Public)
                    continue;
                // Open generic types are skipped, since the import check also refuses them.
                if (type.GetGenericParameters().Count != 0)
                    continue;
                string name = metadata.GetString(type.Name);
                string space = metadata.GetString(type.Namespace);
                string fullName = space.Length == 0 ? name : space + "." + name;
                AddCards(metadata, type, assembly, fullName, name, query, cards);
            }
        }
        // The final sort by FullName, then Signature, makes the result independent of file and
        // metadata order.
        return [.. cards
            .OrderBy(card => card.FullName, StringComparer.Ordinal)
            .ThenBy(card => card.Signature, StringComparer.Ordinal)];
    }

    /// <summary>
    /// Adds a card for each public method, constructor, operator, property and field of one type
    /// whose qualified name contains the query.
    /// </summary>
    private static void AddCards(
        MetadataReader metadata,
        TypeDefinition type,
        string assembly,
        string fullName,
        string typeName,
        string query,
        List<Card> cards)
    {
        // The query is matched case-insensitively against "Assembly::Namespace.Type.member". An
        // empty query matches every member. A constructor is matched as "Type.Type", because its
        // name is swapped for the type name first.
        bool MatchesQuery(string name) =>
            (assembly + "::" + fullName + "." + name)
                .Contains(query, StringComparison.OrdinalIgnoreCase);

        foreach (MethodDefinitionHandle handle in type.GetMethods()) {
            MethodDefinition definition = metadata.GetMethodDefinition(handle);
            // Only members that are exactly Public pass; protected and internal members are
            // dropped.
            if ((definition.Attributes & MethodAttributes.MemberAccessMask)
                != MethodAttributes.Public)
                continue;
            string name = metadata.GetString(definition.Name);
            bool constructor = name == ".ctor";
            bool special = definition.Attributes.HasFlag(MethodAttributes.SpecialName);
            // Special-name methods such as property and event accessors are dropped, because
            // properties get their own cards below. Constructors and op_ operators are kept.
            if (special && !constructor && !name.StartsWith("op_", StringComparison.Ordinal))
                continue;
            if (constructor)
                name = typeName;
            if (!MatchesQuery(name))
                continue;
            // The Names decode supplies readable text for the card; the Instance decode supplies
            // the codes used to set Supported.
            var declared = definition.DecodeSignature(SignatureTypes.Names, null);
            var signature = definition.DecodeSignature(SignatureTypes.Instance!, null);
            // A parameter row with sequence number 0 describes the return value, so it is dropped.
            // The remaining keys are 1-based positions, looked up below as index + 1.
            var parameterNames = definition.GetParameters()
                .Select(metadata.GetParameter)
                .Where(item => item.SequenceNumber != 0)
                .ToDictionary(
                    item => item.SequenceNumber,
                    item => metadata.GetString(item.Name));
            // Example: an Int32 parameter named count shows as "count: System.Int32"; one with no
            // name, or an empty name, shows only its type.
            string[] parameters = [.. declared.ParameterTypes
                .Select((item, index) =>
                    parameterNames.TryGetValue(index + 1, out string? parameter) &&
                    parameter.Length > 0
                    ? parameter + ": " + item
                    : item)];
            // For a constructor, both the result and the call name are the type's full name, so
            // the card reads "Ns.Type(args) → Ns.Type".
            string result = constructor ? fullName : declared.ReturnType;
            bool supported = IsSupported(definition, signature);
            string callName = constructor ? fullName : fullName + "." + name;
            string head = $"{callName}({string.Join(", ", parameters)})";
            cards.Add(new Card(
                name,
                callName,
                assembly,
                head + " → " + result,
                parameters,
                result,
                definition.Attributes.HasFlag(MethodAttributes.Static),
                supported));
        }

        // A property's access and staticness come from its getter, or from its setter when there
        // is no getter; a property with neither accessor is skipped.
        foreach (PropertyDefinitionHandle handle in type.GetProperties()) {
            PropertyDefinition definition = metadata.GetPropertyDefinition(handle);
            string name = metadata.GetString(definition.Name);
            if (!MatchesQuery(name))
                continue;
            PropertyAccessors accessors = definition.GetAccessors();
            MethodDefinitionHandle method = accessors.Getter.IsNil
                ? accessors.Setter
                : accessors.Getter;
            if (method.IsNil)
                continue;
            MethodDefinition methodDefinition =
                metadata.GetMethodDefinition(method);
            if ((methodDefinition.Attributes & MethodAttributes.MemberAccessMask) !=
                MethodAttributes.Public)
                continue;
            var declared = definition.DecodeSignature(SignatureTypes.Names, null);
            var signature = definition.DecodeSignature(SignatureTypes.Instance!, null);
            string propertyName = fullName + "." + name;
            // Parameters on a property make it an indexer; their types are shown in brackets after
            // the name.
            string[] indexes = [.. declared.ParameterTypes];
            string head = indexes.Length == 0
                ? propertyName
                : propertyName + "[" + string.Join(", ", indexes) + "]";
            // Supported is computed from the codes alone, without IsSupported, because accessors
            // of the non-generic types listed here have no generic parameters or varargs to check.
            cards.Add(new Card(
                name,
                propertyName,
                assembly,
                head + " → " + declared.ReturnType,
                indexes,
                declared.ReturnType,
                methodDefinition.Attributes.HasFlag(MethodAttributes.Static),
                signature.ReturnType != "!" && !signature.ParameterTypes.Contains("!")));
        }

        // Public fields, static or instance, become cards with no parameters; a field whose type
        // decodes to "!" is marked unsupported.
        foreach (FieldDefinitionHandle handle in type.GetFields()) {
            FieldDefinition definition = metadata.GetFieldDefinition(handle);
            string name = metadata.GetString(definition.Name);
            if ((definition.Attributes & FieldAttributes.FieldAccessMask) !=
                FieldAttributes.Public || !MatchesQuery(name))
                continue;
            string fieldName = fullName + "." + name;
            string declared = definition.DecodeSignature(SignatureTypes.Names, null);
            bool supported = definition.DecodeSignature(SignatureTypes.Instance!, null) != "!";
            cards.Add(new Card(
                name,
                fieldName,
                assembly,
                fieldName + " → " + declared,
                [],
                declared,
                definition.Attributes.HasFlag(FieldAttributes.Static),
                supported));
        }
    }

    /// <summary>
    /// Builds a map from simple assembly name to path, then checks every distinct line of
    /// importFile, throwing on the first one that fails. The signature map is written only if all
    /// lines pass.
    /// </summary>
    internal static void CheckImports(string componentDirectory, string importFile)
    {
        Dictionary<string, string> assemblies =
            new(StringComparer.OrdinalIgnoreCase);
        // The host stores TRUSTED_PLATFORM_ASSEMBLIES as one string of paths joined by the path
        // separator. When it is absent, only the component's own DLLs can be resolved. TryAdd
        // keeps the first path given for each name.
        string? paths =
            AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string;
        foreach (string path in (paths ?? "").Split(
            Path.PathSeparator,
            StringSplitOptions.RemoveEmptyEntries))
            assemblies.TryAdd(Path.GetFileNameWithoutExtension(path), path);
        // Пакеты компонента имеют приоритет над версиями из TPA: именно их
        // сам .NET подключает без явного профиля загрузки.
        HashSet<string> owned = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase);
        // Component DLLs overwrite platform entries of the same name, and owned records which
        // names they are, so that only those receive call numbers.
        foreach (string path in Directory.EnumerateFiles(componentDirectory, "*.dll")) {
            string name = Path.GetFileNameWithoutExtension(path);
            assemblies[name] = path;
            owned.Add(name);
        }

        // Сборки, не входящие в компонент, номеров вызовов не получают.
        Dictionary<int, Binding> signatures = [];
        // Identical lines are merged before checking, so a repeated request is checked once and
        // cannot collide with itself on its number.
        foreach (string request in File.ReadLines(importFile).Distinct(StringComparer.Ordinal)) {
            // Строка из двух полей — старый формат: только сборка и тип.
            string[] fields = request.Split('\t');
            if (fields.Length is not (2 or 5 or 6 or 7) || fields[0].Length == 0 ||
                fields[1].Length == 0)
                throw new InvalidOperationException("Повреждён список импортов .NET.");
            string version = fields[0];
            string entry = fields[1];
            MemberRequest? member = null;
            int signature = 0;
            if (fields.Length >= 5) {
                // NumberStyles.None accepts only digits for the count. Example:
                // "Lib\tNs.T\tcall\tParse\t1\tS\t12" asks for a public static Parse taking one
                // string, with call number 12; codes "SI" would fail because their length is not
                // 1.
                if (fields[2] is not ("new" or "call" or "get" or "set") ||
                    !int.TryParse(
                        fields[4],
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out int arity) ||
                    fields.Length >= 6 && fields[5].Length != arity ||
                    fields.Length == 7 &&
                    (!int.TryParse(fields[6], out signature) || signature <= 0))
                    throw new InvalidOperationException("Повреждён список вызовов .NET.");
                member = new MemberRequest(
                    fields[2],
                    fields[3],
                    arity,
                    fields.Length >= 6 ? fields[5] : null);
            }
            // A number is stored only when the member bound to one exact overload in a component
            // assembly. Otherwise the line passes without an entry. Once a number is in the map,
            // any later line that uses it again throws.
            if (CheckType(assemblies, version, entry, [], member)) {
                // Один номер не может указывать на два разных вызова.
                if (signature != 0 &&
                    member?.Address is Binding address &&
                    owned.Contains(address.Assembly) &&
                    !signatures.TryAdd(signature, address))
                    throw new InvalidOperationException(
                        "Номера вызовов .NET должны быть уникальны.");
                continue;
            }
            // A two-field line asks only for the type, so a failure here can only mean the type
            // was not found.
            if (member == null)
                throw new InvalidOperationException(
                    $"Публичный необобщённый тип «{version}::{entry}» не найден " +
                    "в зависимостях выбранной цели .NET.");
            // For "new", the constructor is reported under the requested type name rather than
            // ".ctor".
            string expected =
                member.Operation == "new" ? entry : member.Name;
            // The same overload can be rejected more than once, for example when lookup reaches it
            // again through a base type, so duplicate descriptions are removed.
            string candidates = member.Candidates.Count == 0
                ? ""
                : " Кандидаты: " +
                  string.Join(" | ", member.Candidates.Distinct(StringComparer.Ordinal)) +
                  ".";
            throw new InvalidOperationException(
                $"У типа «{version}::{entry}» не найден совместимый публичный член " +
                $"«{expected}» для операции «{member.Operation}».{candidates}");
        }
        // Записываем карту только после полной проверки порции.
        File.WriteAllText(Path.Combine(componentDirectory, SignatureFile),
            JsonSerializer.Serialize(signatures));
    }

    // Полное имя типа: пространство имён через точку, вложенные типы через +.
    private static bool CheckType(
        Dictionary<string, string> assemblies,
        string assembly,
        string fullName,
        HashSet<(string Assembly, string TypeName)> visited,
        MemberRequest? member)
    {
        // visited pairs an upper-cased assembly name with the type name. It stops forwarder loops
        // and repeated base-type walks, and a pair seen before counts as not found. An assembly
        // name absent from the map also fails.
        if (!visited.Add((assembly.ToUpperInvariant(), fullName)) ||
            !assemblies.TryGetValue(assembly, out string? assemblyPath))
            return false;
        using FileStream stream = File.OpenRead(assemblyPath);
        using PEReader pe = new(stream);
        if (!pe.HasMetadata)
            return false;
        MetadataReader metadata = pe.GetMetadataReader();
        // The file found under a name must declare that same assembly name, ignoring case; a
        // renamed file is refused.
        if (!metadata.IsAssembly ||
            !assembly.Equals(
                metadata.GetString(metadata.GetAssemblyDefinition().Name),
                StringComparison.OrdinalIgnoreCase))
            return false;

        // Example: "Ns.Sub.Outer+Inner" becomes names ["Outer", "Inner"] and namespace "Ns.Sub".
        // With no dot, the namespace is empty.
        string[] names = fullName.Split('+');
        int splitAt = names[0].LastIndexOf('.');
        string space = splitAt < 0 ? "" : names[0][..splitAt];
        names[0] = names[0][(splitAt + 1)..];
        // The first public, non-generic top-level type with this name and namespace settles the
        // answer, even when the nested path or member lookup then fails.
        foreach (TypeDefinitionHandle handle in metadata.TypeDefinitions) {
            TypeDefinition outer = metadata.GetTypeDefinition(handle);
            if (!IsNamedType(metadata, outer, names[0], TypeAttributes.Public) ||
                !metadata.StringComparer.Equals(outer.Namespace, space))
                continue;
            TypeDefinition? definition = FindNested(metadata, outer, names, 1);
            return definition is not null &&
                (member == null ||
                CheckMember(assemblies, assembly, metadata, definition.Value, visited, member));
        }
        // Тип может быть перенаправлен в другую сборку.
        foreach (ExportedTypeHandle handle in metadata.ExportedTypes) {
            // Only a forwarder that points at an assembly reference is followed. The same full
            // name is looked up in the target assembly, and the first such forwarder settles the
            // answer.
            ExportedType definition = metadata.GetExportedType(handle);
            if (!definition.IsForwarder ||
                definition.Implementation.Kind != HandleKind.AssemblyReference ||
                !metadata.StringComparer.Equals(definition.Namespace, space) ||
                !metadata.StringComparer.Equals(definition.Name, names[0]))
                continue;
            AssemblyReference reference = metadata.GetAssemblyReference(
                (AssemblyReferenceHandle)definition.Implementation);
            string? target = metadata.GetString(reference.Name);
            return CheckType(assemblies, target, fullName, visited, member);
        }
        return false;
    }

    /// <summary>
    /// Follows names from index inward, each level through a nested public, non-generic type. It
    /// returns the innermost type, or null once a level has no match.
    /// </summary>
    private static TypeDefinition? FindNested(
        MetadataReader metadata,
        TypeDefinition outer,
        string[] names,
        int index)
    {
        // When every name has been consumed, the current type is the one requested; for a
        // non-nested name this happens at once with index 1.
        if (index == names.Length)
            return outer;
        foreach (TypeDefinitionHandle handle in outer.GetNestedTypes()) {
            TypeDefinition nested = metadata.GetTypeDefinition(handle);
            if (IsNamedType(metadata, nested, names[index], TypeAttributes.NestedPublic))
                return FindNested(metadata, nested, names, index + 1);
        }
        return null;

    }

    /// <summary>
    /// Masks the visibility bits with NestedFamORAssem and requires exactly the given access.
    /// Top-level types use Public; nested types use NestedPublic.
    /// </summary>
    private static bool IsNamedType(
        MetadataReader metadata,
        TypeDefinition type,
        string name,
        TypeAttributes access) =>
        (type.Attributes & TypeAttributes.NestedFamORAssem) == access &&
        type.GetGenericParameters().Count == 0 &&
        metadata.StringComparer.Equals(type.Name, name);

    /// <summary>
    /// Looks for the requested member on the type, then, when not found, continues in its base
    /// type. A base in the same module is reached directly, tracked in localBases; a base
    /// referenced from elsewhere is reached through CheckType in the named assembly.
    /// </summary>
    private static bool CheckMember(
        Dictionary<string, string> assemblies,
        string assembly,
        MetadataReader metadata,
        TypeDefinition type,
        HashSet<(string Assembly, string TypeName)> visited,
        MemberRequest member,
        HashSet<TypeDefinitionHandle>? localBases = null)
    {
        // "call" asks Matches for a static method and "new" for an instance constructor, because
        // the isStatic argument is true only for "call".
        if (member.Operation is "call" or "new")
        {
            // Номер получает только единственная точно совпавшая перегрузка.
            string expected =
                member.Operation == "new" ? ".ctor" : member.Name;
            // token starts at 0, takes the first exact overload's token, and becomes -1 once a
            // second exact overload appears. Example: exact matches Parse(S) and Parse(S) in two
            // forms give -1, so the call still passes but gets no Binding.
            int token = 0;
            bool found = false;
            foreach (MethodDefinitionHandle candidate in type.GetMethods())
            {
                MethodDefinition method = metadata.GetMethodDefinition(candidate);
                if (!metadata.StringComparer.Equals(method.Name, expected) ||
                    !Matches(metadata, method, member, member.Operation == "call", out bool exact))
                    continue;
                found = true;
                if (exact)
                    token = token == 0 ? MetadataTokens.GetToken(candidate) : -1;
            }
            // A compatible but inexact overload still passes; it just receives no call number.
            if (found)
            {
                if (token > 0)
                    member.Address = new Binding(
                        assembly,
                        token,
                        member.Operation,
                        expected);
                return true;
            }
            // Constructors are not inherited, so a failed "new" never searches the base type.
            if (member.Operation == "new")
                return false;
        }
        else
        {
            // Property accessors are checked with isStatic true, so only static properties
            // qualify. The accessor's parameter count must equal ArgumentCount: 0 for a plain
            // getter, 1 for a plain setter. Exactness is discarded, so properties never get a
            // Binding.
            foreach (PropertyDefinitionHandle candidate in type.GetProperties())
            {
                PropertyDefinition property =
                    metadata.GetPropertyDefinition(candidate);
                if (!metadata.StringComparer.Equals(property.Name, member.Name))
                    continue;
                PropertyAccessors accessors = property.GetAccessors();
                MethodDefinitionHandle method = member.Operation == "get"
                    ? accessors.Getter
                    : accessors.Setter;
                if (!method.IsNil && Matches(
                    metadata,
                    metadata.GetMethodDefinition(method),
                    member,
                    true,
                    out _))
                    return true;
            }
            // Only public static fields count, and the first with the name decides. A get needs
            // zero arguments. A set needs one argument, refuses InitOnly or Literal fields, and
            // checks the argument code against the field's code through Allows.
            foreach (FieldDefinitionHandle candidate in type.GetFields())
            {
                FieldDefinition field = metadata.GetFieldDefinition(candidate);
                if (!metadata.StringComparer.Equals(field.Name, member.Name) ||
                    (field.Attributes & FieldAttributes.FieldAccessMask) !=
                    FieldAttributes.Public ||
                    !field.Attributes.HasFlag(FieldAttributes.Static))
                    continue;
                bool writable = (field.Attributes &
                    (FieldAttributes.InitOnly | FieldAttributes.Literal)) != 0;
                string returnType = field.DecodeSignature(
                    SignatureTypes.Instance!, null);
                return returnType != "!" && (member.Operation == "get"
                    ? member.ArgumentCount == 0
                    : !writable && member.ArgumentCount == 1 && (member.ArgumentTypes == null ||
                        Allows(returnType, member.ArgumentTypes[0])));
            }
        }
        // A type with no base, such as System.Object or an interface, ends the search unfound.
        if (type.BaseType.IsNil)
            return false;
        if (type.BaseType.Kind == HandleKind.TypeDefinition)
        {
            TypeDefinitionHandle baseHandle = (TypeDefinitionHandle)type.BaseType;
            localBases ??= [];
            // A base handle seen before in this module ends the walk, which prevents looping on a
            // cyclic chain of definitions.
            if (!localBases.Add(baseHandle))
                return false;
            return CheckMember(
                assemblies,
                assembly,
                metadata,
                metadata.GetTypeDefinition(baseHandle),
                visited,
                member,
                localBases);
        }
        if (type.BaseType.Kind != HandleKind.TypeReference)
            return true;
        TypeReference reference =
            metadata.GetTypeReference((TypeReferenceHandle)type.BaseType);
        string fullName = metadata.GetString(reference.Name);
        // A nested base is named through its enclosing types, "Outer+Inner", and the outermost
        // one gives the namespace and the scope.
        while (reference.ResolutionScope.Kind == HandleKind.TypeReference)
        {
            reference = metadata.GetTypeReference((TypeReferenceHandle)reference.ResolutionScope);
            fullName = metadata.GetString(reference.Name) + "+" + fullName;
        }
        // Example: a reference to Inner scoped to a reference to Outer in namespace Ns yields
        // "Ns.Outer+Inner", the form CheckType splits.
        if (!reference.Namespace.IsNil)
        {
            string? space = metadata.GetString(reference.Namespace);
            if (space is { Length: > 0 })
                fullName = space + "." + fullName;
        }
        // A base from another assembly switches the lookup to that assembly's name; a base scoped
        // to this module keeps the current one.
        if (reference.ResolutionScope.Kind == HandleKind.AssemblyReference)
            assembly = metadata.GetString(
                metadata.GetAssemblyReference(
                    (AssemblyReferenceHandle)reference.ResolutionScope).Name);
        else if (reference.ResolutionScope.Kind != HandleKind.ModuleDefinition)
            return true;
        // The same visited set is shared here, so a base type already checked for this assembly
        // fails instead of being walked again.
        return CheckType(assemblies, assembly, fullName, visited, member);
    }

    /// <summary>
    /// Rejects generic methods, varargs methods, and any signature whose return or parameter code
    /// is "!". Other codes, including "?" and "X", pass.
    /// </summary>
    private static bool IsSupported(
        MethodDefinition method,
        MethodSignature<string> signature)
    {
        if (method.GetGenericParameters().Count != 0 ||
            signature.Header.CallingConvention ==
                SignatureCallingConvention.VarArgs ||
            signature.ReturnType == "!" ||
            signature.ParameterTypes.Contains("!"))
            return false;
        return true;
    }

    /// <summary>
    /// exact starts true only when argument codes were given. Access, staticness and parameter
    /// count are checked first, and a method failing them leaves no candidate. A method that passes
    /// them but fails the support or argument check is recorded with its reason.
    /// </summary>
    private static bool Matches(
        MetadataReader metadata,
        MethodDefinition method,
        MemberRequest member,
        bool isStatic,
        out bool exact)
    {
        exact = member.ArgumentTypes != null;
        if ((method.Attributes & MethodAttributes.MemberAccessMask) !=
            MethodAttributes.Public ||
            method.Attributes.HasFlag(MethodAttributes.Static) != isStatic)
            return false;
        var signature = method.DecodeSignature(SignatureTypes.Instance!, null);
        if (signature.ParameterTypes.Length != member.ArgumentCount)
            return false;
        bool supported = IsSupported(method, signature);
        if (supported && AllowsArguments(
            signature.ParameterTypes, member.ArgumentTypes, ref exact))
            return true;
        // Candidates are shown with the readable decode, so the message names real .NET types
        // rather than codes.
        var declared = method.DecodeSignature(SignatureTypes.Names, null);
        string reason = supported
            ? "несовместимые аргументы"
            : "сигнатура за пределами моста";
        // Кандидат виден в диагностике даже когда все перегрузки вне
        // целевого профиля: ошибка называет источник ограничения, а не
        // общую причину “тип не найден”.
        member.Candidates.Add(
            $"{metadata.GetString(method.Name)}" +
            $"({string.Join(", ", declared.ParameterTypes)}) → " +
            $"{declared.ReturnType} ({reason})");
        return false;
    }

    /// <summary>
    /// Each parameter code must accept the argument code at the same position. exact survives only
    /// when every parameter is a one-letter code equal to its argument and is not "?". When
    /// arguments is null, exact is already false, so the &amp;&amp; stops before the null is read.
    /// </summary>
    private static bool AllowsArguments(
        ImmutableArray<string> parameters,
        string? arguments,
        ref bool exact)
    {
        for (int index = 0; index < parameters.Length; index++)
        {
            string parameter = parameters[index];
            if (arguments != null && !Allows(parameter, arguments[index]))
                return false;
            exact = exact && parameter.Length == 1 && parameter[0] == arguments![index] &&
                parameter != "?";
        }
        return true;
    }

    /// <summary>
    /// Examples: Allows("?", 'S') and Allows("S", '?') are true; Allows("nI", '0') and Allows("nL",
    /// 'I') are true; Allows("[I", '0') is true; Allows("R", 'I') is false, since no widening lists
    /// R.
    /// </summary>
    private static bool Allows(string type, char value) =>
        type is "?" or "O" ||
        value == '?' ||
        // Nullable принимает пустое значение и всё, что принимает его аргумент.
        (type[0] == 'n' ? value == '0' || Allows(type[1..], value)
            // Пустое значение подходит только строке и массиву.
            : value == '0' ? type == "S" || type[0] == '['
            : type.Length == 1 && type[0] == value ||
                // Числовые значения расширяются до более широких типов.
                value switch
                {
                    'I' => type is "L" or "D" or "F",
                    'L' => type == "D",
                    'N' => type is "L" or "D",
                    _ => false,
                });

    /// <summary>
    /// Two shared instances decode signatures. Names gives readable types. Instance gives codes:
    /// letters for primitives, "X" for other primitives, "[" plus the element code for
    /// single-dimension arrays, "n" plus the argument code for Nullable, "?" for other named types
    /// and generic parameters, and "!" for what the bridge cannot carry.
    /// </summary>
    private sealed class SignatureTypes(bool names = false) :
        ISignatureTypeProvider<string, object>, IConstructedTypeProvider<string>,
        ISZArrayTypeProvider<string>, ISimpleTypeProvider<string>
    {
        internal static readonly SignatureTypes Instance = new();
        internal static readonly SignatureTypes Names = new(names: true);
        /// <summary>
        /// In names mode the enum member name is prefixed, so String becomes "System.String"; in
        /// code mode native-sized integers are marked unsupported.
        /// </summary>
        public string GetPrimitiveType(System.Reflection.Metadata.PrimitiveTypeCode type) =>
            names ? "System." + type : type switch
            {
                System.Reflection.Metadata.PrimitiveTypeCode.Int32 => "I",
                System.Reflection.Metadata.PrimitiveTypeCode.Int64 => "L",
                System.Reflection.Metadata.PrimitiveTypeCode.Boolean => "B",
                System.Reflection.Metadata.PrimitiveTypeCode.String => "S",
                System.Reflection.Metadata.PrimitiveTypeCode.Double => "F",
                System.Reflection.Metadata.PrimitiveTypeCode.Single => "R",
                System.Reflection.Metadata.PrimitiveTypeCode.UInt64 => "U",
                System.Reflection.Metadata.PrimitiveTypeCode.Void => "V",
                System.Reflection.Metadata.PrimitiveTypeCode.Object => "O",
                System.Reflection.Metadata.PrimitiveTypeCode.IntPtr or
                System.Reflection.Metadata.PrimitiveTypeCode.UIntPtr => "!",
                _ => "X",
            };

        public string GetTypeFromDefinition(
            System.Reflection.Metadata.MetadataReader reader,
            System.Reflection.Metadata.TypeDefinitionHandle handle,
            byte rawTypeKind)
        {
            var type = reader.GetTypeDefinition(handle);
            return Classify(reader.GetString(type.Namespace), reader.GetString(type.Name));
        }

        public string GetTypeFromReference(
            System.Reflection.Metadata.MetadataReader reader,
            System.Reflection.Metadata.TypeReferenceHandle handle,
            byte rawTypeKind)
        {
            var type = reader.GetTypeReference(handle);
            return Classify(reader.GetString(type.Namespace), reader.GetString(type.Name));
        }

        /// <summary>
        /// Examples in code mode: System.Decimal gives "D"; Nullable`1 gives "n", which
        /// GetGenericInstantiation extends; Span`1 and the Task and ValueTask families give "!";
        /// System.Uri gives "?".
        /// </summary>
        private string Classify(string space, string name) => names
            ? space.Length == 0 ? name : space + "." + name
            : space == "System" && name == "Decimal" ? "D"
            : space == "System" && name == "Nullable`1" ? "n"
            : space == "System" && name is "Span`1" or "ReadOnlySpan`1" ? "!"
            : space == "System.Threading.Tasks" &&
              name is "Task" or "Task`1" or "ValueTask" or "ValueTask`1"
            ? "!" : "?";
        /// <summary>
        /// Type specifications, such as generic instantiations used as types, are decoded
        /// recursively with this same provider, so they follow the same mode.
        /// </summary>
        public string GetTypeFromSpecification(
            System.Reflection.Metadata.MetadataReader reader,
            object? genericContext,
            System.Reflection.Metadata.TypeSpecificationHandle handle,
            byte rawTypeKind) =>
            reader.GetTypeSpecification(handle)
                .DecodeSignature(this, genericContext);

        /// <summary>
        /// Example: an int array gives "System.Int32[]" for display and "[I" as a code; a string
        /// array gives "[S".
        /// </summary>
        public string GetSZArrayType(string elementType) =>
            names ? elementType + "[]" : "[" + elementType;
        /// <summary>
        /// Multi-dimensional arrays are unsupported as codes; for display, rank 3 shows as "T[,,]".
        /// </summary>
        public string GetArrayType(
            string elementType,
            System.Reflection.Metadata.ArrayShape shape) =>
            names
            ? elementType + "[" + new string(',', Math.Max(0, shape.Rank - 1)) + "]"
            : "!";
        public string GetByReferenceType(string elementType) =>
            names ? elementType + "&" : "!";
        public string GetPointerType(string elementType) =>
            names ? elementType + "*" : "!";
        public string GetFunctionPointerType(
            System.Reflection.Metadata.MethodSignature<string> signature) =>
            names ? "delegate*" : "!";
        /// <summary>
        /// Example: Nullable&lt;long&gt; gives "nL", while List&lt;int&gt; stays "?" and
        /// Task&lt;int&gt; stays "!". For display, the arity suffix is cut, giving
        /// "System.Collections.Generic.List&lt;System.Int32&gt;".
        /// </summary>
        public string GetGenericInstantiation(
            string genericType,
            System.Collections.Immutable.ImmutableArray<string> typeArguments) =>
            names
            ? genericType.Split('`')[0] + "<" + string.Join(", ", typeArguments) + ">"
            : genericType == "n" ? "n" + typeArguments[0] : genericType;

        /// <summary>
        /// Display uses the metadata notation !!n for method parameters and !n for type parameters;
        /// as codes, both accept any value.
        /// </summary>
        public string GetGenericMethodParameter(object? genericContext, int index) =>
            names ? $"!!{index}" : "?";
        public string GetGenericTypeParameter(object? genericContext, int index) =>
            names ? $"!{index}" : "?";
        /// <summary>
        /// Custom modifiers such as modreq and modopt are dropped, so a modified type decodes the
        /// same as its plain type.
        /// </summary>
        public string GetModifiedType(
            string modifier,
            string unmodifiedType,
            bool isRequired) => unmodifiedType;
        public string GetPinnedType(string elementType) => elementType;
    }
}
