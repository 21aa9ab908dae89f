using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Client;
using ALIVE.Server.World;
using JetBrains.Annotations;

namespace ALIVE.Client
{
    /// <summary>
    /// The world map of the world the player is standing in, painted in this game and kept in the editor's
    /// cache, one picture per world seed.
    /// </summary>
    /// <remarks>
    /// Painted from the world's own generator (see <see cref="MapSampling"/>) on a background thread by
    /// <see cref="ALIVE.Server.World.WorldMapPainter"/>.
    /// </remarks>
    internal sealed class LocalMap
    {
        /// <summary>
        /// The picture's width and height in pixels.
        /// </summary>
        internal const int Size = 4096;

        /// <summary>
        /// 10,500 m out from the middle.
        /// </summary>
        internal const double Radius = 10500d;

        /// <summary>
        /// Bumped when the format of what is drawn changes and a picture already on disk has to be thrown away.
        /// </summary>
        private const int PaintVersion = 1;
        /// <summary>
        /// _gate guards _cache, _name, _drawnMs, _progress and _painter. _stop is volatile because
        /// the painter thread reads it without the lock.
        /// </summary>
        private readonly IAliveLog _log;
        private EditorCache _cache;
        private Thread _painter;
        private volatile bool _stop;
        private long _drawnMs;
        private readonly object _gate = new object();

        /// <summary>The cache name of the picture for the current world, or empty.</summary>
        private string _name = string.Empty;

        /// <summary>-1 when not running, else the share of the rows in so far.</summary>
        private double _progress = -1d;

        internal LocalMap([NotNull] IAliveLog log)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>The cache name of the picture once it is drawn, else null.</summary>
        [CanBeNull]
        internal string Ready
        {
            get
            {
                lock (_gate)
                {
                    return _drawnMs > 0 && _name.Length > 0 ? _name : null;
                }
            }
        }

        /// <summary>When it was drawn, 0 until it is.</summary>
        internal long DrawnMs
        {
            get
            {
                lock (_gate)
                {
                    return _drawnMs;
                }
            }
        }

        /// <summary>The share of the rows in, or null once it is drawn or not being drawn.</summary>
        [CanBeNull]
        internal double? Progress
        {
            get
            {
                lock (_gate)
                {
                    return _progress < 0d ? (double?)null : _progress;
                }
            }
        }

        /// <summary>
        /// Asks for the current world's picture: nothing when it is drawn or being drawn, the cached file when
        /// there is one, else a new render on a background thread.
        /// </summary>
        internal void Want([NotNull] EditorCache cache)
        {
            if (cache is null)
            {
                return;
            }

            WorldGenerator generator = WorldGenerator.instance;
            string seed = ZNet.World?.m_seedName ?? string.Empty;
            if (generator is null || seed.Length == 0)
            {
                return;
            }

            // One name per seed and size. A seed "Ab c" gives "map-local-v1-4096-Ab_20c.png".
            string name = "map-local-v" + PaintVersion + "-" + Size + "-" + Safe(seed) + ".png";
            lock (_gate)
            {
                // The same world, already drawn or still painting: nothing to do.
                if (string.Equals(name, _name, StringComparison.Ordinal)
                    && (_drawnMs > 0 || (_painter != null && _painter.IsAlive)))
                {
                    return;
                }

                if (_painter != null && _painter.IsAlive)
                {
                    _stop = true;
                }

                _cache = cache;
                _name = name;
                _drawnMs = 0L;
                _progress = -1d;
                if (cache.Has(name))
                {
                    try
                    {
                        // A cached file counts as drawn at its last write time. If that time
                        // cannot be read, the picture is painted again.
                        _drawnMs = new DateTimeOffset(
                            File.GetLastWriteTimeUtc(Path.Combine(cache.Folder, name))).ToUnixTimeMilliseconds();
                        return;
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                    }
                }

                _progress = 0d;
                // The sampler is built here, and the generator is then asked from the painter
                // thread.
                Func<double, double, MapSample> sample = MapSampling.Sampler(generator);
                _stop = false;
                _painter = new Thread(() => Paint(cache, name, sample))
                {
                    IsBackground = true,
                    Priority = ThreadPriority.BelowNormal,
                    Name = "ALIVE editor map"
                };
                _painter.Start();
            }
        }

        /// <summary>The picture in view, or null.</summary>
        [CanBeNull]
        internal byte[] Read()
        {
            EditorCache cache;
            string name;
            lock (_gate)
            {
                cache = _cache;
                name = _drawnMs > 0 ? _name : null;
            }

            return cache != null && name != null ? cache.Read(name) : null;
        }

        /// <summary>Asks a running render to stop.</summary>
        internal void Stop()
        {
            _stop = true;
        }

        private void Paint(EditorCache cache, string name, Func<double, double, MapSample> sample)
        {
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                // Starts at Size*Size*3/2 bytes, 25,165,824 for 4096.
                using (MemoryStream png = new MemoryStream(Size * Size * 3 / 2))
                {
                    bool finished = WorldMapPainter.Paint(png, Size, Radius, sample, p =>
                    {
                        lock (_gate)
                        {
                            // Only the render for the current name reports progress.
                            if (string.Equals(name, _name, StringComparison.Ordinal))
                            {
                                _progress = p;
                            }
                        }
                    }, () => _stop);
                    // A stopped render writes nothing and leaves the state as it is.
                    if (!finished)
                    {
                        return;
                    }

                    cache.Write(name, png.ToArray());
                    lock (_gate)
                    {
                        if (!string.Equals(name, _name, StringComparison.Ordinal))
                        {
                            // The world changed while this was painting: the file stays under its own name,
                            // and the next Want finds it.
                            return;
                        }

                        // The drawn time is set only if the write actually left a file.
                        _drawnMs = cache.Has(name) ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : 0L;
                        _progress = -1d;
                    }

                    // Integer division, so seconds and MB are rounded down, and a picture under 1
                    // MB shows 0 MB.
                    _log.Info("ALIVE editor: painted the world map in this game in " + (watch.ElapsedMilliseconds / 1000)
                        + " s (" + (png.Length / (1 << 20)) + " MB), kept for this seed.");
                }
            }
            catch (Exception ex)
            {
                // On failure Progress goes back to null, and _drawnMs stays 0, so Ready stays
                // null.
                lock (_gate)
                {
                    _progress = -1d;
                }

                _log.Warning("ALIVE editor: the world map could not be painted in this game, so the editor shows the server's smaller copy: " + ex.Message);
            }
        }

        /// <summary>
        /// Keeps at most 48 characters. Letters and digits stay; any other character becomes '_'
        /// and its hex code, so '-' becomes "_2d".
        /// </summary>
        private static string Safe(string seed)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in seed.Take(48))
            {
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
                {
                    sb.Append(c);
                }
                else
                {
                    sb.Append('_').Append(((int)c).ToString("x", CultureInfo.InvariantCulture));
                }
            }

            return sb.ToString();
        }
    }
}
