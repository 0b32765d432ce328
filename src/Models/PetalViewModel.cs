/*
 * Holds one menu petal, which is either a single path or a submenu of child petals, and keeps
 * derived properties such as StatusText, IsEmpty and SubmenuLabel in step with it. Changing Path
 * or IsSubmenu raises every dependent property and reloads the icon. Child collection and child
 * property events are forwarded as changes to the aggregate properties. FromConfig and ToConfig
 * convert to and from MenuItemConfig. RefreshIcon shows any memory-cached icon at once, then
 * fetches the icon in the background and applies it only if nothing changed in the meantime.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Threading;
using RadialMenuApp.Services;

namespace RadialMenuApp.Models;

public sealed class PetalViewModel : INotifyPropertyChanged
{
    private ImageSource? _icon;
    private bool _isSubmenu;
    /// <summary>
    /// Bumped by every RefreshIcon call; a background load applies its icon only if this still
    /// matches the value it captured.
    /// </summary>
    private int _iconRevision;
    private string _displayName = "";
    private string _path = "";

    public PetalViewModel()
    {
        Children = new ObservableCollection<PetalViewModel>();
        Children.CollectionChanged += OnChildrenChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<PetalViewModel> Children { get; }

    public string DisplayName
    {
        get => _displayName;
        set
        {
            if (_displayName == value) return;
            _displayName = value;
            OnPropertyChanged();
        }
    }

    public string Path
    {
        get => _path;
        set
        {
            if (_path == value) return;
            _path = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasPath));
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(IsEmpty));
            RefreshIcon();
        }
    }

    public ImageSource? Icon
    {
        get => _icon;
        private set
        {
            if (ReferenceEquals(_icon, value)) return;
            _icon = value;
            OnPropertyChanged();
        }
    }

    public bool IsSubmenu
    {
        get => _isSubmenu;
        set
        {
            if (_isSubmenu == value) return;
            _isSubmenu = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(SubmenuLabel));
            RefreshIcon();
        }
    }

    public bool HasPath => !string.IsNullOrWhiteSpace(Path);

    /// <summary>
    /// Only children with a non-blank path count, so a submenu whose children are all blank is
    /// IsEmpty.
    /// </summary>
    public bool HasChildren => Children.Any(child => child.HasPath);

    public int FilledChildCount => Children.Count(child => child.HasPath);

    public bool IsEmpty => IsSubmenu ? !HasChildren : !HasPath;

    public string SubmenuLabel => FilledChildCount > 0 ? Localization.Strings.Format("SubmenuWithCount", FilledChildCount) : Localization.Strings.Get("Submenu");

    public string StatusText
    {
        get
        {
            // Checks run in order: submenu, blank path, web URL, then folder versus app or file.
            if (IsSubmenu) return FilledChildCount > 0 ? Localization.Strings.Format("SubmenuItemsCount", FilledChildCount) : Localization.Strings.Get("SubmenuEmpty");
            if (!HasPath) return Localization.Strings.Get("PetalFree");
            if (IconService.IsWebUrl(Path)) return Localization.Strings.Get("Site");
            return IconService.IsCachedFolder(Path) ? Localization.Strings.Get("Folder") : Localization.Strings.Get("AppOrFile");
        }
    }

    public static PetalViewModel FromConfig(MenuItemConfig config, bool allowChildren = true)
    {
        // Backing fields are set directly so that no notifications or icon loads fire before the
        // petal is complete.
        var item = new PetalViewModel
        {
            _displayName = config.DisplayName,
            _path = config.Path
        };

        if (allowChildren)
        {
            // Children are built without children of their own, so config nesting stops at one
            // level.
            foreach (var child in config.Children ?? [])
                item.Children.Add(FromConfig(child, allowChildren: false));
        }

        // A config whose children all have blank paths becomes a plain petal, not an empty
        // submenu.
        item._isSubmenu = item.Children.Any(child => child.HasPath);
        item.RefreshIcon();
        return item;
    }

    public MenuItemConfig ToConfig()
    {
        // A submenu saves an empty path and only its filled children, each without grandchildren;
        // a plain petal saves no children even if Children holds some.
        if (IsSubmenu)
        {
            return new MenuItemConfig
            {
                DisplayName = DisplayName,
                Path = "",
                Children = Children
                    .Where(child => child.HasPath)
                    .Select(child => new MenuItemConfig
                    {
                        DisplayName = child.DisplayName,
                        Path = child.Path,
                        Children = []
                    })
                    .ToList()
            };
        }

        return new MenuItemConfig
        {
            DisplayName = DisplayName,
            Path = Path,
            Children = []
        };
    }

    public void Clear()
    {
        // Invalidated before Path is cleared, while it still names the old entry; the Path setter
        // then sets Icon to null.
        IconService.InvalidateIcon(Path);
        Path = "";
        // Removed one by one, so each child's change handler is detached; a Reset lists no old items.
        while (Children.Count > 0) Children.RemoveAt(Children.Count - 1);
        IsSubmenu = false;
    }

    public void RefreshIcon()
    {
        var revision = ++_iconRevision;
        if (IsSubmenu || !HasPath)
        {
            Icon = null;
            return;
        }

        // The memory cache is read synchronously; the slower extraction
        // runs in a background task that calls back on the UI thread.
        var path = Path;
        Icon = IconService.GetMemoryIcon(path, 34);

        // CurrentDispatcher belongs to the calling thread, so the callback reaches the UI thread
        // only when RefreshIcon runs there.
        var dispatcher = Dispatcher.CurrentDispatcher;
        _ = Task.Run(async () =>
        {
            try
            {
                await IconService.EnsureIconCachedAsync(path, 34).ConfigureAwait(false);
                // Once the dispatcher is shutting down, the result is dropped.
                if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return;
                await dispatcher.InvokeAsync(() =>
                {
                    // Revision, path and submenu state are rechecked on the UI thread, so a slower
                    // earlier load cannot overwrite a newer icon. StatusText is raised too, so
                    // bindings re-read it once the path has been cached.
                    if (revision == _iconRevision && path == Path && !IsSubmenu)
                    {
                        Icon = IconService.GetMemoryIcon(path, 34);
                        OnPropertyChanged(nameof(StatusText));
                    }
                });
            }
            catch (OperationCanceledException)
            {
                // Shutdown/cancellation path: expected, not an error.
            }
            catch (Exception ex)
            {
                // Icon loading is best-effort; a failure must not crash the
                // background task or change petal state.
                Services.Log.Warn("Settings icon loading failed.", ex);
            }
        });
    }

    private void OnChildrenChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // A Reset arrives with no OldItems, so handlers on children removed that way would stay
        // attached.
        if (e.OldItems != null)
        {
            foreach (PetalViewModel old in e.OldItems)
                old.PropertyChanged -= OnChildPropertyChanged;
        }

        if (e.NewItems != null)
        {
            foreach (PetalViewModel added in e.NewItems)
                added.PropertyChanged += OnChildPropertyChanged;
        }

        RaiseChildAggregates();
    }

    private void OnChildPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other child properties, such as Icon, are not forwarded.
        if (e.PropertyName is nameof(Path) or nameof(DisplayName) or nameof(HasPath))
            RaiseChildAggregates();
    }

    private void RaiseChildAggregates()
    {
        OnPropertyChanged(nameof(HasChildren));
        OnPropertyChanged(nameof(FilledChildCount));
        OnPropertyChanged(nameof(SubmenuLabel));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(IsEmpty));
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
