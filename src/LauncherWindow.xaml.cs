/*
 * Runs the launcher window: it opens at a screen point clamped to that monitor's working area and
 * shows favorites and top-level folders, or name matches while the search box has text. Folders
 * open in a flyout. `_apps` holds the program catalog, `_openFolder` the folder shown in the
 * flyout, and `_draft` the menu being edited; `Redraw` rebuilds every list from these and the
 * settings. `RefreshAppsAsync` loads the catalog, sets up folders on first use and redraws, then
 * redraws again once icons arrive. The menu editor changes only `_draft`, which reaches
 * `_app.Settings` when Save succeeds; `Dismiss`, Cancel and `OpenSettings` all discard it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace SpotStart;

public partial class LauncherWindow : Window
{
    /// <summary>
    /// Custom drag formats for the menu editor. A folder row carries its folder Id under one and a
    /// program row carries its app Id under the other, so `Menu_DragOver` can tell an internal move
    /// from dropped files.
    /// </summary>
    private const string FolderFormat = "SpotStart.Folder";
    private const string LinkFormat = "SpotStart.Link";
    private readonly App _app;
    /// <summary>
    /// Program catalog from the last `RefreshAppsAsync`; empty until that first load finishes.
    /// </summary>
    private List<AppEntry> _apps = [];
    /// <summary>
    /// Folder shown in the flyout, or null when the flyout is closed; `Redraw` finds it again by Id
    /// in the current settings.
    /// </summary>
    private ProgramFolder? _openFolder;
    /// <summary>
    /// Non-null only while the menu editor page is open. It also stops deactivation from hiding the
    /// window.
    /// </summary>
    private MenuDraft? _draft;
    /// <summary>
    /// Press position and row from mouse-down in an editor list; the row is cleared as soon as a
    /// drag starts, so one press starts at most one drag.
    /// </summary>
    private Point _dragFrom;
    private ListBoxItem? _dragRow;

    public LauncherWindow(App app)
    {
        _app = app;
        InitializeComponent();
        // A handle from the start lets ShowAt convert screen pixels before the first show.
        new WindowInteropHelper(this).EnsureHandle();
        // The flyout mixes `FolderRow` wrappers and `AppEntry` items, so each item gets its
        // template and row style from a selector.
        FlyoutView.Items.ItemTemplateSelector = new FolderContentTemplateSelector((DataTemplate)FindResource("FolderRowTemplate"), (DataTemplate)FindResource("AppTemplate"));
        FlyoutView.Items.ItemContainerStyleSelector = new FolderContentStyleSelector((Style)FindResource("FolderRowStyle"), (Style)FindResource("AppRowStyle"));
        FlyoutView.Items.MouseLeftButtonUp += List_Click;
        ApplyLayout();
        Redraw();
    }

    /// <summary>
    /// `Environment.TickCount64` in milliseconds at the last `Dismiss`.
    /// </summary>
    internal long LastHidden { get; private set; }
    internal bool IsEditingMenu => _draft is not null;

    internal void ShowAtCursor()
    {
        var cursor = System.Windows.Forms.Cursor.Position;
        ShowAt(cursor.X, cursor.Y);
    }

    /// <summary>
    /// Takes screen pixels. The working area and the point are converted to device-independent
    /// units before clamping. For example, at 150% scaling x=1500 becomes 1000 and a 1920-pixel
    /// right edge becomes 1280; with Width 400, Left = max(0, min(1000, 880)) = 880, so the window
    /// stays fully on screen.
    /// </summary>
    internal void ShowAt(int x, int y)
    {
        var area = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(x, y)).WorkingArea;
        var fromDevice = PresentationSource.FromVisual(this)!.CompositionTarget!.TransformFromDevice;
        var topLeft = fromDevice.Transform(new Point(area.Left, area.Top));
        var bottomRight = fromDevice.Transform(new Point(area.Right, area.Bottom));
        var at = fromDevice.Transform(new Point(x, y));
        Left = Math.Max(topLeft.X, Math.Min(at.X, bottomRight.X - Width));
        Top = Math.Max(topLeft.Y, Math.Min(at.Y, bottomRight.Y - Height));
        Show();
        Activate();
        Search.Focus();
    }

    /// <summary>
    /// Clears the draft first, so unsaved menu edits are lost. It then returns to the home page
    /// with an empty search before hiding.
    /// </summary>
    internal void Dismiss()
    {
        _draft = null;
        CloseFlyout();
        ShowPage(Home);
        Search.Clear();
        Status.Visibility = Visibility.Collapsed;
        Hide();
        LastHidden = Environment.TickCount64;
    }

    internal void ShowStatus(string text)
    {
        Status.Text = text;
        Status.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Shows the window at the cursor if it is hidden. It checks the radio button whose Tag equals
    /// the saved click mode and drops any draft; `MenuCancel_Click` relies on this to discard
    /// edits.
    /// </summary>
    internal void OpenSettings()
    {
        if (!IsVisible)
        {
            ShowAtCursor();
        }
        foreach (var choice in ClickModes.Children.OfType<RadioButton>())
        {
            choice.IsChecked = Equals(choice.Tag, _app.Settings.ClickMode);
        }
        ShowTitleBarBox.IsChecked = _app.Settings.ShowTitleBar;
        ShowSearchBarBox.IsChecked = _app.Settings.ShowSearchBar;
        _draft = null;
        ShowPage(SettingsPage);
    }

    /// <summary>
    /// Order matters: the catalog loads first, then folder setup (saved only when `Initialize`
    /// reports a change), then the draft's app list, then a redraw without icons. A second redraw
    /// follows once the icons are loaded.
    /// </summary>
    internal async Task RefreshAppsAsync()
    {
        _apps = await AppCatalog.LoadAsync(_app.Settings.CustomPrograms, _app.Store.Log);
        if (ProgramFolders.Initialize(_app.Settings, _apps))
        {
            _app.SaveSettings();
        }
        _draft?.RefreshApps(_apps);
        Redraw();
        // Each icon is assigned through the window's Dispatcher, so the property is set on the UI
        // thread.
        await AppCatalog.LoadIconsAsync(_apps, (app, icon) => Dispatcher.InvokeAsync(() => app.Icon = icon));
        Redraw();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing only hides; Quit in the tray ends the program.
        e.Cancel = true;
        Dismiss();
        base.OnClosing(e);
    }

    /// <summary>
    /// A search counts only when the trimmed text is non-empty; it replaces the home lists and
    /// closes the flyout. Favorites are listed in catalog order, and only ids found in the catalog
    /// appear.
    /// </summary>
    private void Redraw()
    {
        var searching = Search.Text.Trim().Length > 0;
        Results.Visibility = searching ? Visibility.Visible : Visibility.Collapsed;
        Lists.Visibility = searching ? Visibility.Collapsed : Visibility.Visible;
        Results.ItemsSource = searching ? AppSearch.Filter(_apps, Search.Text) : null;
        FavoriteList.ItemsSource = _apps.Where(a => _app.Settings.Favorites.Contains(a.Id)).ToList();
        FolderList.ItemsSource = ProgramFolders.Children(_app.Settings.Folders, null);
        // Looked up by Id so the flyout shows the folder instance now in settings; a folder no
        // longer there closes the flyout.
        var open = _openFolder is null ? null : _app.Settings.Folders.FirstOrDefault(f => f.Id == _openFolder.Id);
        if (open is null || searching)
        {
            CloseFlyout();
        }
        else
        {
            ShowFolder(open);
        }
        // The editor lists are rebuilt too, so new catalog data reaches an open editor.
        if (_draft is not null)
        {
            DrawMenu();
        }
    }

    private void ApplyLayout()
    {
        TitleBar.Visibility = _app.Settings.ShowTitleBar ? Visibility.Visible : Visibility.Collapsed;
        Search.Visibility = _app.Settings.ShowSearchBar ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Exactly one of the three pages is visible. Leaving Home also closes the flyout, which
    /// belongs to the home lists.
    /// </summary>
    private void ShowPage(FrameworkElement page)
    {
        foreach (var each in new FrameworkElement[] { Home, SettingsPage, MenuPage })
        {
            each.Visibility = each == page ? Visibility.Visible : Visibility.Collapsed;
        }
        if (page != Home)
        {
            CloseFlyout();
        }
    }

    /// <summary>
    /// On success the window hides. On failure the full exception is logged and the message is
    /// shown while the window stays open.
    /// </summary>
    private void Launch(AppEntry app)
    {
        try
        {
            AppCatalog.Launch(app);
            Dismiss();
        }
        catch (Exception ex)
        {
            _app.Store.Log(ex.ToString());
            ShowStatus($"Couldn't open {app.Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// The flyout's vertical offset is the clicked row's Y within `FolderList`, which lines it up
    /// with that row.
    /// </summary>
    private void OpenFolder(ProgramFolder folder, UIElement row)
    {
        // Placed against the list, not the row: a redraw replaces the rows while the flyout stays open.
        Flyout.PlacementTarget = FolderList;
        Flyout.VerticalOffset = row.TranslatePoint(new Point(), FolderList).Y;
        ShowFolder(folder);
        Flyout.IsOpen = true;
    }

    /// <summary>
    /// Subfolders come first, wrapped in `FolderRow`, followed by the folder's member apps. The
    /// wrapper lets `List_Click` navigate within the flyout instead of reopening it.
    /// </summary>
    private void ShowFolder(ProgramFolder folder)
    {
        _openFolder = folder;
        Breadcrumb.ItemsSource = ProgramFolders.PathTo(_app.Settings.Folders, folder);
        var items = ProgramFolders.Children(_app.Settings.Folders, folder.Id).Select(f => (object)new FolderRow(f))
            .Concat(ProgramFolders.Members(folder, _apps)).ToList();
        FlyoutView.Items.ItemsSource = items;
        FlyoutView.Empty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CloseFlyout()
    {
        Flyout.IsOpen = false;
        _openFolder = null;
    }

    /// <summary>
    /// Clicks outside any row find no container, leaving `row` null, so nothing happens. Top-level
    /// folders arrive as bare `ProgramFolder` items and open the flyout.
    /// </summary>
    private void List_Click(object sender, MouseButtonEventArgs e)
    {
        var row = ((ItemsControl)sender).ContainerFromElement((DependencyObject)e.OriginalSource) as FrameworkElement;
        switch (row?.DataContext)
        {
            case AppEntry app:
                Launch(app);
                break;
            case FolderRow sub:
                ShowFolder(sub.Folder);
                break;
            case ProgramFolder folder:
                OpenFolder(folder, row);
                break;
        }
    }

    private void Crumb_Click(object sender, RoutedEventArgs e) => ShowFolder((ProgramFolder)((FrameworkElement)sender).DataContext);

    /// <summary>
    /// Shows a filled star for a favorite and a hollow one otherwise, read when the row loads.
    /// </summary>
    private void Star_Loaded(object sender, RoutedEventArgs e)
    {
        var star = (Button)sender;
        star.Content = _app.Settings.Favorites.Contains(((AppEntry)star.DataContext).Id) ? "\u2605" : "\u2606";
    }

    /// <summary>
    /// Toggles the favorite: `Remove` returns false when the id is absent, and only then is it
    /// added. The redraw reloads the star glyphs.
    /// </summary>
    private void Star_Click(object sender, RoutedEventArgs e)
    {
        var id = ((AppEntry)((FrameworkElement)sender).DataContext).Id;
        if (!_app.Settings.Favorites.Remove(id))
        {
            _app.Settings.Favorites.Add(id);
        }
        _app.SaveSettings();
        Redraw();
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e) => Redraw();

    /// <summary>
    /// Enter launches the first match; with no matches the key is left alone.
    /// </summary>
    private void Search_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Results.Items.Count > 0)
        {
            Launch((AppEntry)Results.Items[0]);
            e.Handled = true;
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Dismiss();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Inspect mode and the menu editor keep the window open when focus moves elsewhere. Otherwise
    /// `Dismiss` would throw away the draft.
    /// </summary>
    private void Window_Deactivated(object? sender, EventArgs e)
    {
        if (IsVisible && !_app.InspectMode && !IsEditingMenu)
        {
            Dismiss();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Dismiss();

    private void Settings_Click(object sender, RoutedEventArgs e) => OpenSettings();

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        ShowPage(Home);
        Search.Focus();
    }

    /// <summary>
    /// The chosen mode comes from the radio button's Tag. It is applied before being saved.
    /// </summary>
    private void ClickMode_Click(object sender, RoutedEventArgs e)
    {
        _app.Settings.ClickMode = (ClickMode)((FrameworkElement)sender).Tag;
        _app.ApplyClickMode();
        _app.SaveSettings();
    }

    private void Layout_Click(object sender, RoutedEventArgs e)
    {
        _app.Settings.ShowTitleBar = ShowTitleBarBox.IsChecked == true;
        _app.Settings.ShowSearchBar = ShowSearchBarBox.IsChecked == true;
        ApplyLayout();
        _app.SaveSettings();
    }

    /// <summary>
    /// The editor works on a fresh draft built from the current settings and catalog.
    /// </summary>
    private void EditMenu_Click(object sender, RoutedEventArgs e)
    {
        _draft = new MenuDraft(_app.Settings, _apps);
        ShowPage(MenuPage);
        DrawMenu();
    }

    /// <summary>
    /// Folder held in the Tag of the selected editor row, or null when no row is selected.
    /// </summary>
    private ProgramFolder? SelectedFolder => (MenuFolders.SelectedItem as ListBoxItem)?.Tag as ProgramFolder;

    /// <summary>
    /// Rebuilds all four editor lists from the draft. `selectId` falls back to the current
    /// selection before the list is cleared, because clearing drops it.
    /// </summary>
    private void DrawMenu(string? selectId = null)
    {
        var draft = _draft!;
        selectId ??= SelectedFolder?.Id;
        MenuFolders.Items.Clear();
        foreach (var folder in ProgramFolders.InTreeOrder(draft.Settings.Folders))
        {
            // Indent grows 16 units per level; a folder two levels down (path length 3) gets a
            // left padding of 4 + 32 = 36.
            var depth = ProgramFolders.PathTo(draft.Settings.Folders, folder).Count - 1;
            MenuFolders.Items.Add(new ListBoxItem { Content = folder.Name, Tag = folder, Padding = new Thickness(4 + 16 * depth, 2, 4, 2) });
        }
        // When no folder has that Id, the selection is null and `DrawPrograms` leaves the program
        // list empty.
        MenuFolders.SelectedItem = MenuFolders.Items.Cast<ListBoxItem>().FirstOrDefault(row => ((ProgramFolder)row.Tag).Id == selectId);
        DrawPrograms();
        MenuFavorites.Items.Clear();
        foreach (var id in draft.Settings.Favorites)
        {
            // Favorites are matched to catalog names ignoring case. An id with no catalog entry is
            // shown as the raw id.
            var name = draft.Apps.FirstOrDefault(a => a.Id.Equals(id, StringComparison.OrdinalIgnoreCase))?.Name ?? id;
            MenuFavorites.Items.Add(new ListBoxItem { Content = name, Tag = id });
        }
        MenuAdded.Items.Clear();
        foreach (var program in draft.Settings.CustomPrograms)
        {
            MenuAdded.Items.Add(new ListBoxItem { Content = $"{program.Name}  ({program.Path})", Tag = program.Path });
        }
    }

    /// <summary>
    /// Lists the selected folder's members from the draft's app list. It does nothing when the
    /// editor is closed or no folder is selected.
    /// </summary>
    private void DrawPrograms()
    {
        MenuPrograms.Items.Clear();
        if (_draft is null || SelectedFolder is not { } folder)
        {
            return;
        }
        foreach (var app in ProgramFolders.Members(folder, _draft.Apps))
        {
            MenuPrograms.Items.Add(new ListBoxItem { Content = app.Name, Tag = app });
        }
    }

    private void MenuFolders_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        FolderName.Text = SelectedFolder?.Name ?? "";
        DrawPrograms();
    }

    /// <summary>
    /// Renames the draft folder and its row on every keystroke. Blank or duplicate names are caught
    /// later, by `TryApply`.
    /// </summary>
    private void FolderName_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (MenuFolders.SelectedItem is ListBoxItem { Tag: ProgramFolder folder } row)
        {
            folder.Name = FolderName.Text;
            row.Content = FolderName.Text;
        }
    }

    /// <summary>
    /// The new folder goes under the selected folder, or at the top level when none is selected. It
    /// is then selected, with its name ready to overwrite.
    /// </summary>
    private void NewFolder_Click(object sender, RoutedEventArgs e)
    {
        var folders = _draft!.Settings.Folders;
        var parentId = SelectedFolder?.Id;
        var folder = new ProgramFolder { Name = ProgramFolders.UniqueName(folders, parentId), ParentId = parentId };
        folders.Add(folder);
        DrawMenu(folder.Id);
        FolderName.Focus();
        FolderName.SelectAll();
    }

    /// <summary>
    /// The button's Tag names the list to remove from. The Id comes from the row: a folder's Id, an
    /// app's Id, or the string stored for favorites and added programs. Lists are redrawn only when
    /// `MenuEdits.Remove` reports a change.
    /// </summary>
    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        var kind = (RemovalKind)((FrameworkElement)sender).Tag;
        var list = kind switch
        {
            RemovalKind.Folder => MenuFolders,
            RemovalKind.FolderMember => MenuPrograms,
            RemovalKind.Favorite => MenuFavorites,
            _ => MenuAdded
        };
        if (_draft is null || list.SelectedItem is not ListBoxItem { Tag: { } tag })
        {
            return;
        }
        var id = tag switch { ProgramFolder folder => folder.Id, AppEntry app => app.Id, _ => (string)tag };
        if (MenuEdits.Remove(_draft.Settings, new MenuRemoval(kind, id, SelectedFolder?.Id)))
        {
            _draft.RefreshApps();
            DrawMenu();
        }
    }

    private void Menu_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragFrom = e.GetPosition(this);
        _dragRow = ((ItemsControl)sender).ContainerFromElement((DependencyObject)e.OriginalSource) as ListBoxItem;
    }

    /// <summary>
    /// A drag begins only with the left button held and movement past the system minimum on either
    /// axis. `DoDragDrop` then runs the drag until it ends.
    /// </summary>
    private void Menu_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        var moved = e.GetPosition(this) - _dragFrom;
        if (_dragRow is not { } row || e.LeftButton != MouseButtonState.Pressed ||
            (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance))
        {
            return;
        }
        _dragRow = null;
        var data = row.Tag is ProgramFolder folder ? new DataObject(FolderFormat, folder.Id) : new DataObject(LinkFormat, ((AppEntry)row.Tag).Id);
        DragDrop.DoDragDrop(row, data, DragDropEffects.Move);
    }

    /// <summary>
    /// Each list accepts its own internal format as a move. Anything else is judged by
    /// `FileImports` as a file drop.
    /// </summary>
    private void Menu_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(sender == MenuFolders ? FolderFormat : LinkFormat)
            ? DragDropEffects.Move
            : FileImports.Effect(e.Data, e.AllowedEffects);
        e.Handled = true;
    }

    /// <summary>
    /// Data that is not a folder Id is treated as dropped files and imported into the folder under
    /// the pointer. Dropping below all rows imports into no folder.
    /// </summary>
    private void MenuFolders_Drop(object sender, DragEventArgs e)
    {
        var row = MenuFolders.ContainerFromElement((DependencyObject)e.OriginalSource) as ListBoxItem;
        var target = row?.Tag as ProgramFolder;
        if (e.Data.GetData(FolderFormat) is not string id)
        {
            ImportFiles(e, target);
            return;
        }
        // The upper half of a folder puts the moved one before it, the lower half inside it.
        var destination = target is null ? new FolderDestination(null)
            : e.GetPosition(row).Y < row!.ActualHeight / 2 ? new FolderDestination(target.ParentId, target.Id)
            : new FolderDestination(target.Id);
        // A refused move shows its reason. The menu is still redrawn with the dragged folder
        // selected.
        if (!FolderMoves.TryMove(_draft!.Settings.Folders, id, destination, out var error))
        {
            ShowStatus(error!);
        }
        DrawMenu(id);
    }

    private void MenuPrograms_Drop(object sender, DragEventArgs e)
    {
        var folder = SelectedFolder;
        if (e.Data.GetData(LinkFormat) is not string id)
        {
            ImportFiles(e, folder);
            return;
        }
        // Dropping on a program places the dragged one before it; dropping on empty space gives a
        // null `before`, which places it at the end.
        var before = (MenuPrograms.ContainerFromElement((DependencyObject)e.OriginalSource) as ListBoxItem)?.Tag as AppEntry;
        // A program row is only there to drag while its folder is selected.
        if (!LinkMoves.TryMove(folder!, id, before?.Id, _draft!.Apps))
        {
            ShowStatus("That program is no longer in this folder.");
        }
        DrawPrograms();
    }

    /// <summary>
    /// Adds dropped paths to the draft, into `folder` or, when that is null, a folder chosen by
    /// `FileImports`. The counts come back in `result`.
    /// </summary>
    private void ImportFiles(DragEventArgs e, ProgramFolder? folder)
    {
        var draft = _draft!;
        var result = FileImports.Add(draft.Settings, draft.Apps, FileImports.DroppedPaths(e.Data), folder);
        // Only paths are recorded, so the source must not take the drop for a move.
        e.Effects = result.Ids.Count == 0 ? DragDropEffects.None : FileImports.Effect(e.Data, e.AllowedEffects);
        if (result.Ids.Count == 0)
        {
            ShowStatus("Nothing that was dropped could be added.");
            return;
        }
        draft.RefreshApps();
        DrawMenu(result.Folder.Id);
        ShowStatus($"Added {result.Added} to {result.Folder.Name}; skipped {result.Skipped}.");
    }

    /// <summary>
    /// A failed `TryApply` keeps the draft and shows why. On success the draft is cleared, the
    /// settings are saved and the catalog reloads so that added or removed programs show up.
    /// </summary>
    private async void MenuSave_Click(object sender, RoutedEventArgs e)
    {
        if (!_draft!.TryApply(_app.Settings, out var error))
        {
            ShowStatus(error!);
            return;
        }
        _draft = null;
        _app.SaveSettings();
        Status.Visibility = Visibility.Collapsed;
        OpenSettings();
        Redraw();
        await RefreshAppsAsync();
    }

    /// <summary>
    /// `OpenSettings` drops the draft, so Cancel discards every edit.
    /// </summary>
    private void MenuCancel_Click(object sender, RoutedEventArgs e) => OpenSettings();
}
