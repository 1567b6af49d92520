/*
 * A modal notice dialog with a heading, a message and an optional details section. Its button and
 * expander captions follow `LocalizationService.IsEnglish`. The static `Show` builds it, attaches
 * an owner when possible and blocks until the window closes.
 */
using System.Windows;
using System.Windows.Input;
using AutoGuardadoRevit.Infrastructure;

namespace AutoGuardadoRevit.UI
{
    public partial class NoticeWindow : Window
    {
        public NoticeWindow(string message, string heading = null, bool warning = false, string details = "")
        {
            InitializeComponent();
            // A null heading falls back to a fixed product title; an empty string is kept as
            // given.
            Heading.Text = heading ?? "FENDELOR AutoSave";
            MessageText.Text = message;
            // Warnings only recolour the heading to a fixed colour; the message itself is
            // unchanged.
            if (warning) Heading.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(242, 179, 93));
            AcceptButton.Content = LocalizationService.IsEnglish ? "OK" : "Aceptar";
            DetailsExpander.Header = LocalizationService.IsEnglish ? "Technical details" : "Detalles técnicos";
            DetailsText.Text = details;
            // The default empty details, and whitespace-only details, hide the expander entirely.
            DetailsExpander.Visibility = string.IsNullOrWhiteSpace(details) ? Visibility.Collapsed : Visibility.Visible;
            // Escape and Return both just close the dialog; no result value is set.
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape || e.Key == Key.Return) Close(); };
        }

        private void DragTitle(object sender, MouseButtonEventArgs e) { if (e.ChangedButton == MouseButton.Left) DragMove(); }
        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }

        public static void Show(Window owner, string message, string heading = null, bool warning = false, string details = "")
        {
            NoticeWindow window = new NoticeWindow(message, heading, warning, details);
            // An owner is attached only when it is visible, so a hidden or missing window leaves
            // the dialog unowned.
            if (owner != null && owner.IsVisible) window.Owner = owner;
            window.ShowDialog();
        }
    }
}
