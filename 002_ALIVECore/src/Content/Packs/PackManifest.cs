using System.Collections.Generic;

using ALIVE.Core.Content.Ids;

namespace ALIVE.Core.Content.Packs
{
	/// <summary>
	/// One dependency a pack declares. Only the manifest has these: every other
	/// definition refers to other content by local id and lets resolution find it.
	/// </summary>
	public sealed class PackDependency
	{
		/// <summary>
		/// PackManifestReader builds these only from entries whose pack_id and version_range were
		/// both read and whose range parsed. A manifest with any error is discarded, so every
		/// dependency a loaded manifest carries also has a well-formed pack id.
		/// </summary>
		internal PackDependency(string packId, string versionRange, bool optional)
		{
			PackId = packId;
			VersionRange = versionRange;
			Optional = optional;
		}

		/// <summary>The pack this depends on.</summary>
		public string PackId { get; }

		/// <summary>The range of versions acceptable. Validated as a range at load.</summary>
		public string VersionRange { get; }

		/// <summary>If true the pack still loads when the dependency is missing or out of range.</summary>
		public bool Optional { get; }
	}

	/// <summary>
	/// A pack's manifest. Read raw: this is the one definition that is not stamped
	/// with its own pack as an envelope, because it is the thing that declares which
	/// pack a folder is.
	/// </summary>
	public sealed class PackManifest
	{
		/// <summary>The pack schema this build understands.</summary>
		public const int CurrentSchema = 1;

		/// <summary>
		/// Built only when reading added no errors. Description is empty rather than null when
		/// absent, and License is "unspecified". DefaultMigrationPolicy is snapshot or follow_live.
		/// Content holds only known kind keys, with patterns that passed.
		/// </summary>
		internal PackManifest(string id, SemVer version, int schemaVersion, string name, string author,
			string description, string? homepage, string license,
			IReadOnlyList<PackDependency> dependencies, int loadOrder, bool atomic,
			string defaultMigrationPolicy, SemVer? minServerVersion,
			IReadOnlyDictionary<string, IReadOnlyList<string>> content)
		{
			Id = id;
			Version = version;
			SchemaVersion = schemaVersion;
			Name = name;
			Author = author;
			Description = description;
			Homepage = homepage;
			License = license;
			Dependencies = dependencies;
			// 100 when the manifest leaves it out.
			LoadOrder = loadOrder;
			Atomic = atomic;
			DefaultMigrationPolicy = defaultMigrationPolicy;
			MinServerVersion = minServerVersion;
			Content = content;
		}

		/// <summary>The pack's id.</summary>
		public string Id { get; }

		/// <summary>The pack's own version.</summary>
		public SemVer Version { get; }

		/// <summary>The content schema version the pack was written for.</summary>
		public int SchemaVersion { get; }

		/// <summary>Display name, for the admin console.</summary>
		public string Name { get; }

		/// <summary>Credit, for the admin console.</summary>
		public string Author { get; }

		/// <summary>A sentence or two about what the pack is.</summary>
		public string Description { get; }

		/// <summary>Where the pack lives, for the admin console. Never fetched by the server.</summary>
		public string? Homepage { get; }

		/// <summary>Licence, as plain text for the credits.</summary>
		public string License { get; }

		/// <summary>Packs it depends on.</summary>
		public IReadOnlyList<PackDependency> Dependencies { get; }

		/// <summary>Where it sits in overlay precedence within its tier. 0 to 1000.</summary>
		public int LoadOrder { get; }

		/// <summary>Whether the pack is atomic. Defaults to true.</summary>
		public bool Atomic { get; }

		/// <summary>Whether a quest in progress is snapshotted (the default) or sees edits live.</summary>
		public string DefaultMigrationPolicy { get; }

		/// <summary>The oldest server this pack works with, or null for no constraint.</summary>
		public SemVer? MinServerVersion { get; }

		/// <summary>
		/// Which definitions the pack carries, as file patterns keyed by kind value
		/// (<c>npcs</c>, <c>shops</c>, and the rest). A kind may be absent: many packs
		/// contain nothing but NPCs.
		/// </summary>
		public IReadOnlyDictionary<string, IReadOnlyList<string>> Content { get; }
	}
}
