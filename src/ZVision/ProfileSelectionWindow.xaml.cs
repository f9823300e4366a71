/*
 * Shows a profile picker that lists the default profile and each stored profile as a tile. Each
 * tile notes whether the profile maps to a MES UUID and whether another process holds its usage
 * lock. LoadProfileOptions rebuilds the profileOptions list and chooses selectedProfileId, then
 * RenderProfileTiles and RefreshTileSelection draw the tiles from that shared state. Clicking an
 * enabled tile selects and launches the profile in one step. Create and rename open
 * ProfileCreateWindow and then reload the list. If nothing is selectable when the window loads, it
 * explains why and closes with a false result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ralmenix.Shared;

namespace ZVision;

public partial class ProfileSelectionWindow : Window
{
    private readonly ZVisionProfileStore profileStore;
    /// <summary>
    /// Snapshot taken by the last LoadProfileOptions call; the mapped and in-use flags are not
    /// checked again until the next reload.
    /// </summary>
    private readonly List<ProfileOption> profileOptions = new();
    private string selectedProfileId = ZVisionSettingsProfile.Default.Id;

    internal ProfileSelectionWindow(LocalAppConfigStore localConfigStore)
    {
        InitializeComponent();
        profileStore = new ZVisionProfileStore(localConfigStore);
        LoadProfileOptions();
        Loaded += OnLoaded;
    }

    internal ZVisionSettingsProfile SelectedProfile { get; private set; }

    private void ExecuteSelectedProfile()
    {
        if (!profileStore.CanUseProfiles())
        {
            MessageBox.Show(
                "DalraRa에 등록된 MES UUID가 없어 ZVision 프로필을 사용할 수 없습니다. DalraRa에서 MES UUID를 먼저 등록해 주세요.",
                "ZVision 실행 프로필",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The lookup is case-insensitive, matching the way selectedProfileId is compared
        // everywhere else in this window.
        var selectedOption = profileOptions.FirstOrDefault(profile =>
            string.Equals(profile.ProfileId, selectedProfileId, StringComparison.OrdinalIgnoreCase));
        if (selectedOption == null)
        {
            return;
        }

        // Tiles for unmapped or in-use profiles are disabled, but these checks still guard the
        // launch path using the snapshot flags.
        if (!selectedOption.IsMapped)
        {
            MessageBox.Show(
                "선택한 ZVision 프로필에 매핑된 MES UUID가 없습니다.",
                "ZVision 실행 프로필",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (selectedOption.IsInUse)
        {
            MessageBox.Show(
                "선택한 ZVision 프로필은 다른 프로세스에서 사용 중입니다.",
                "ZVision 실행 프로필",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var selectedProfile = ZVisionSettingsProfile.FromProfileId(selectedProfileId);
        // The choice is saved before the dialog closes, so the next LoadProfileOptions call
        // restores it through LoadSelectedProfile.
        profileStore.SaveSelectedProfile(selectedProfile.Id);
        SelectedProfile = selectedProfile;
        DialogResult = true;
    }

    private void OnCreateProfileClick(object sender, RoutedEventArgs e)
    {
        if (!profileStore.CanCreateProfile())
        {
            MessageBox.Show(
                profileStore.BuildCreateProfileUnavailableMessage(),
                "ZVision 실행 프로필",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Existing ids and all display names go into one set, so a new name clashes with either
        // kind; ProfileCreateWindow normalizes each value.
        var createWindow = new ProfileCreateWindow(
            profileStore.LoadProfiles().Concat(profileStore.LoadAllProfileDisplayNames()))
        {
            Owner = this
        };

        // Cancelling, or getting no id back, leaves the store untouched.
        if (createWindow.ShowDialog() != true
            || string.IsNullOrWhiteSpace(createWindow.CreatedProfileId))
        {
            return;
        }

        // SaveProfile can still refuse here, so the same unavailable message as the check above is
        // shown.
        if (!profileStore.SaveProfile(createWindow.CreatedProfileId))
        {
            MessageBox.Show(
                profileStore.BuildCreateProfileUnavailableMessage(),
                "ZVision 실행 프로필",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (!string.IsNullOrWhiteSpace(createWindow.ProfileDisplayName))
        {
            profileStore.SaveProfileDisplayName(
                createWindow.CreatedProfileId,
                createWindow.ProfileDisplayName);
        }

        // Passing the new id makes it the selected tile, as long as it is selectable.
        LoadProfileOptions(preferredProfileId: createWindow.CreatedProfileId);
    }

    private void OnRenameProfileClick(object sender, RoutedEventArgs e)
    {
        // The rename button's Tag carries the profile id set in CreateProfileTile.
        if (sender is not Button { Tag: string profileId })
        {
            return;
        }

        var currentDisplayName = profileStore.LoadProfileDisplayName(profileId);
        // Other profiles' names only, so saving the current name unchanged passes the duplicate
        // check.
        var renameWindow = new ProfileCreateWindow(
            profileStore.LoadOtherProfileDisplayNames(profileId),
            profileId,
            currentDisplayName)
        {
            Owner = this
        };

        if (renameWindow.ShowDialog() != true
            || string.IsNullOrWhiteSpace(renameWindow.ProfileDisplayName))
        {
            return;
        }

        if (!profileStore.SaveProfileDisplayName(
                profileId,
                renameWindow.ProfileDisplayName))
        {
            MessageBox.Show(
                "프로필 이름을 변경할 수 없습니다.",
                "프로필 이름 변경",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Reloading puts the new name on the tile and prefers the renamed profile as the
        // selection.
        LoadProfileOptions(profileId);
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (profileOptions.Any(profile => profile.CanSelect))
        {
            return;
        }

        // If profiles are usable and at least one is mapped, every mapped profile must be in use;
        // otherwise the cause is a missing MES UUID.
        var message = profileStore.CanUseProfiles()
            && profileOptions.Any(profile => profile.IsMapped)
                ? "사용 가능한 ZVision 프로필이 없습니다. 모든 프로필이 다른 프로세스에서 사용 중입니다."
                : "DalraRa에 등록된 MES UUID가 없어 ZVision 프로필을 사용할 수 없습니다.";

        MessageBox.Show(message,
            "ZVision 실행 프로필",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        // Setting DialogResult here closes the dialog right after the message, before the user can
        // interact with it.
        DialogResult = false;
    }

    private void LoadProfileOptions(string preferredProfileId = null)
    {
        profileOptions.Clear();
        // The default profile is always the first tile, ahead of the stored profiles.
        AddProfileOption(ZVisionSettingsProfile.Default.Id);

        foreach (var profileId in profileStore.LoadProfiles())
        {
            AddProfileOption(profileId);
        }

        // An explicit preference wins over the saved choice. An id missing from the list,
        // including null, falls back to the default; for example, a saved "B" that was since
        // removed selects the default.
        var restoredProfileId = preferredProfileId ?? profileStore.LoadSelectedProfile();
        selectedProfileId = profileOptions.Any(profile =>
            string.Equals(profile.ProfileId, restoredProfileId, StringComparison.OrdinalIgnoreCase))
            ? restoredProfileId
            : ZVisionSettingsProfile.Default.Id;
        if (!profileOptions.Any(profile =>
                string.Equals(profile.ProfileId, selectedProfileId, StringComparison.OrdinalIgnoreCase)
                && profile.CanSelect))
        {
            // If the chosen profile cannot be selected, the first selectable tile is used instead.
            // When none is selectable the previous value is kept and OnLoaded handles that case.
            selectedProfileId = profileOptions.FirstOrDefault(profile => profile.CanSelect)?.ProfileId
                ?? selectedProfileId;
        }

        RenderProfileTiles();
        UpdateProfileLimitState();
    }

    private void AddProfileOption(string profileId)
    {
        var profile = ZVisionSettingsProfile.FromProfileId(profileId);
        var displayName = profileStore.LoadProfileDisplayName(profile.Id);
        // A profile counts as mapped only when its resolved MES UUID is non-blank.
        var isMapped = !string.IsNullOrWhiteSpace(profileStore.ResolveMesUuidForProfile(profile));
        var isInUse = ZVisionProfileUsageLock.IsInUse(profile);
        profileOptions.Add(new ProfileOption(
            profile.Id,
            displayName,
            BuildIconText(displayName),
            isMapped,
            isInUse));
    }

    private void RenderProfileTiles()
    {
        ProfileTilePanel.Children.Clear();
        foreach (var profileOption in profileOptions)
        {
            ProfileTilePanel.Children.Add(CreateProfileTile(profileOption));
        }

        RefreshTileSelection();
    }

    private StackPanel CreateProfileTile(ProfileOption profileOption)
    {
        var container = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
        container.Children.Add(CreateProfileTileButton(profileOption));

        // The rename button gets no IsEnabled setting, so profiles that are in use or unmapped can
        // still be renamed.
        var renameButton = new Button
        {
            Style = (Style)FindResource("ProfileRenameButtonStyle"),
            Tag = profileOption.ProfileId
        };
        renameButton.Content = new TextBlock
        {
            Text = "이름 변경",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        renameButton.Click += OnRenameProfileClick;
        // The tile button is added before the rename button; FindProfileTileButton depends on that
        // order to return the tile and not the rename button.
        container.Children.Add(renameButton);

        return container;
    }

    private Button CreateProfileTileButton(ProfileOption profileOption)
    {
        var button = new Button
        {
            Style = (Style)FindResource("ProfileTileButtonStyle"),
            Tag = profileOption.ProfileId,
            IsEnabled = profileOption.CanSelect
        };

        var content = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        content.Children.Add(new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(24),
            Background = Brush("#2FA7D7"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new TextBlock
            {
                Text = profileOption.IconText,
                FontSize = profileOption.IconText.Length > 2 ? 13 : 16,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });
        content.Children.Add(new TextBlock
        {
            Text = profileOption.DisplayName,
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 12, 0, 0)
        });
        content.Children.Add(new TextBlock
        {
            Text = BuildProfileStateText(profileOption),
            FontSize = 11,
            Foreground = Brush("#94A7B8"),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 5, 0, 0)
        });

        button.Content = content;
        button.Click += OnProfileTileClick;
        return button;
    }

    private void OnProfileTileClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string profileId })
        {
            return;
        }

        selectedProfileId = profileId;
        RefreshTileSelection();
        // There is no separate confirm step: one click highlights the tile and launches it.
        ExecuteSelectedProfile();
    }

    private void RefreshTileSelection()
    {
        foreach (var child in ProfileTilePanel.Children)
        {
            // Each panel child is a container StackPanel; a depth-first search returns its first
            // Button with a string Tag, which is the tile button.
            var button = FindProfileTileButton(child as DependencyObject);
            if (button?.Tag is not string profileId)
            {
                continue;
            }

            if (!button.IsEnabled)
            {
                // Disabled tiles always get the unselected look, even when they match
                // selectedProfileId.
                button.BorderBrush = Brush("#314352");
                button.BorderThickness = new Thickness(1);
                button.Background = Brush("#1E2D38");
                continue;
            }

            var isSelected = string.Equals(profileId, selectedProfileId, StringComparison.OrdinalIgnoreCase);
            button.BorderBrush = isSelected ? Brush("#2FA7D7") : Brush("#314352");
            button.BorderThickness = isSelected ? new Thickness(2) : new Thickness(1);
            button.Background = isSelected ? Brush("#20384A") : Brush("#1E2D38");
        }
    }

    private static Button FindProfileTileButton(DependencyObject parent)
    {
        if (parent == null)
        {
            return null;
        }

        if (parent is Button { Tag: string } button)
        {
            return button;
        }

        var childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (var index = 0; index < childCount; index++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, index);
            var match = FindProfileTileButton(child);
            if (match != null)
            {
                return match;
            }
        }

        return null;
    }

    private void UpdateProfileLimitState()
    {
        var profileCount = profileOptions.Count;
        var availableCount = profileOptions.Count(profile => profile.CanSelect);
        // The limit is MaxTotalProfileCount, and profileCount includes the default tile. For
        // example, two stored profiles show "3/3".
        ProfileLimitText.Text = $"{profileCount}/{ZVisionProfileStore.MaxTotalProfileCount} · 사용 가능 {availableCount} · MES {profileStore.LoadActiveMesUuidCount()}";
        // The create button follows the store's rule, which is separate from the count shown in
        // the text.
        CreateProfileButton.IsEnabled = profileStore.CanCreateProfile();
    }

    private static string BuildIconText(string displayName)
    {
        // Takes the first two characters of the normalized name in upper case; a normalized
        // "line1" gives "LI", and a one-character name gives one letter.
        var normalizedName = ZVisionSettingsProfile.NormalizeProfileId(displayName);
        return normalizedName.Length <= 2
            ? normalizedName.ToUpperInvariant()
            : normalizedName[..2].ToUpperInvariant();
    }

    private static string BuildProfileStateText(ProfileOption profileOption)
    {
        // A missing MES UUID is reported before the in-use state, so an unmapped profile never
        // shows "사용 중".
        if (!profileOption.IsMapped)
        {
            return "MES UUID 없음";
        }

        return profileOption.IsInUse
            ? "사용 중"
            : "사용 가능";
    }

    private static SolidColorBrush Brush(string color)
    {
        // Each call parses the hex string into a new brush instance.
        return (SolidColorBrush)new BrushConverter().ConvertFromString(color);
    }

    private sealed record ProfileOption(
        string ProfileId,
        string DisplayName,
        string IconText,
        bool IsMapped,
        bool IsInUse)
    {
        /// <summary>
        /// Only a mapped profile without another process's lock can be selected, and this drives
        /// both tile enabling and the selection fallback.
        /// </summary>
        public bool CanSelect => IsMapped && !IsInUse;
    }
}
