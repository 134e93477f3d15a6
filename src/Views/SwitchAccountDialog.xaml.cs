/*
 * Lets the user pick one of several linked accounts. The constructor builds one clickable card per
 * account into AccountsPanel, and each card's Tag carries its LinkedAccount. Clicking a card
 * stores that account in SelectedAccount and ends the dialog with DialogResult true, while the
 * close and cancel buttons end it with false and leave SelectedAccount null. Setting DialogResult
 * requires the window to have been opened with ShowDialog, after which the caller reads
 * SelectedAccount when the result is true.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GameLauncher.Models;

namespace GameLauncher.Views
{
    public partial class SwitchAccountDialog : Window
    {
        /// <summary>
        /// Set only by a card click; stays null when the dialog is closed or cancelled.
        /// </summary>
        public LinkedAccount? SelectedAccount { get; private set; }

        public SwitchAccountDialog(List<LinkedAccount> accounts)
        {
            InitializeComponent();
            // Cards appear in list order; an empty list leaves the panel without cards, so only
            // cancel or close can end the dialog.
            LoadAccounts(accounts);
        }

        private void LoadAccounts(List<LinkedAccount> accounts)
        {
            foreach (var account in accounts)
            {
                // The Tag holds the account so the one shared click handler can tell which card
                // was clicked; the bottom margin spaces cards 12 units apart.
                var button = new Button
                {
                    Margin = new Thickness(0, 0, 0, 12),
                    Cursor = Cursors.Hand,
                    Tag = account,
                    HorizontalContentAlignment = HorizontalAlignment.Left
                };
                button.Click += AccountButton_Click;

                // The card itself is transparent: its colour is the button's background, which the
                // hover trigger replaces.
                var border = new Border
                {
                    Background = Brushes.Transparent,
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(16)
                };

                var grid = new Grid();
                // The Auto column sizes itself to the avatar, and the star column takes the
                // remaining width for the text.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Avatar
                var avatarBorder = new Border
                {
                    Width = 48,
                    Height = 48,
                    CornerRadius = new CornerRadius(24),
                    Background = new SolidColorBrush(Color.FromRgb(166, 227, 161)),
                    Margin = new Thickness(0, 0, 16, 0)
                };

                // Equal width and height of 48 with a corner radius of 24 turn the avatar into a
                // circle around these initials.
                var initials = GetInitials(account.User.Username);
                var avatarText = new TextBlock
                {
                    Text = initials,
                    Foreground = new SolidColorBrush(Color.FromRgb(30, 30, 46)),
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                avatarBorder.Child = avatarText;

                // Info
                var infoStack = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center
                };

                // The ?? operator falls back to the username only when Nickname is null; an empty
                // nickname shows as an empty line.
                var nameText = new TextBlock
                {
                    Text = account.Nickname ?? account.User.Username,
                    Foreground = new SolidColorBrush(Color.FromRgb(205, 214, 244)),
                    FontSize = 15,
                    FontWeight = FontWeights.Bold
                };

                var emailText = new TextBlock
                {
                    Text = account.User.Email,
                    Foreground = new SolidColorBrush(Color.FromRgb(108, 112, 134)),
                    FontSize = 12,
                    Margin = new Thickness(0, 4, 0, 0)
                };

                // The role label and its colour come from the same role keys as in the profile
                // window.
                var roleText = new TextBlock
                {
                    Text = GetRoleText(account.User.Role),
                    Foreground = GetRoleBrush(account.User.Role),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 4, 0, 0)
                };

                infoStack.Children.Add(nameText);
                infoStack.Children.Add(emailText);
                infoStack.Children.Add(roleText);

                // Column indexes are attached properties set on the children: avatar on the left,
                // text on the right.
                Grid.SetColumn(avatarBorder, 0);
                Grid.SetColumn(infoStack, 1);

                grid.Children.Add(avatarBorder);
                grid.Children.Add(infoStack);

                border.Child = grid;

                // Hover effect
                var style = new Style(typeof(Button));
                // Each card gets its own Style and template built in code: a rounded Border whose
                // background is template-bound to the button's Background, holding a
                // ContentPresenter for the card, which replaces the default button chrome.
                var template = new ControlTemplate(typeof(Button));
                var templateBorder = new FrameworkElementFactory(typeof(Border));
                templateBorder.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
                templateBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
                var contentPres = new FrameworkElementFactory(typeof(ContentPresenter));
                templateBorder.AppendChild(contentPres);
                template.VisualTree = templateBorder;

                // A template trigger outranks a style setter in WPF value precedence, so this
                // hover colour wins over the default card colour while the mouse is over the
                // button.
                var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
                hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(69, 71, 90))));
                template.Triggers.Add(hoverTrigger);

                style.Setters.Add(new Setter(Control.TemplateProperty, template));
                // The card colour is the default, shown until the mouse is over the button.
                style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(49, 50, 68))));
                style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
                button.Style = style;
                button.Content = border;

                AccountsPanel.Children.Add(button);
            }
        }

        /// <summary>
        /// Acts only when both the sender and its Tag have the expected types; setting DialogResult
        /// to true is what reports the choice to the ShowDialog caller.
        /// </summary>
        private void AccountButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is LinkedAccount account)
            {
                SelectedAccount = account;
                DialogResult = true;
                Close();
            }
        }

        /// <summary>
        /// Same rules as the profile window's initials: "mary ann" gives "MA", "max" gives "MA",
        /// "m" gives "M".
        /// </summary>
        private string GetInitials(string name)
        {
            var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                return $"{parts[0][0]}{parts[1][0]}".ToUpper();
            }
            return name.Length >= 2 ? name.Substring(0, 2).ToUpper() : name[0].ToString().ToUpper();
        }

        /// <summary>
        /// Exact, case-sensitive match; any other role shows as a plain user.
        /// </summary>
        private string GetRoleText(string role)
        {
            return role switch
            {
                "ADMIN" => "👑 Администратор",
                "MODERATOR" => "🛡️ Модератор",
                _ => "Пользователь"
            };
        }

        private Brush GetRoleBrush(string role)
        {
            return role switch
            {
                "ADMIN" => new SolidColorBrush(Color.FromRgb(249, 226, 175)),
                "MODERATOR" => new SolidColorBrush(Color.FromRgb(137, 180, 250)),
                _ => new SolidColorBrush(Color.FromRgb(166, 227, 161))
            };
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button starts a drag, since DragMove requires the left mouse button to
            // be down.
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // A false result tells the caller that no account was chosen; SelectedAccount stays
            // null.
            DialogResult = false;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel ends the dialog the same way as the close button.
            DialogResult = false;
            Close();
        }
    }
}
