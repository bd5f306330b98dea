/*
 * Keeps the playback order for a list of track paths in Sequential, Shuffle and RepeatOne modes.
 * The track list is deduplicated, and _order holds indices into it that are rebuilt, and
 * reshuffled in Shuffle mode, on every full pass; _cursor points into _order. MoveNext records
 * each departed track in a bounded history, which MovePrevious consumes before falling back to
 * stepping the cursor. Every public member takes the same lock, so calls from several threads see
 * consistent state.
 */
using SyveTor.Core.Config.Models;

namespace SyveTor.Core.Audio;

/// <summary>
/// Tracks the ordered background music queue for a single screensaver session.
/// </summary>
public sealed class MusicPlaylistQueue
{
    public const int MaxHistoryDepth = 200;

    private readonly Lock _sync = new();
    private readonly Random _random;
    private readonly List<string> _tracks = [];
    /// <summary>
    /// Permutation of indices into _tracks; it is the identity unless the mode is Shuffle.
    /// </summary>
    private readonly List<int> _order = [];
    private readonly List<string> _history = [];

    private MusicPlayOrder _playOrder = MusicPlayOrder.Shuffle;
    /// <summary>
    /// A value of -1 means no track has been selected yet, so the first MoveNext lands on slot 0.
    /// </summary>
    private int _cursor = -1;
    private string? _currentTrackPath;

    public MusicPlaylistQueue(int? randomSeed = null)
    {
        // A fixed seed makes shuffle orders repeatable; otherwise the shared generator is used.
        _random = randomSeed.HasValue ? new Random(randomSeed.Value) : Random.Shared;
    }

    public int Count
    {
        get
        {
            using (_sync.EnterScope())
            {
                return _tracks.Count;
            }
        }
    }

    public string? CurrentTrackPath
    {
        get
        {
            using (_sync.EnterScope())
            {
                return _currentTrackPath;
            }
        }
    }

    public MusicPlayOrder PlayOrder
    {
        get
        {
            using (_sync.EnterScope())
            {
                return _playOrder;
            }
        }
    }

    /// <summary>
    /// Drops blank paths, deduplicates the rest ignoring case, and clears history. If the current
    /// track survives in the new list, the cursor moves to its slot so playback continues after it;
    /// otherwise the queue restarts from nothing.
    /// </summary>
    public void SetTracks(IReadOnlyList<string>? trackPaths, MusicPlayOrder playOrder)
    {
        using (_sync.EnterScope())
        {
            _playOrder = playOrder;
            _tracks.Clear();
            _history.Clear();

            if (trackPaths is not null)
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var path in trackPaths)
                {
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        continue;
                    }

                    if (seen.Add(path))
                    {
                        _tracks.Add(path);
                    }
                }
            }

            if (_tracks.Count == 0)
            {
                _order.Clear();
                _cursor = -1;
                _currentTrackPath = null;
                return;
            }

            RebuildOrderLocked();

            if (_currentTrackPath is not null)
            {
                var index = _tracks.FindIndex(p =>
                    string.Equals(p, _currentTrackPath, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    var orderIndex = _order.IndexOf(index);
                    _cursor = orderIndex >= 0 ? orderIndex : -1;
                    return;
                }
            }

            _cursor = -1;
            _currentTrackPath = null;
        }
    }

    public void SetPlayOrder(MusicPlayOrder playOrder)
    {
        using (_sync.EnterScope())
        {
            if (_playOrder == playOrder)
            {
                return;
            }

            _playOrder = playOrder;
            if (_tracks.Count == 0)
            {
                return;
            }

            RebuildOrderLocked();
            if (_currentTrackPath is not null)
            {
                var index = _tracks.FindIndex(p =>
                    string.Equals(p, _currentTrackPath, StringComparison.OrdinalIgnoreCase));
                // If the current track is no longer found, the cursor is left at -1, so the next
                // MoveNext starts the new order from its first slot.
                _cursor = index >= 0 ? _order.IndexOf(index) : -1;
            }
        }
    }

    /// <summary>
    /// Advances to the next track. For <see cref="MusicPlayOrder.RepeatOne"/> the same track is
    /// returned unless <paramref name="userInitiated"/> is true (manual Next skips repeat-one).
    /// </summary>
    public string? MoveNext(bool userInitiated = false)
    {
        using (_sync.EnterScope())
        {
            if (_tracks.Count == 0)
            {
                _currentTrackPath = null;
                return null;
            }

            // Automatic advance in RepeatOne returns the current track without touching history or
            // the cursor.
            if (!userInitiated && _playOrder == MusicPlayOrder.RepeatOne && _currentTrackPath is not null)
            {
                return _currentTrackPath;
            }

            if (_currentTrackPath is not null)
            {
                PushHistoryLocked(_currentTrackPath);
            }

            _cursor++;
            // Past the last slot a fresh order is built, so each Shuffle pass gets a new
            // permutation.
            if (_cursor >= _order.Count)
            {
                var lastTrackPath = _currentTrackPath;
                RebuildOrderLocked();
                _cursor = 0;

                // Prevents the same track from playing twice across a pass boundary. With tracks
                // A,B,C, last played C and a new order [2,0,1], the first two slots swap to
                // [0,2,1], so A plays next.
                if (_playOrder == MusicPlayOrder.Shuffle && _tracks.Count > 1 &&
                    lastTrackPath is not null &&
                    string.Equals(_tracks[_order[0]], lastTrackPath, StringComparison.OrdinalIgnoreCase))
                {
                    (_order[0], _order[1]) = (_order[1], _order[0]);
                }
            }

            _currentTrackPath = _tracks[_order[_cursor]];
            return _currentTrackPath;
        }
    }

    public string? MovePrevious()
    {
        using (_sync.EnterScope())
        {
            if (_tracks.Count == 0)
            {
                _currentTrackPath = null;
                return null;
            }

            // A history entry whose track has left the list is discarded, and the call falls
            // through to stepping back.
            if (_history.Count > 0)
            {
                var previous = _history[^1];
                _history.RemoveAt(_history.Count - 1);
                var historyIndex = _tracks.FindIndex(p =>
                    string.Equals(p, previous, StringComparison.OrdinalIgnoreCase));
                if (historyIndex >= 0)
                {
                    var orderIndex = _order.IndexOf(historyIndex);
                    if (orderIndex >= 0)
                    {
                        _cursor = orderIndex;
                    }

                    _currentTrackPath = _tracks[historyIndex];
                    return _currentTrackPath;
                }
            }

            // Stepping back from slot 0, or from -1 when nothing has played yet, wraps to the last
            // slot.
            if (_cursor <= 0)
            {
                _cursor = _order.Count - 1;
            }
            else
            {
                _cursor--;
            }

            _currentTrackPath = _tracks[_order[_cursor]];
            return _currentTrackPath;
        }
    }

    /// <summary>
    /// Fisher–Yates shuffle: for each i from the end down to 1, it swaps with a random j in [0, i].
    /// This gives each permutation an equal chance when the generator is uniform.
    /// </summary>
    private void RebuildOrderLocked()
    {
        _order.Clear();
        for (var i = 0; i < _tracks.Count; i++)
        {
            _order.Add(i);
        }

        if (_playOrder != MusicPlayOrder.Shuffle || _order.Count <= 1)
        {
            return;
        }

        for (var i = _order.Count - 1; i > 0; i--)
        {
            var j = _random.Next(i + 1);
            (_order[i], _order[j]) = (_order[j], _order[i]);
        }
    }

    /// <summary>
    /// The 201st entry drops the oldest one, keeping at most MaxHistoryDepth entries.
    /// </summary>
    private void PushHistoryLocked(string trackPath)
    {
        _history.Add(trackPath);
        if (_history.Count > MaxHistoryDepth)
        {
            _history.RemoveAt(0);
        }
    }
}
