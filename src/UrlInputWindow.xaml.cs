using System.Windows;
using RadialMenuApp.Localization;
using RadialMenuApp.Services;

namespace RadialMenuApp;

public partial class UrlInputWindow : Window
{
    public UrlInputWindow(string initialUrl)
    {
        InitializeComponent();
        UrlBox.Text = initialUrl;
        Loaded += (_, _) =>
        {
            UrlBox.Focus();
            UrlBox.SelectAll();
        };
    }

    public string Url { get; private set; } = string.Empty;

    /// <summary>The name a site petal gets until the user types one; SlotEditHelper recognises it by its prefix.</summary>
    public static string GetDefaultDisplayName(string url)
    {
        var host = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : url;
        if (host.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) host = host[4..];
        return Strings.Format("SiteDefaultName", host);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var url = UrlBox.Text.Trim();
        if (!IconService.IsWebUrl(url))
        {
            // The dialog stays open until the address is usable.
            ErrorText.Text = Strings.Get("SiteInvalid");
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        Url = url;
        DialogResult = true;
    }
}
