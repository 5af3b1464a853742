/*
 * Code-behind that only loads the page's XAML-defined content.
 */
using Microsoft.UI.Xaml.Controls;

namespace Mivetia;

public sealed partial class MainPage : Page
{
    public MainPage() => InitializeComponent();
}
