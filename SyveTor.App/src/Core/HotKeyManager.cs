/*
 * Registers a configurable set of global hot keys against one window handle through an injectable
 * Win32 backend, and turns incoming WM_HOTKEY messages into HotKeyPressed events. Callers attach a
 * target (an owned hidden message window, an existing HwndSource whose hook gets installed, or a
 * bare handle) and call SetEnabled(true), in either order, since attaching while enabled
 * re-registers at once. Every registration pass first unregisters everything, then gives each
 * binding an id counting up from BaseHotKeyId. Successes go into an id-to-binding map and failures
 * into a per-action error code. All shared state is guarded by one lock, while Dispose uses an
 * interlocked flag so its teardown runs only once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.Windows.Interop;

namespace SyveTor.App.Core;

public sealed class HotKeyManager : IDisposable {
    public const int WmHotKey = 0x0312;
    /// <summary>
    /// Default for every binding built by the factories: Ctrl+Alt held, plus NoRepeat, passed on to
    /// RegisterHotKey with the other modifier bits.
    /// </summary>
    public const HotKeyModifiers DefaultGlobalModifiers = HotKeyModifiers.Alt | HotKeyModifiers.Control | HotKeyModifiers.NoRepeat;

    // Common Windows Virtual-Key Codes
    public const uint VkTab = 0x09;
    public const uint VkEscape = 0x1B;
    public const uint VkSpace = 0x20;
    public const uint VkLeft = 0x25;
    public const uint VkRight = 0x27;
    public const uint VkF = 0x46;
    public const uint VkH = 0x48;
    public const uint VkI = 0x49;
    public const uint VkM = 0x4D;
    public const uint VkN = 0x4E;

    /// <summary>
    /// First id handed out by RegisterAllLocked; ids grow by one per binding in list order, so the
    /// seven default bindings take 0x4C46 through 0x4C4C.
    /// </summary>
    private const int BaseHotKeyId = 0x4C46;
    private readonly Lock _syncLock = new();
    private readonly IWin32HotKeyBackend _backend;
    /// <summary>
    /// Holds only bindings the backend accepted; its keys are exactly the ids UnregisterAllLocked
    /// must release and ProcessWindowMessage can match.
    /// </summary>
    private readonly Dictionary<int, HotKeyBinding> _registeredById = new();
    private readonly List<HotKeyBinding> _bindings;
    /// <summary>
    /// Last error code per action from the most recent registration pass; it is cleared on every
    /// unregister, so it never describes an earlier pass.
    /// </summary>
    private readonly Dictionary<HotKeyAction, int> _failedErrorsByAction = new();

    private HwndSource? _hwndSource;
    /// <summary>
    /// True only when the source was created by AttachOwnedMessageWindow, so that detaching
    /// disposes it; a caller-supplied source is unhooked but left alive.
    /// </summary>
    private bool _ownsHwndSource;
    private nint _targetHwnd;
    private bool _isEnabled;
    /// <summary>
    /// An int rather than a bool so Dispose can flip it atomically with Interlocked.Exchange and
    /// IsDisposed can read it without taking the lock.
    /// </summary>
    private int _disposed;

    public event EventHandler<HotKeyPressedEventArgs>? HotKeyPressed;

    public HotKeyManager(IEnumerable<HotKeyBinding>? bindings = null, IWin32HotKeyBackend? backend = null) {
        _backend = backend ?? Win32HotKeyBackend.Shared;
        // The supplied sequence is copied once, so later changes to it are not seen; null selects
        // the seven default bindings, which leave out the music keys.
        _bindings = bindings is not null ? bindings.ToList() : CreateDefaultBindings().ToList();
    }

    #region Properties

    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    public bool IsEnabled {
        get {
            using (_syncLock.EnterScope()) return _isEnabled;
        }
    }

    public IntPtr TargetWindowHandle {
        get {
            using (_syncLock.EnterScope()) return _targetHwnd;
        }
    }

    public IReadOnlyList<HotKeyBinding> Bindings => _bindings;

    public IReadOnlyCollection<HotKeyAction> RegisteredActions {
        get {
            using (_syncLock.EnterScope()) {
                // A fresh snapshot is built under the lock so callers can enumerate it while
                // registrations change.
                List<HotKeyAction> actions = new();
                actions.AddRange(_registeredById.Values.Select(static b => b.Action));
                return new ReadOnlyCollection<HotKeyAction>(actions);
            }
        }
    }

    public IReadOnlyDictionary<HotKeyAction, int> FailedActions {
        get {
            // Copied under the lock; the copy does not follow later registration passes.
            using (_syncLock.EnterScope()) return new Dictionary<HotKeyAction, int>(_failedErrorsByAction);
        }
    }

    #endregion

    #region Static Factories & Parsing

    public static IReadOnlyList<HotKeyBinding> CreateDefaultBindings(
        HotKeyModifiers modifiers = DefaultGlobalModifiers) {
        return new[] {
            new HotKeyBinding(HotKeyAction.TogglePlayPause, VkSpace, modifiers),
            new HotKeyBinding(HotKeyAction.PreviousPhoto, VkLeft, modifiers),
            new HotKeyBinding(HotKeyAction.NextPhoto, VkRight, modifiers),
            new HotKeyBinding(HotKeyAction.ToggleExif, VkI, modifiers),
            new HotKeyBinding(HotKeyAction.ToggleProgressBar, VkF, modifiers),
            new HotKeyBinding(HotKeyAction.ToggleBossKeyHide, VkH, modifiers),
            new HotKeyBinding(HotKeyAction.Escape, VkEscape, modifiers)
        };
    }

    public static IReadOnlyList<HotKeyBinding> CreateMusicBindings(
        HotKeyModifiers modifiers = DefaultGlobalModifiers) {
        return new[] {
            new HotKeyBinding(HotKeyAction.ToggleMusicMute, VkM, modifiers),
            new HotKeyBinding(HotKeyAction.NextMusicTrack, VkN, modifiers)
        };
    }

    /// <summary>
    /// Maps keys pressed while the app has focus, with no modifiers or registration involved;
    /// unlike the global defaults, ToggleBossKeyHide comes from Tab here rather than H, and the
    /// music keys M and N are included.
    /// </summary>
    public static bool TryMapVirtualKeyToLocalAction(uint virtualKey, out HotKeyAction action) {
        switch (virtualKey) {
            case VkSpace: action = HotKeyAction.TogglePlayPause; return true;
            case VkLeft: action = HotKeyAction.PreviousPhoto; return true;
            case VkRight: action = HotKeyAction.NextPhoto; return true;
            case VkI: action = HotKeyAction.ToggleExif; return true;
            case VkF: action = HotKeyAction.ToggleProgressBar; return true;
            case VkTab: action = HotKeyAction.ToggleBossKeyHide; return true;
            case VkEscape: action = HotKeyAction.Escape; return true;
            case VkM: action = HotKeyAction.ToggleMusicMute; return true;
            case VkN: action = HotKeyAction.NextMusicTrack; return true;
            default:
                action = default;
                return false;
        }
    }

    #endregion

    #region Attachments

    public void AttachOwnedMessageWindow() {
        ThrowIfDisposed();
        // A zero-size window with no style bits, used only as a target for hot key messages.
        HwndSourceParameters parameters = new("SyveTor.HotKeySink") {
            Width = 0,
            Height = 0,
            PositionX = 0,
            PositionY = 0,
            WindowStyle = 0
        };

        HwndSource windowSource = new(parameters);
        // Ownership is passed on, so a later attach or Dispose disposes this window.
        AttachHwndSource(windowSource, ownsSource: true);
    }

    public void AttachHwndSource(HwndSource hwndSource, bool ownsSource = false) {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(hwndSource);

        using (_syncLock.EnterScope()) {
            // Checked again inside the lock because Dispose may have run between the first check
            // and acquiring it.
            ThrowIfDisposed();
            bool wasEnabled = _isEnabled;
            // Hot keys must be released while _targetHwnd still holds the old handle;
            // DetachSourceLocked then zeroes it, so running these two calls the other way round
            // would clear the map without releasing the old registrations.
            UnregisterAllLocked();
            DetachSourceLocked();

            _hwndSource = hwndSource;
            _ownsHwndSource = ownsSource;
            _targetHwnd = hwndSource.Handle;
            // The hook routes this window's messages into ProcessWindowMessage; DetachSourceLocked
            // removes it again.
            _hwndSource.AddHook(ProcessWindowMessage);

            // Registration is repeated only if hot keys were on before the switch, so attaching
            // never enables them by itself.
            if (wasEnabled) {
                RegisterAllLocked();
            }
        }
    }

    public void AttachWindowHandle(IntPtr hwnd) {
        ThrowIfDisposed();
        if (hwnd == IntPtr.Zero) {
            throw new ArgumentException("Window handle must be non-zero.", nameof(hwnd));
        }

        using (_syncLock.EnterScope()) {
            ThrowIfDisposed();
            bool wasEnabled = _isEnabled;
            UnregisterAllLocked();
            DetachSourceLocked();

            // No hook is installed for a bare handle, so WM_HOTKEY reaches ProcessWindowMessage
            // only if the window's owner forwards its messages there.
            _targetHwnd = hwnd;
            if (wasEnabled) {
                RegisterAllLocked();
            }
        }
    }

    #endregion

    #region State Mutations

    /// <summary>
    /// Returns how many bindings are now registered: 0 when disabling, when no target is attached
    /// yet, or when every registration fails; the flag is stored even without a target, so a later
    /// attach registers right away.
    /// </summary>
    public int SetEnabled(bool enabled) {
        ThrowIfDisposed();
        using (_syncLock.EnterScope()) {
            ThrowIfDisposed();
            _isEnabled = enabled;
            if (!enabled) {
                UnregisterAllLocked();
                return 0;
            }

            if (_targetHwnd == IntPtr.Zero) {
                return 0;
            }

            return RegisterAllLocked();
        }
    }

    public int UpdateBindings(IEnumerable<HotKeyBinding> bindings) {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(bindings);
        using (_syncLock.EnterScope()) {
            ThrowIfDisposed();
            UnregisterAllLocked();
            // The list is replaced in place only after the old ids are released, since those ids
            // were tied to the previous bindings.
            _bindings.Clear();
            _bindings.AddRange(bindings);

            if (_isEnabled && _targetHwnd != IntPtr.Zero) {
                return RegisterAllLocked();
            }
            return 0;
        }
    }

    #endregion

    #region Win32 Message Pump

    public nint ProcessWindowMessage(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled) {
        if (msg != WmHotKey || IsDisposed) {
            return IntPtr.Zero;
        }

        // For WM_HOTKEY the wParam carries the id given at registration; unchecked keeps the
        // narrowing from throwing.
        int hotKeyId = unchecked((int)wParam);
        HotKeyBinding binding = default!;
        bool matched;

        using (_syncLock.EnterScope()) {
            // The lookup happens under the lock, but the event is raised after the lock is
            // released so handlers do not run while holding it; after disabling, the map is empty
            // and nothing matches.
            matched = _isEnabled && _registeredById.TryGetValue(hotKeyId, out binding!);
        }

        if (matched) {
            // Only matched ids mark the message handled, leaving other messages to later hooks on
            // the same window.
            handled = true;
            HotKeyPressed?.Invoke(this, new HotKeyPressedEventArgs(binding.Action, binding));
        }

        return IntPtr.Zero;
    }

    #endregion

    #region Internal Worker Machinery

    private int RegisterAllLocked() {
        // Starting from an empty map keeps a repeated call from leaving stale or duplicate
        // registrations.
        UnregisterAllLocked();

        if (_targetHwnd == IntPtr.Zero) {
            return 0;
        }

        int id = BaseHotKeyId;
        foreach (var binding in _bindings) {
            int currentId = id++;
            // Modifiers are cast straight to uint, so HotKeyModifiers values must carry the Win32
            // modifier bits; a failing binding still consumes its id, keeping ids tied to list
            // position.
            bool success = _backend.RegisterHotKey(_targetHwnd, currentId, (uint)binding.Modifiers, binding.VirtualKey);
            
            if (success) {
                _registeredById[currentId] = binding;
            } else {
                // Read right after the failed call so the code belongs to this binding; if two
                // failing bindings share an action, only the later code is kept.
                _failedErrorsByAction[binding.Action] = _backend.GetLastError();
            }
        }

        return _registeredById.Count;
    }

    private void UnregisterAllLocked() {
        if (_targetHwnd != IntPtr.Zero && _registeredById.Count > 0) {
            foreach (int hotKeyId in _registeredById.Keys) {
                // Errors are swallowed so one failed release neither stops the rest nor aborts a
                // detach or Dispose.
                try {
                    _backend.UnregisterHotKey(_targetHwnd, hotKeyId);
                } catch {
                    // Handle suppression during teardown
                }
            }
        }

        _registeredById.Clear();
        _failedErrorsByAction.Clear();
    }

    private void DetachSourceLocked() {
        if (_hwndSource != null) {
            _hwndSource.RemoveHook(ProcessWindowMessage);
            if (_ownsHwndSource) {
                _hwndSource.Dispose();
            }

            _hwndSource = null;
            _ownsHwndSource = false;
        }

        // Cleared even when no source was attached, which also drops a bare handle set by
        // AttachWindowHandle.
        _targetHwnd = IntPtr.Zero;
    }

    private void ThrowIfDisposed() {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
    }

    #endregion

    public void Dispose() {
        // Only the first caller goes on to tear down; later or concurrent calls return
        // immediately.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) {
            return;
        }

        using (_syncLock.EnterScope()) {
            _isEnabled = false;
            UnregisterAllLocked();
            DetachSourceLocked();
        }
    }
}
