/*
 * Runs a modal dialog that asks for a profile name, either to create a profile or to rename one.
 * The constructor that is used sets the mode and fills a case-insensitive set of names the entry
 * must not match. On submit the trimmed text is checked against that set; if it passes, the result
 * properties are set and DialogResult closes the dialog. The caller reads CreatedProfileId after a
 * create and ProfileDisplayName after a rename.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace ZVision;

public partial class ProfileCreateWindow : Window
{
    /// <summary>
    /// Case-insensitive names to reject: normalized profile ids in create mode, or trimmed
    /// non-blank display names in rename mode.
    /// </summary>
    private readonly HashSet<string> existingValues;
    private readonly bool isRenameMode;

    internal ProfileCreateWindow(IEnumerable<string> existingProfileIds)
    {
        InitializeComponent();
        existingValues = new HashSet<string>(
            (existingProfileIds ?? Array.Empty<string>()).Select(ZVisionSettingsProfile.NormalizeProfileId),
            StringComparer.OrdinalIgnoreCase);

        // Focus is queued at Input priority from Loaded, so it runs once the window has finished
        // loading; the Func<bool> wrapper matches Focus returning bool.
        Loaded += (_, _) => Dispatcher.BeginInvoke(new Func<bool>(() => ProfileNameTextBox.Focus()), DispatcherPriority.Input);
    }

    internal ProfileCreateWindow(
        IEnumerable<string> existingDisplayNames,
        string profileId,
        string currentDisplayName)
    {
        InitializeComponent();
        isRenameMode = true;
        existingValues = new HashSet<string>(
            (existingDisplayNames ?? Array.Empty<string>())
                .Select(name => (name ?? string.Empty).Trim())
                .Where(name => name.Length > 0),
            StringComparer.OrdinalIgnoreCase);

        Title = "프로필 이름 변경";
        TitleTextBlock.Text = "프로필 이름 변경";
        DescriptionTextBlock.Text = "카메라와 ROI 설정은 그대로 두고 화면에 보이는 이름만 변경합니다.";
        ProfileNameLabelTextBlock.Text = "표시 이름";
        SubmitButtonTextBlock.Text = "변경";
        // A profile with no display name starts with its id in the box, and SelectAll lets typing
        // replace the whole text.
        ProfileNameTextBox.Text = string.IsNullOrWhiteSpace(currentDisplayName)
            ? profileId
            : currentDisplayName;
        ProfileNameTextBox.SelectAll();

        Loaded += (_, _) => Dispatcher.BeginInvoke(new Func<bool>(() => ProfileNameTextBox.Focus()), DispatcherPriority.Input);
    }

    internal string CreatedProfileId { get; private set; }
    internal string ProfileDisplayName { get; private set; }

    private void OnCreateClick(object sender, RoutedEventArgs e)
    {
        var displayName = ProfileNameTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(displayName))
        {
            ShowValidationMessage("프로필 이름을 입력해 주세요.");
            return;
        }

        if (isRenameMode)
        {
            // A rename compares the trimmed text directly, without normalizing it, so "Line A" is
            // rejected when "line a" already exists.
            if (existingValues.Contains(displayName))
            {
                ShowValidationMessage("이미 사용 중인 프로필 이름입니다.");
                return;
            }

            ProfileDisplayName = displayName;
            DialogResult = true;
            return;
        }

        // A create normalizes the entry before the default and duplicate checks, so two spellings
        // that normalize alike count as the same profile.
        var profileId = ZVisionSettingsProfile.NormalizeProfileId(displayName);
        if (ZVisionSettingsProfile.IsDefaultProfileId(profileId))
        {
            ShowValidationMessage("기본 설정과 같은 이름은 사용할 수 없습니다.");
            return;
        }

        if (existingValues.Contains(profileId))
        {
            ShowValidationMessage("이미 등록된 프로필 이름입니다.");
            return;
        }

        // CreatedProfileId is set only on this path and stays null after a rename.
        CreatedProfileId = profileId;
        ProfileDisplayName = displayName;
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void ShowValidationMessage(string message)
    {
        MessageBox.Show(
            message,
            isRenameMode ? "프로필 이름 변경" : "새 프로필 등록",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }
}
