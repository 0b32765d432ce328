using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using RadialMenuApp.Localization;
using RadialMenuApp.Models;
using RadialMenuApp.Services;

namespace RadialMenuApp;

public partial class SettingsWindow : Window
{
    // A new submenu gets this many blank child slots to fill.
    private const int SubmenuSlotCount = 6;
    private static readonly string[] Languages =
        [Strings.SystemLanguage, Strings.English, Strings.Russian, "de", "es", "pt-BR", "fr"];

    private readonly AppConfig _config;
    private readonly LicenseService _license;
    private readonly Action _saved;
    private readonly ObservableCollection<PetalViewModel> _slots;

    public SettingsWindow(AppConfig config, LicenseService license, Action saved)
    {
        _config = config;
        _license = license;
        _saved = saved;
        InitializeComponent();
        _slots = [.. config.Items.Select(item => PetalViewModel.FromConfig(item))];
        SlotList.ItemsSource = _slots;
        MenuSizeSlider.Minimum = AppConfig.MinMenuSize;
        MenuSizeSlider.Maximum = AppConfig.MaxMenuSize;
        DustSlider.Maximum = AppConfig.MaxDustAmount;
        MenuSizeSlider.Value = config.GetMenuSize();
        DustSlider.Value = config.GetDustAmount();
        MagneticBox.IsChecked = config.MagneticHover;
        ShockwaveBox.IsChecked = config.ClickShockwave;
        FillChoices(config.GetMenuAnimation(), config.GetCloseEffect(), config.GetPetalShape(), config.Language);
        UpdateLicenseView();
    }

    public void ShowLicenseSection()
    {
        Sections.SelectedItem = LicenseSection;
        Show();
        Activate();
    }

    /// <summary>Shows the licence as LicenseService sees it now.</summary>
    public void UpdateLicenseView()
    {
        var state = _license.CurrentState;
        var status = state.Status switch
        {
            LicenseAccessStatus.Active => Strings.Get(state.IsTrial ? "StatusTrial" : "StatusActive"),
            LicenseAccessStatus.Expired => Strings.Get("StatusExpired"),
            LicenseAccessStatus.Invalid => Strings.Get("StatusInvalid"),
            _ => Strings.Get("StatusNotStarted")
        };
        LicenseStatus.Text = string.IsNullOrWhiteSpace(state.Message) ? status : $"{status}: {state.Message}";
        var remaining = _license.RemainingAccess;
        LicenseRemaining.Text = !state.HasAccess ? string.Empty
            : !state.IsTrial && state.OfflineAccess ? Strings.Get("RemainingUnlimited")
            : Strings.Format("RemainingTime", (int)remaining.TotalDays, remaining.Hours);
        DeviceText.Text = Strings.Format("DeviceLabel", _license.DeviceName);
        TrialButton.IsEnabled = _license.CanStartTrial;
        UnbindButton.IsEnabled = _license.HasStoredLicense && !state.IsTrial;
        if (string.IsNullOrEmpty(KeyBox.Text) && !state.IsTrial) KeyBox.Text = _license.ActiveLicenseKey;
    }

    /// <summary>The option lists show translated names, so they are refilled when the language changes.</summary>
    private void FillChoices(string animation, string closeEffect, string shape, string language)
    {
        AnimationBox.ItemsSource = AppConfig.MenuAnimations.ToDictionary(id => id, id => Strings.Get("Animation" + id));
        CloseEffectBox.ItemsSource = AppConfig.CloseEffects.ToDictionary(id => id, id => Strings.Get("Effect" + id));
        ShapeBox.ItemsSource = AppConfig.PetalShapes.ToDictionary(id => id, id => Strings.Get("Shape" + id));
        LanguageBox.ItemsSource = Languages.ToDictionary(id => id, id => id == Strings.SystemLanguage
            ? Strings.Get("LanguageSystem")
            : System.Globalization.CultureInfo.GetCultureInfo(id).NativeName);
        AnimationBox.SelectedValue = animation;
        CloseEffectBox.SelectedValue = closeEffect;
        ShapeBox.SelectedValue = shape;
        LanguageBox.SelectedValue = Languages.Contains(language) ? language : Strings.SystemLanguage;
    }

    private static PetalViewModel Slot(object sender) => (PetalViewModel)((FrameworkElement)sender).DataContext;

    private static void Apply(PetalViewModel slot, SlotEditHelper.PickedItem? picked)
    {
        if (picked is null) return;
        // A picked path turns a submenu back into a single petal.
        while (slot.Children.Count > 0) slot.Children.RemoveAt(slot.Children.Count - 1);
        slot.IsSubmenu = false;
        slot.Path = picked.Path;
        slot.DisplayName = picked.DisplayName;
    }

    private void PickFile_Click(object sender, RoutedEventArgs e) => Apply(Slot(sender), SlotEditHelper.PickFile(this));

    private void PickFolder_Click(object sender, RoutedEventArgs e) =>
        Apply(Slot(sender), SlotEditHelper.PickFolder(Strings.Get("PickFolderTitle")));

    private void PickSite_Click(object sender, RoutedEventArgs e)
    {
        var slot = Slot(sender);
        Apply(slot, SlotEditHelper.PickSite(this, slot.Path, slot.DisplayName, Strings.Format("SiteDefaultName", string.Empty)));
    }

    private void Submenu_Click(object sender, RoutedEventArgs e)
    {
        var slot = Slot(sender);
        // A saved submenu loads only its filled children, so Submenu tops it up with blank slots again.
        if (!slot.IsSubmenu) slot.Clear();
        while (slot.Children.Count < SubmenuSlotCount) slot.Children.Add(new PetalViewModel());
        if (slot.IsSubmenu) return;
        slot.IsSubmenu = true;
        slot.DisplayName = Strings.Get("Submenu");
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        var slot = Slot(sender);
        slot.Clear();
        slot.DisplayName = string.Empty;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        _config.Items = [.. _slots.Select(slot => slot.ToConfig())];
        _config.MenuAnimation = (string)AnimationBox.SelectedValue;
        _config.CloseEffect = (string)CloseEffectBox.SelectedValue;
        _config.PetalShape = (string)ShapeBox.SelectedValue;
        _config.MenuSize = MenuSizeSlider.Value;
        _config.DustAmount = DustSlider.Value;
        _config.MagneticHover = MagneticBox.IsChecked == true;
        _config.ClickShockwave = ShockwaveBox.IsChecked == true;
        _config.Language = (string)LanguageBox.SelectedValue;
        // The message below and every text after it are in the new language.
        Strings.SetLanguage(_config.Language);
        try
        {
            _config.Save();
            SaveMessage.Text = Strings.Get("SettingsSaved");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.Warn("The config could not be saved", exception);
            SaveMessage.Text = Strings.Get("SettingsSaveFailed");
        }

        // The rows' status and submenu texts are computed, so they are read again.
        SlotList.Items.Refresh();
        // The menu follows the edited config even when the file could not be written.
        FillChoices(_config.MenuAnimation, _config.CloseEffect, _config.PetalShape, _config.Language);
        UpdateLicenseView();
        _saved();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(KeyBox.Text))
        {
            LicenseMessage.Text = Strings.Get("EnterKey");
            return;
        }
        await RunLicenseOperation(() => _license.ActivateAsync(KeyBox.Text));
    }

    private async void StartTrial_Click(object sender, RoutedEventArgs e) => await RunLicenseOperation(_license.StartTrialAsync);

    private async void Unbind_Click(object sender, RoutedEventArgs e) => await RunLicenseOperation(_license.UnbindCurrentDeviceAsync);

    /// <summary>The window stays disabled while the server answers, so one operation runs at a time.</summary>
    private async Task RunLicenseOperation(Func<Task<LicenseOperationResult>> operation)
    {
        IsEnabled = false;
        LicenseMessage.Text = string.Empty;
        try
        {
            LicenseMessage.Text = (await operation()).Message;
        }
        finally
        {
            IsEnabled = true;
            UpdateLicenseView();
        }
    }

    private void Buy_Click(object sender, RoutedEventArgs e)
    {
        var url = _license.GetPurchaseUrl();
        if (string.IsNullOrEmpty(url))
        {
            LicenseMessage.Text = Strings.Get("ServerUrlMissing");
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            Log.Warn("The purchase page could not be opened", exception);
            LicenseMessage.Text = url;
        }
    }
}
