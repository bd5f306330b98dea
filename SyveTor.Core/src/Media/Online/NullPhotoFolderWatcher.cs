/*
 * A single shared instance stands in for a photo folder watcher that watches nothing: it reports
 * not running, zero watchers and no root paths, and its Start, Stop and Dispose calls do nothing.
 */
using System;
using System.Collections.Generic;

namespace SyveTor.Core.Media.Online;

/// <summary>
/// No-op watcher instance used by local services when online slideshows disable local folder watching.
/// </summary>
public sealed class NullPhotoFolderWatcher : IPhotoFolderWatcher, IDisposable
{
    private NullPhotoFolderWatcher()
    {
    }

    public static NullPhotoFolderWatcher Instance { get; } = new NullPhotoFolderWatcher();

    public bool IsRunning => false;

    public int ActiveWatcherCount => 0;

    public IReadOnlyList<string> WatchedRootPaths => Array.Empty<string>();

    /// <summary>
    /// Handlers passed to add are dropped, so subscribers are never called, and remove needs no
    /// matching add.
    /// </summary>
    public event EventHandler<PhotoLibraryChangeBatch>? ChangesDetected
    {
        add { }
        remove { }
    }

    public event EventHandler<Exception?>? RescanRequested
    {
        add { }
        remove { }
    }

    public void Start()
    {
    }

    public void Stop()
    {
    }

    public void Dispose()
    {
    }
}
