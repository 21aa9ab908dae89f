using System.Collections.Generic;
using System.Globalization;
using ALIVE.Core.Abstractions;
using ALIVE.Server.Jobs;

namespace ALIVE.Server.Adapter
{
    /// <summary>What each biome drops, asked of Valheim; the counts are logged once per
    /// catalogue version.</summary>
    internal sealed class BiomeDrops
    {
        private readonly LandCatalog _lands;
        private readonly LandCatalogBuilder _builder;
        private readonly IAliveLog _log;
        /// <summary>
        /// The catalogue version last logged; it starts at -1 so the first built catalogue is
        /// reported.
        /// </summary>
        private int _saidFor = -1;

        internal BiomeDrops(LandCatalog lands, LandCatalogBuilder builder, IAliveLog log)
        {
            _lands = lands;
            _builder = builder;
            _log = log;
        }

        /// <summary>The items that drop in the biome, or nothing while the catalogue cannot be built.</summary>
        internal IReadOnlyCollection<string>? For(string biome)
        {
            // Builds on first use. While building fails, every call returns null and logs nothing,
            // and the next call tries again.
            if (!_lands.Ready && !_builder.Build()) return null;
            if (_saidFor != _lands.Version)
            {
                _saidFor = _lands.Version;
                var places = new List<string>();
                foreach (var land in _lands.Lands)
                    places.Add(land + " " + (_lands.ItemsOf(land)?.Count ?? 0).ToString(CultureInfo.InvariantCulture));
                _log.Info("ALIVE shops: items that drop in each biome — " + string.Join(", ", places) + ".");
            }
            return _lands.ItemsOf(biome);
        }
    }
}
