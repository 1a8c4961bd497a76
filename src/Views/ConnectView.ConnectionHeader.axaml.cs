/*
 * Builds the connection header in code as a two-column grid: an icon sits in the auto-sized first
 * column, and a stack holding a title and a status caption sits in the second. Both texts are
 * bound by name to properties of the inherited DataContext. The icon's data and colour come from
 * FindStaticResource, which looks in this control's resource scope first and then in the
 * application's.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Cyvevio.DirScan.Controls;

namespace Cyvevio.DirScan.Views
{
    public partial class ConnectView : UserControl
    {
        // <Grid ColumnDefinitions="Auto,*" ColumnSpacing="12">
        private Control BuildConnectionHeader()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 12
            };

            // <Controls:LucideIcon Data="{StaticResource IconDatabase}" Foreground="{StaticResource CyvevioAccentInk}"/>
            var icon = new LucideIcon();
            // A missing key yields null, so the property is set to null rather than throwing.
            icon.SetValue(LucideIcon.DataProperty, FindStaticResource("IconDatabase"));
            icon.SetValue(LucideIcon.ForegroundProperty, FindStaticResource("CyvevioAccentInk"));
            grid.Children.Add(icon);

            // <StackPanel Grid.Column="1" Spacing="2">
            var stack = new StackPanel
            {
                Spacing = 2
            };
            // Without this, the stack would sit in column 0 on top of the icon.
            Grid.SetColumn(stack, 1);
            grid.Children.Add(stack);

            // <TextBlock Classes="value" Text="{Binding ConnectionTitle}"/>
            var title = new TextBlock();
            title.Classes.Add("value");
            title.Bind(TextBlock.TextProperty, new Binding("ConnectionTitle"));
            stack.Children.Add(title);

            // <TextBlock Classes="caption" Text="{Binding StatusText, StringFormat='서버 · {0}'}"/>
            var status = new TextBlock();
            status.Classes.Add("caption");
            // If StatusText is "Online", the caption shows the fixed prefix followed by "Online".
            status.Bind(TextBlock.TextProperty, new Binding("StatusText")
            {
                StringFormat = "서버 · {0}"
            });
            stack.Children.Add(status);

            return grid;
        }

        private object? FindStaticResource(string key)
        {
            if (this.TryFindResource(key, out var value))
            {
                return value;
            }

            // This is the fallback when the control's own lookup fails; it returns null when there
            // is no current Application or no match.
            return Application.Current?.FindResource(key);
        }
    }
}
