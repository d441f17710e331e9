using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Application.Release;

/// The one case the deployment stands on: a portable release bundles its own .NET
/// runtime instead of leaning on the machine's shared one. This class reads the floor,
/// checks a release package against it with <see cref="CheckZip"/>, and names every
/// difference between the two as a fault.
public static class BundledRuntime
{
	/// The one file anything reads the floor from.
	public const string FloorFile = "installer/build/dotnet-runtime-floor.txt";

	/// An X.Y.Z version, each group at most nine digits so it fits an int, with an
	/// optional prerelease and build suffix.
	private static readonly Regex VersionText = new(
		@"^(\d{1,9})\.(\d{1,9})\.(\d{1,9})(-[^+\s]+)?(\+\S*)?$", RegexOptions.CultureInvariant);

	/// X.Y.Z and nothing else: Version.Parse alone would also take X.Y and X.Y.Z.W.
	private static readonly Regex FloorText = new(
		@"^\d{1,9}\.\d{1,9}\.\d{1,9}$", RegexOptions.CultureInvariant);

	/// runtimepack.Microsoft.NETCore.App.Runtime.win-x64 ->
	/// Microsoft.NETCore.App
	private static readonly Regex PackName =
		new(@"^runtimepack\.|\.Runtime\..*$", RegexOptions.CultureInvariant);
	/// <summary>
	/// Comments and trailing commas are tolerated, so a hand-edited deps.json or runtimeconfig.json
	/// is read rather than reported as unreadable JSON.
	/// </summary>
	private static readonly JsonDocumentOptions JsonOptions =
		new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

	/// One framework runtime the package carries: a runtime pack named in a deps.json,
	/// an included framework named in a runtimeconfig.json.
	public sealed record Component(string File, string Framework, string Version);

	/// The floor: the version a bundled runtime is compared to. Throws FormatException
	/// when the file does not hold exactly one X.Y.Z.
	public static Version ReadFloor(string repoRoot)
	{
		// Path.Combine with an empty root would leave a path relative to the working directory, so
		// a blank root is refused here.
		if (string.IsNullOrWhiteSpace(repoRoot))
			throw new ArgumentException($"no checkout is named to read {FloorFile} from");
		var file = Path.Combine(repoRoot,
			FloorFile.Replace('/', Path.DirectorySeparatorChar));
		return ParseFloor(File.ReadAllText(file), file);
	}

	/// The X.Y.Z in a floor file's text: comments cut at the first '#', outer spaces and
	/// the byte-order mark go, and what is left must be exactly one line.
	public static Version ParseFloor(string text, string source = FloorFile)
	{
		// Only '\n' splits lines, and Trim removes a trailing '\r'. Example: "# floor\r\n10.0.8 #
		// pinned\r\n" leaves one line, "10.0.8". Null text leaves no lines and throws.
		var lines = (text ?? "").Split('\n')
			.Select(l =>
			{
				var hash = l.IndexOf('#');
				// Trim does not treat the byte-order mark as whitespace, so it is cut separately.
				return (hash >= 0 ? l[..hash] : l).Trim().Trim('\uFEFF');
			})
			.Where(l => l.Length > 0)
			.ToList();
		// Two version lines are refused just as none are, so the floor is never picked from
		// several.
		if (lines.Count != 1 || !FloorText.IsMatch(lines[0]))
			throw new FormatException($"{source} must hold exactly one version line, " +
				$"major.minor.patch (found: {(lines.Count == 0 ? "none" : string.Join(" | ", lines))}).");
		// FloorText has already proven three groups of at most nine digits, so this parse cannot
		// fail.
		return Version.Parse(lines[0]);
	}

	/// No description (null) is "the version is acceptable". Every other answer names the
	/// version and how it fails, and is folded into the package's single fault line.
	public static string? VersionFault(string? version, Version floor)
	{
		var match = version == null ? null : VersionText.Match(version);
		if (match is not { Success: true })
			return $"an unreadable version '{version}'";
		// The pattern allows nine digits a group at most, so each one fits an int.
		var component = new Version(
			int.Parse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture),
			int.Parse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture),
			int.Parse(match.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture));
		// A prerelease of the floor version comes before the floor, so 10.0.8-alpha is
		// below a 10.0.8 floor.
		if (component.Major != floor.Major || component.Minor != floor.Minor)
			return $"{version}, which is not .NET {floor.Major}.{floor.Minor}, the line the floor {floor} is for";
		// Group 4 is the prerelease suffix. Group 5, the build metadata, never counts. With a
		// 10.0.8 floor, 10.0.7 and 10.0.8-rc.1 fail, while 10.0.8+abc and 10.0.9-rc.1 pass.
		if (component < floor || (component == floor && match.Groups[4].Success))
			return $"{version}, below the floor {floor}";
		return null;
	}

	/// <summary>
	/// The bundled runtimes a release package's executables carry, read from the apps'
	/// .deps.json and runtimeconfig.json in it, and the faults worth refusing a release
	/// for. A .deps.json without a runtime pack is a framework-dependent publish, and a
	/// runtimeconfig.json that names a shared "framework" would run on whatever .NET the
	/// machine has.
	/// <para>Faults name the archive entry they came from, so a two-app package cannot
	/// hide the one app that does not bundle its runtime.</para>
	/// </summary>
	public static Result CheckZip(string zipPath, Version floor)
	{
		var components = new List<Component>();
		var faults = new List<string>();
		var deps = 0;

		// A missing or unreadable archive throws here instead of becoming a fault line.
		using var zip = ZipFile.OpenRead(zipPath);
		foreach (var entry in zip.Entries)
		{
			var name = entry.FullName; // archive paths use /
			var isDeps = name.EndsWith(".deps.json", StringComparison.OrdinalIgnoreCase);
			if (!isDeps && !name.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase))
				continue;
			string text;
			using (var reader = new StreamReader(entry.Open()))
				text = reader.ReadToEnd();
			if (isDeps)
			{
				// A deps.json counts even when it is not readable JSON, and its own fault says so.
				deps++;
				ReadDepsJson(name, text, components, faults);
			}
			else
				ReadRuntimeConfig(name, text, components, faults);
		}
		// A runtimeconfig.json alone does not satisfy this, since only a deps.json records a
		// runtime pack.
		if (deps == 0)
			faults.Add("there is no deps.json in it, so nothing shows which runtime it bundles");

		// Versions are judged only after every entry is read. A component with an empty version is
		// reported as unreadable.
		foreach (var c in components)
		{
			var why = VersionFault(c.Version, floor);
			if (why != null) faults.Add($"{c.File} carries {c.Framework} {why}");
		}
		return new Result(components, faults);
	}

	private static void ReadDepsJson(string name, string text,
		List<Component> components, List<string> faults)
	{
		var packs = 0;
		try
		{
			using var doc = JsonDocument.Parse(text, JsonOptions);
			if (doc.RootElement.ValueKind == JsonValueKind.Object &&
				doc.RootElement.TryGetProperty("libraries", out var libraries) &&
				libraries.ValueKind == JsonValueKind.Object)
			{
				foreach (var library in libraries.EnumerateObject())
				{
					if (library.Value.ValueKind != JsonValueKind.Object ||
						!library.Value.TryGetProperty("type", out var type) ||
						type.ValueKind != JsonValueKind.String ||
						type.GetString() != "runtimepack")
						continue;
					// "Microsoft.NETCore.App.Runtime.win-x64/10.0.9"
					var slash = library.Name.IndexOf('/');
					// Example: "runtimepack.Microsoft.NETCore.App.Runtime.win-x64/10.0.9" gives
					// framework "Microsoft.NETCore.App" and version "10.0.9". With no slash the
					// version is empty and fails the floor.
					var pathName = slash < 0 ? library.Name : library.Name[..slash];
					components.Add(new Component(name, PackName.Replace(pathName, ""),
						slash < 0 ? "" : library.Name[(slash + 1)..]));
					packs++;
				}
			}
		}
		catch (JsonException ex)
		{
			faults.Add($"{name} is not readable JSON ({ex.Message})");
			// Returning here keeps an unreadable file from also getting the no-runtime-pack fault.
			return;
		}
		// This also fires when "libraries" is missing or not an object.
		if (packs == 0)
			faults.Add($"{name} records no bundled runtime pack, so it is a framework-dependent publish " +
				"that would run on whatever .NET the machine has");
	}

	private static void ReadRuntimeConfig(string name, string text,
		List<Component> components, List<string> faults)
	{
		try
		{
			using var doc = JsonDocument.Parse(text, JsonOptions);
			// A runtimeconfig.json without a runtimeOptions object adds no component and no fault.
			if (doc.RootElement.ValueKind != JsonValueKind.Object ||
				!doc.RootElement.TryGetProperty("runtimeOptions", out var options) ||
				options.ValueKind != JsonValueKind.Object)
				return;
			// The property being present is the fault on its own, whatever its value.
			if (options.TryGetProperty("framework", out _) ||
				options.TryGetProperty("frameworks", out _))
				faults.Add($"{name} names a shared framework, so the app would run on whatever .NET the machine has");
			if (!options.TryGetProperty("includedFrameworks", out var frameworks) ||
				frameworks.ValueKind != JsonValueKind.Array)
				return;
			// Entries that are not objects are skipped. A missing name or version becomes "", and
			// an empty version fails the floor.
			foreach (var framework in frameworks.EnumerateArray())
				if (framework.ValueKind == JsonValueKind.Object)
					components.Add(new Component(name, Text(framework, "name"),
						Text(framework, "version")));
		}
		catch (JsonException ex)
		{
			faults.Add($"{name} is not readable JSON ({ex.Message})");
		}
	}

	private static string Text(JsonElement element, string property) =>
		element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
			? value.GetString() ?? ""
			: "";

	/// <param name="Components">every runtime pack and included framework found,
	/// each with the archive entry it was read from</param>
	/// <param name="Faults">one line per thing the release report should say</param>
	public sealed record Result(IReadOnlyList<Component> Components, IReadOnlyList<string> Faults)
	{
		/// <summary>
		/// Ok implies at least one runtime pack was found. A package with no deps.json, or with a
		/// deps.json that has no pack, always adds a fault.
		/// </summary>
		public bool Ok => Faults.Count == 0;

		/// The distinct frameworks the components name, joined, for a report line.
		public string Summary => string.Join(", ",
			Components.Select(c => $"{c.Framework} {c.Version}")
				.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal));
	}
}
