/*
 * Writes packs as folders under a temp root, turns each folder into a PackSource of its JSON files
 * keyed by forward-slash relative path, and runs PackLoader.Load over them. Sources orders the
 * folders ordinally, so the load order does not depend on the file system. The tests check what
 * ends up published and which diagnostics the report holds, by code and by JSON pointer.
 */
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Loading;
using Xunit;

namespace ALIVE.Tests.Core;

/// <summary>Content packs read from folders on disk, loaded and validated.</summary>
public class PackLoaderTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("alive-packs").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private void Write(string path, string text)
    {
        string full = Path.Combine(_root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
    }

    private static string Manifest(string id, string version, string dependencies) => $$"""
        { "kind": "pack", "id": "{{id}}", "pack_version": "{{version}}", "alive_schema_version": 1,
          "name": "{{id}}", "author": "tests", "dependencies": [{{dependencies}}],
          "content": { "currencies": ["currencies/*.json"] } }
        """;

    /// <summary>
    /// Only the id varies; every currency shares the same names and symbol.
    /// </summary>
    private static string Currency(string name) => $$"""
        { "kind": "currency", "id": "alive:currency/{{name}}", "schema_version": 1, "display_name": "Mark",
          "plural_name": "Marks", "symbol": "mk", "icon": "Coins", "settlement": "ledger" }
        """;

    private IEnumerable<PackSource> Sources() =>
        Directory.GetDirectories(_root).OrderBy(d => d, StringComparer.Ordinal).Select(dir => new PackSource(
            Path.GetFileName(dir),
            Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories).ToDictionary(
                f => Path.GetRelativePath(dir, f).Replace('\\', '/'), File.ReadAllText)));

    [Fact]
    public void A_pack_whose_dependency_is_out_of_range_is_held_back_and_the_rest_load()
    {
        Write("base/pack.json", Manifest("base_pack", "1.4.0", ""));
        Write("base/currencies/marks.json", Currency("marks"));
        // addon needs base_pack in ^2.0.0 while base is 1.4.0, so addon is held back and reported
        // at /dependencies/0, while base still loads.
        Write("addon/pack.json", Manifest("addon_pack", "1.0.0", "{ \"pack_id\": \"base_pack\", \"version_range\": \"^2.0.0\" }"));
        Write("addon/currencies/shells.json", Currency("shells"));

        var result = PackLoader.Load(Sources());

        Assert.Contains(AliveId.Parse("alive:currency/marks"), result.Published.Keys);
        Assert.DoesNotContain(AliveId.Parse("alive:currency/shells"), result.Published.Keys);
        // FailedPacks names the folder, "addon", not the pack id addon_pack.
        Assert.Equal(new[] { "addon" }, result.FailedPacks);
        var refusal = Assert.Single(result.Report.WithCode("VE_S2-002"));
        Assert.Equal("addon", refusal.Pack);
        Assert.Equal("/dependencies/0", refusal.JsonPointer);
        Assert.Contains("1.4.0 is installed", refusal.Message);
    }

    [Fact]
    public void A_pack_that_lists_its_npc_talks_in_its_manifest_carries_them()
    {
        TestLog.CopyExamplePack(_root);
        string manifest = Path.Combine(_root, "example_village", "pack.json");
        // Inserts the npc_talks glob as the first entry of the manifest's content object by text
        // replacement, so that manifest must contain the text "content": { exactly.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"content\": {", "\"content\": {\n    \"npc_talks\": [\"npc_talks/*.json\"],"));
        Write("example_village/npc_talks/boars.json", """
            { "kind": "npc_talk", "id": "alive:npc_talk/boars", "schema_version": 1, "display_name": "Talk of boars",
              "speakers": ["alive:npc/arne", "alive:npc/sigrid"], "plays": { "when_started": "at_once" },
              "lines": [ { "who": "alive:npc/arne", "say": "The boars again." }, { "who": "alive:npc/sigrid", "say": "By the birches." } ] }
            """);

        var result = PackLoader.Load(Sources());

        Assert.Contains(AliveId.Parse("alive:npc_talk/boars"), result.Published.Keys);
        // No errors at all, so the added talk passes validation together with the rest of the
        // example pack.
        Assert.Equal(0, result.Report.ErrorCount);
    }

    [Fact]
    public void A_quest_area_whose_radius_is_null_is_refused_as_missing_its_radius()
    {
        TestLog.CopyExamplePack(_root);
        string quest = Path.Combine(_root, "example_village", "quests", "boar_trouble.json");
        // Puts a visit_area objective with a null radius first in the list, so its pointer is
        // /objectives/0.
        File.WriteAllText(quest, File.ReadAllText(quest).Replace("\"objectives\": [", """
            "objectives": [ { "objective_id": "see_field", "type": "visit_area", "description": "See the field",
              "area": { "center": [10, 30, -20], "radius": null } },
            """));

        var result = PackLoader.Load(Sources());

        // A null radius is reported as missing (VE_S1-001), and the whole quest is left
        // unpublished.
        Assert.DoesNotContain(AliveId.Parse("alive:quest/boar_trouble"), result.Published.Keys);
        Assert.Contains(result.Report.WithCode("VE_S1-001"), d => d.JsonPointer == "/objectives/0/area/radius");
    }
}
