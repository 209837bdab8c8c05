/*
 * Exposes localized user-interface text as static read-only properties, each of which passes a
 * fixed resource key to one private lookup helper. The helper asks a single ResourceManager, built
 * over this assembly's embedded string resources, for that key in the calling thread's current UI
 * culture, and returns the key itself when nothing is found. Nothing is cached in this class, so
 * changing CultureInfo.CurrentUICulture before a read changes what the next read returns, while
 * the ResourceManager's own per-culture caching keeps repeated reads from reloading resources.
 * Adding a string means adding both an accessor here and an entry with the same key in the
 * resource file.
 */
using System.Resources;
using System.Globalization;
using System.Reflection;

namespace ElsaNix.Windows.Resources;

/// <summary>
/// Strongly-typed localized strings. Each accessor resolves at READ
/// TIME against the live CultureInfo.CurrentUICulture (not at
/// property-init), so a runtime culture change is picked up by the
/// next XAML binding refresh / next code read.
/// </summary>
public static class Strings
{
    /// <summary>
    /// Looks up one key through the shared ResourceManager using CurrentUICulture, which belongs to
    /// the calling thread, so a read on a background thread uses that thread's culture.
    /// ResourceManager walks the culture's parent chain: asking for fr-CA when only fr resources
    /// exist returns the fr text, and if neither has the key the neutral resources in the main
    /// assembly are tried. A null result, meaning no resource in that chain has the key, becomes
    /// the key string, so a missing entry shows its raw name instead of blank text. ResourceManager
    /// exceptions, such as a value that is not a string, are not caught.
    /// </summary>
    private static string Get(string key) =>
        Rm.GetString(key, CultureInfo.CurrentUICulture) ?? key;

    /// <summary>
    /// Each accessor here is a getter-only expression body with no backing field, so every read
    /// does a fresh lookup. A caller that copies the result into a field or a one-time binding
    /// keeps the text of whatever culture was active at that moment. The key is a separate string
    /// literal, here equal to the property name, so renaming the property does not change the
    /// lookup, and editing the literal without the resource entry makes the property return its
    /// key.
    /// </summary>
    public static string HelpWindow_WindowTitle => Get("HelpWindow_WindowTitle");
    public static string HelpWindow_H1 => Get("HelpWindow_H1");
    public static string HelpWindow_Lede => Get("HelpWindow_Lede");
    /// <summary>
    /// The callout is stored as five numbered lead and body pairs, and each half is its own key. A
    /// translation that supplies a lead but not its body shows translated lead text next to the raw
    /// body key, because the fallback works per key, not per pair.
    /// </summary>
    public static string HelpWindow_Callout_Header => Get("HelpWindow_Callout_Header");
    public static string HelpWindow_Callout_Bullet1Lead => Get("HelpWindow_Callout_Bullet1Lead");
    public static string HelpWindow_Callout_Bullet1Body => Get("HelpWindow_Callout_Bullet1Body");
    public static string HelpWindow_Callout_Bullet2Lead => Get("HelpWindow_Callout_Bullet2Lead");
    public static string HelpWindow_Callout_Bullet2Body => Get("HelpWindow_Callout_Bullet2Body");
    public static string HelpWindow_Callout_Bullet3Lead => Get("HelpWindow_Callout_Bullet3Lead");
    public static string HelpWindow_Callout_Bullet3Body => Get("HelpWindow_Callout_Bullet3Body");
    public static string HelpWindow_Callout_Bullet4Lead => Get("HelpWindow_Callout_Bullet4Lead");
    public static string HelpWindow_Callout_Bullet4Body => Get("HelpWindow_Callout_Bullet4Body");
    public static string HelpWindow_Callout_Bullet5Lead => Get("HelpWindow_Callout_Bullet5Lead");
    public static string HelpWindow_Callout_Bullet5Body => Get("HelpWindow_Callout_Bullet5Body");
    /// <summary>
    /// Section headings and card title and body pairs are independent keys. A resource entry that
    /// has no accessor in this class cannot be reached through it, so a new card needs both halves
    /// added here and in the resource file.
    /// </summary>
    public static string HelpWindow_Section_FromHeading => Get("HelpWindow_Section_FromHeading");
    public static string HelpWindow_Card_FocusedField_Title => Get("HelpWindow_Card_FocusedField_Title");
    public static string HelpWindow_Card_FocusedField_Body => Get("HelpWindow_Card_FocusedField_Body");
    public static string HelpWindow_Card_Selection_Title => Get("HelpWindow_Card_Selection_Title");
    public static string HelpWindow_Card_Selection_Body => Get("HelpWindow_Card_Selection_Body");
    public static string HelpWindow_Card_Clipboard_Title => Get("HelpWindow_Card_Clipboard_Title");
    public static string HelpWindow_Card_Clipboard_Body => Get("HelpWindow_Card_Clipboard_Body");
    public static string HelpWindow_Section_DoHeading => Get("HelpWindow_Section_DoHeading");
    public static string HelpWindow_Card_Dictate_Title => Get("HelpWindow_Card_Dictate_Title");
    public static string HelpWindow_Card_Dictate_Body => Get("HelpWindow_Card_Dictate_Body");
    public static string HelpWindow_Card_Command_Title => Get("HelpWindow_Card_Command_Title");
    public static string HelpWindow_Card_Command_Body => Get("HelpWindow_Card_Command_Body");
    public static string HelpWindow_Card_Workspace_Title => Get("HelpWindow_Card_Workspace_Title");
    public static string HelpWindow_Card_Workspace_Body => Get("HelpWindow_Card_Workspace_Body");
    public static string HelpWindow_Card_TypeClip_Title => Get("HelpWindow_Card_TypeClip_Title");
    public static string HelpWindow_Card_TypeClip_Body => Get("HelpWindow_Card_TypeClip_Body");
    public static string HelpWindow_Section_KnowHeading => Get("HelpWindow_Section_KnowHeading");
    public static string HelpWindow_Card_Hotkeys_Title => Get("HelpWindow_Card_Hotkeys_Title");
    public static string HelpWindow_Card_Hotkeys_Body => Get("HelpWindow_Card_Hotkeys_Body");
    public static string HelpWindow_Card_DockOptional_Title => Get("HelpWindow_Card_DockOptional_Title");
    public static string HelpWindow_Card_DockOptional_Body => Get("HelpWindow_Card_DockOptional_Body");
    public static string HelpWindow_Card_SendTo_Title => Get("HelpWindow_Card_SendTo_Title");
    public static string HelpWindow_Card_SendTo_Body => Get("HelpWindow_Card_SendTo_Body");
    public static string HelpWindow_Card_Account_Title => Get("HelpWindow_Card_Account_Title");
    public static string HelpWindow_Card_Account_Body => Get("HelpWindow_Card_Account_Body");
    public static string HelpWindow_Card_NoAccessibility_Title => Get("HelpWindow_Card_NoAccessibility_Title");
    public static string HelpWindow_Card_NoAccessibility_Body => Get("HelpWindow_Card_NoAccessibility_Body");
    public static string HelpWindow_Card_Terminals_Title => Get("HelpWindow_Card_Terminals_Title");
    public static string HelpWindow_Card_Terminals_Body => Get("HelpWindow_Card_Terminals_Body");
    /// <summary>
    /// Like every other accessor, the button caption goes through the same helper. A culture that
    /// lacks this one key still gets the neutral-resource text before the raw-key fallback applies.
    /// </summary>
    public static string HelpWindow_Button_Close => Get("HelpWindow_Button_Close");
    /// <summary>
    /// These language-setting strings are also read through CurrentUICulture. They therefore appear
    /// in the language that is active now, not in the one the user is about to choose. Only reads
    /// made after CurrentUICulture itself changes pick up the new language.
    /// </summary>
    public static string Settings_Account_LanguageLabel => Get("Settings_Account_LanguageLabel");
    public static string Settings_Account_LanguageHelp => Get("Settings_Account_LanguageHelp");
    public static string Settings_Account_LanguageAdminGate => Get("Settings_Account_LanguageAdminGate");
    public static string Settings_Account_LanguageAutoOption => Get("Settings_Account_LanguageAutoOption");
    public static string Settings_Account_LanguageRestartNeeded => Get("Settings_Account_LanguageRestartNeeded");
    public static string Settings_Account_LanguageRestartNow => Get("Settings_Account_LanguageRestartNow");
    /// <summary>
    /// The window title and the sidebar entries are separate keys from each page's own title key
    /// below. A translation must therefore supply both to keep them consistent.
    /// </summary>
    public static string Settings_WindowTitle => Get("Settings_WindowTitle");
    public static string Settings_Sidebar_Account => Get("Settings_Sidebar_Account");
    public static string Settings_Sidebar_Hotkeys => Get("Settings_Sidebar_Hotkeys");
    public static string Settings_Sidebar_Dock => Get("Settings_Sidebar_Dock");
    public static string Settings_Sidebar_Appearance => Get("Settings_Sidebar_Appearance");
    public static string Settings_Sidebar_Advanced => Get("Settings_Sidebar_Advanced");
    public static string Settings_Sidebar_About => Get("Settings_Sidebar_About");
    public static string Settings_Sidebar_Style => Get("Settings_Sidebar_Style");
    /// <summary>
    /// Style page strings. Dictation and command variants are parallel keys, so each mode's tab,
    /// active label and hint can be translated independently.
    /// </summary>
    public static string Settings_Style_PageTitle => Get("Settings_Style_PageTitle");
    public static string Settings_Style_Lede => Get("Settings_Style_Lede");
    public static string Settings_Style_TabDictation => Get("Settings_Style_TabDictation");
    public static string Settings_Style_TabCommands => Get("Settings_Style_TabCommands");
    public static string Settings_Style_ActiveDictation => Get("Settings_Style_ActiveDictation");
    public static string Settings_Style_ActiveCommands => Get("Settings_Style_ActiveCommands");
    public static string Settings_Style_HintDictation => Get("Settings_Style_HintDictation");
    public static string Settings_Style_HintCommands => Get("Settings_Style_HintCommands");
    /// <summary>
    /// These are short status messages returned as plain text. Which one is shown, and when, is
    /// decided by the caller; this class only resolves the text.
    /// </summary>
    public static string Settings_Style_CopyFromPhone => Get("Settings_Style_CopyFromPhone");
    public static string Settings_Style_Copied => Get("Settings_Style_Copied");
    public static string Settings_Style_NothingToCopy => Get("Settings_Style_NothingToCopy");
    public static string Settings_Style_Save => Get("Settings_Style_Save");
    public static string Settings_Style_Saved => Get("Settings_Style_Saved");
    public static string Settings_Style_SavedDeduped => Get("Settings_Style_SavedDeduped");
    public static string Settings_Style_VocabFull => Get("Settings_Style_VocabFull");
    public static string Settings_Style_SaveFailed => Get("Settings_Style_SaveFailed");
    /// <summary>
    /// The option label and its hint are two keys. A missing hint falls back to its key name
    /// without affecting the label.
    /// </summary>
    public static string Settings_Style_OneParagraph => Get("Settings_Style_OneParagraph");
    public static string Settings_Style_NoConjStop => Get("Settings_Style_NoConjStop");
    public static string Settings_Style_NoConjStopHint => Get("Settings_Style_NoConjStopHint");
    /// <summary>
    /// The vocabulary tab has its own tab, note and hint keys. They sit after the paragraph
    /// options, but the order of accessors here has no effect on lookup, which is purely by key.
    /// </summary>
    public static string Settings_Style_TabVocab => Get("Settings_Style_TabVocab");
    public static string Settings_Style_VocabNote => Get("Settings_Style_VocabNote");
    public static string Settings_Style_HintVocab => Get("Settings_Style_HintVocab");
    /// <summary>
    /// Account page strings. The submit and toggle captions come in sign-in, create and reset
    /// variants, so the caller picks the right key for the current form state rather than
    /// formatting one caption.
    /// </summary>
    public static string Settings_Account_PageTitle => Get("Settings_Account_PageTitle");
    public static string Settings_Account_Lede => Get("Settings_Account_Lede");
    public static string Settings_Account_SignInTitle => Get("Settings_Account_SignInTitle");
    public static string Settings_Account_SignInHelp => Get("Settings_Account_SignInHelp");
    public static string Settings_Account_EmailLabel => Get("Settings_Account_EmailLabel");
    public static string Settings_Account_PasswordLabel => Get("Settings_Account_PasswordLabel");
    public static string Settings_Account_SubmitSignIn => Get("Settings_Account_SubmitSignIn");
    public static string Settings_Account_SubmitCreate => Get("Settings_Account_SubmitCreate");
    public static string Settings_Account_SubmitReset => Get("Settings_Account_SubmitReset");
    public static string Settings_Account_ToggleToRegister => Get("Settings_Account_ToggleToRegister");
    public static string Settings_Account_ToggleToSignIn => Get("Settings_Account_ToggleToSignIn");
    public static string Settings_Account_ToggleBackToSignIn => Get("Settings_Account_ToggleBackToSignIn");
    public static string Settings_Account_ForgotLink => Get("Settings_Account_ForgotLink");
    /// <summary>
    /// Google sign-in captions are resolved the same way as the others. They are only fetched when
    /// read, so a caller that shows the waiting text and later reads the failure text gets both in
    /// whatever culture is current at each read.
    /// </summary>
    public static string Settings_Account_GoogleSignIn => Get("Settings_Account_GoogleSignIn");
    public static string Settings_Account_GoogleWaiting => Get("Settings_Account_GoogleWaiting");
    public static string Settings_Account_GoogleBrowserFail => Get("Settings_Account_GoogleBrowserFail");
    /// <summary>
    /// Busy captions, one per account operation. Each is a separate key, so a translation gap
    /// affects only the operation whose key is missing.
    /// </summary>
    public static string Settings_Account_BusySigningIn => Get("Settings_Account_BusySigningIn");
    public static string Settings_Account_BusyCreating => Get("Settings_Account_BusyCreating");
    public static string Settings_Account_BusyReset => Get("Settings_Account_BusyReset");
    public static string Settings_Account_BusySigningOut => Get("Settings_Account_BusySigningOut");
    public static string Settings_Account_BusyRefreshing => Get("Settings_Account_BusyRefreshing");
    /// <summary>
    /// Error texts for the account form. The fallback for a missing key is the key name, not an
    /// empty string, so a caller that tests for empty text to decide whether an error exists will
    /// still see a non-empty value.
    /// </summary>
    public static string Settings_Account_ErrEmailForReset => Get("Settings_Account_ErrEmailForReset");
    public static string Settings_Account_ErrEmailPasswordRules => Get("Settings_Account_ErrEmailPasswordRules");
    public static string Settings_Account_ErrServerUnreachable => Get("Settings_Account_ErrServerUnreachable");
    public static string Settings_Account_ErrSignInFailed => Get("Settings_Account_ErrSignInFailed");
    /// <summary>
    /// Accessors whose names end in Format return the stored pattern unchanged, because this class
    /// calls no string formatting. Any values must be filled in by the caller. If the key is
    /// missing, the caller receives the key name, which contains no braces, so String.Format
    /// returns it unchanged instead of throwing.
    /// </summary>
    public static string Settings_Account_ResetSentFormat => Get("Settings_Account_ResetSentFormat");
    public static string Settings_Account_VoiceLabel => Get("Settings_Account_VoiceLabel");
    public static string Settings_Account_CommandsLabel => Get("Settings_Account_CommandsLabel");
    /// <summary>
    /// The trial and quota patterns are returned raw as well. How many arguments they expect is
    /// defined only by the resource text, so a translation must keep the same placeholders as the
    /// neutral text for the caller's format call to succeed.
    /// </summary>
    public static string Settings_Account_TrialEndsFormat => Get("Settings_Account_TrialEndsFormat");
    public static string Settings_Account_QuotaUnlimitedFormat => Get("Settings_Account_QuotaUnlimitedFormat");
    public static string Settings_Account_QuotaUsedFormat => Get("Settings_Account_QuotaUsedFormat");
    public static string Settings_Account_VoiceUnit => Get("Settings_Account_VoiceUnit");
    public static string Settings_Account_Refresh => Get("Settings_Account_Refresh");
    public static string Settings_Account_SignOut => Get("Settings_Account_SignOut");
    /// <summary>
    /// Verification strings mix plain captions with Format patterns. The Format ones follow the
    /// same caller-fills-values rule as the other patterns.
    /// </summary>
    public static string Settings_Account_Verify_Title => Get("Settings_Account_Verify_Title");
    public static string Settings_Account_Verify_TextFormat => Get("Settings_Account_Verify_TextFormat");
    public static string Settings_Account_Verify_ResendingFormat => Get("Settings_Account_Verify_ResendingFormat");
    public static string Settings_Account_Verify_ResendOkFormat => Get("Settings_Account_Verify_ResendOkFormat");
    public static string Settings_Account_Verify_ResendFailSuffix => Get("Settings_Account_Verify_ResendFailSuffix");
    public static string Settings_Account_Verify_ResendBtn => Get("Settings_Account_Verify_ResendBtn");
    public static string Settings_Account_Verify_BackToSignIn => Get("Settings_Account_Verify_BackToSignIn");
    /// <summary>
    /// Delete-account strings: a section label, body, button, confirmation title, body and button,
    /// and busy, done and error texts, each as its own key resolved at read time.
    /// </summary>
    public static string Settings_Account_Delete_SectionLabel => Get("Settings_Account_Delete_SectionLabel");
    public static string Settings_Account_Delete_Body => Get("Settings_Account_Delete_Body");
    public static string Settings_Account_Delete_Btn => Get("Settings_Account_Delete_Btn");
    public static string Settings_Account_Delete_ConfirmTitle => Get("Settings_Account_Delete_ConfirmTitle");
    public static string Settings_Account_Delete_ConfirmBody => Get("Settings_Account_Delete_ConfirmBody");
    public static string Settings_Account_Delete_ConfirmBtn => Get("Settings_Account_Delete_ConfirmBtn");
    public static string Settings_Account_Delete_Busy => Get("Settings_Account_Delete_Busy");
    public static string Settings_Account_Delete_Done => Get("Settings_Account_Delete_Done");
    public static string Settings_Account_Delete_ErrFailed => Get("Settings_Account_Delete_ErrFailed");
    /// <summary>
    /// Hotkeys page strings. The chord and delay labels and tooltips are separate keys, so a
    /// tooltip can stay untranslated while its label is translated.
    /// </summary>
    public static string Settings_Hotkeys_PageTitle => Get("Settings_Hotkeys_PageTitle");
    public static string Settings_Hotkeys_Lede => Get("Settings_Hotkeys_Lede");
    public static string Settings_Hotkeys_ChordTooltip => Get("Settings_Hotkeys_ChordTooltip");
    public static string Settings_Hotkeys_DelayLabel => Get("Settings_Hotkeys_DelayLabel");
    public static string Settings_Hotkeys_DelayTooltip => Get("Settings_Hotkeys_DelayTooltip");
    public static string Settings_Hotkeys_ResetBtn => Get("Settings_Hotkeys_ResetBtn");
    public static string Settings_Hotkeys_ResetDone => Get("Settings_Hotkeys_ResetDone");
    public static string Settings_Hotkeys_Cancelled => Get("Settings_Hotkeys_Cancelled");
    /// <summary>
    /// The prompt, error and confirmation patterns here are Format keys returned raw. The caller
    /// supplies whatever key or action names go into them.
    /// </summary>
    public static string Settings_Hotkeys_PromptHoldFormat => Get("Settings_Hotkeys_PromptHoldFormat");
    public static string Settings_Hotkeys_PromptComboFormat => Get("Settings_Hotkeys_PromptComboFormat");
    public static string Settings_Hotkeys_ErrBareKeyFormat => Get("Settings_Hotkeys_ErrBareKeyFormat");
    public static string Settings_Hotkeys_ErrComboNeedsMod => Get("Settings_Hotkeys_ErrComboNeedsMod");
    public static string Settings_Hotkeys_ErrCollisionFormat => Get("Settings_Hotkeys_ErrCollisionFormat");
    public static string Settings_Hotkeys_SetOkFormat => Get("Settings_Hotkeys_SetOkFormat");
    /// <summary>
    /// Seven action labels are matched by seven help keys with the same suffixes, from Dictate
    /// through ReadField. Adding an action here means adding both a label and a help accessor.
    /// </summary>
    public static string Settings_Hotkeys_Label_Dictate => Get("Settings_Hotkeys_Label_Dictate");
    public static string Settings_Hotkeys_Label_Command => Get("Settings_Hotkeys_Label_Command");
    public static string Settings_Hotkeys_Label_ShowHideDock => Get("Settings_Hotkeys_Label_ShowHideDock");
    public static string Settings_Hotkeys_Label_Workspace => Get("Settings_Hotkeys_Label_Workspace");
    public static string Settings_Hotkeys_Label_TypeClipboard => Get("Settings_Hotkeys_Label_TypeClipboard");
    public static string Settings_Hotkeys_Label_ReadClipboard => Get("Settings_Hotkeys_Label_ReadClipboard");
    public static string Settings_Hotkeys_Label_ReadField => Get("Settings_Hotkeys_Label_ReadField");
    public static string Settings_Hotkeys_Help_Dictate => Get("Settings_Hotkeys_Help_Dictate");
    public static string Settings_Hotkeys_Help_Command => Get("Settings_Hotkeys_Help_Command");
    public static string Settings_Hotkeys_Help_ShowHideDock => Get("Settings_Hotkeys_Help_ShowHideDock");
    public static string Settings_Hotkeys_Help_Workspace => Get("Settings_Hotkeys_Help_Workspace");
    public static string Settings_Hotkeys_Help_TypeClipboard => Get("Settings_Hotkeys_Help_TypeClipboard");
    public static string Settings_Hotkeys_Help_ReadClipboard => Get("Settings_Hotkeys_Help_ReadClipboard");
    public static string Settings_Hotkeys_Help_ReadField => Get("Settings_Hotkeys_Help_ReadField");
    /// <summary>
    /// Speech settings strings. The test phrase is localized like any label, so its text depends on
    /// the UI culture active when it is read.
    /// </summary>
    public static string Settings_TTS_EnableLabel => Get("Settings_TTS_EnableLabel");
    public static string Settings_TTS_EngineLabel => Get("Settings_TTS_EngineLabel");
    public static string Settings_TTS_EngineHelp => Get("Settings_TTS_EngineHelp");
    public static string Settings_TTS_Engine_Local => Get("Settings_TTS_Engine_Local");
    public static string Settings_TTS_RateLabel => Get("Settings_TTS_RateLabel");
    public static string Settings_TTS_RateHelp => Get("Settings_TTS_RateHelp");
    public static string Settings_TTS_TestButton => Get("Settings_TTS_TestButton");
    public static string Settings_TTS_TestPhrase => Get("Settings_TTS_TestPhrase");
    /// <summary>
    /// Dock settings come as label and tooltip pairs for each option, plus one pin hint. Each key
    /// falls back on its own.
    /// </summary>
    public static string Settings_Dock_PageTitle => Get("Settings_Dock_PageTitle");
    public static string Settings_Dock_Lede => Get("Settings_Dock_Lede");
    public static string Settings_Dock_ShowDockLabel => Get("Settings_Dock_ShowDockLabel");
    public static string Settings_Dock_ShowDockTooltip => Get("Settings_Dock_ShowDockTooltip");
    public static string Settings_Dock_KeepAboveLabel => Get("Settings_Dock_KeepAboveLabel");
    public static string Settings_Dock_KeepAboveTooltip => Get("Settings_Dock_KeepAboveTooltip");
    public static string Settings_Dock_PinHint => Get("Settings_Dock_PinHint");
    public static string Settings_Dock_StartWithWindowsLabel => Get("Settings_Dock_StartWithWindowsLabel");
    public static string Settings_Dock_StartWithWindowsTooltip => Get("Settings_Dock_StartWithWindowsTooltip");
    public static string Settings_Dock_ShowNotificationsLabel => Get("Settings_Dock_ShowNotificationsLabel");
    public static string Settings_Dock_ShowNotificationsTooltip => Get("Settings_Dock_ShowNotificationsTooltip");
    /// <summary>
    /// Appearance strings. System, Light and Dark are each a single key with no window or dock
    /// prefix, so both theme labels share whatever option texts their callers choose to read.
    /// </summary>
    public static string Settings_Appearance_PageTitle => Get("Settings_Appearance_PageTitle");
    public static string Settings_Appearance_Lede => Get("Settings_Appearance_Lede");
    public static string Settings_Appearance_WindowThemeLabel => Get("Settings_Appearance_WindowThemeLabel");
    public static string Settings_Appearance_WindowThemeTooltip => Get("Settings_Appearance_WindowThemeTooltip");
    public static string Settings_Appearance_DockThemeLabel => Get("Settings_Appearance_DockThemeLabel");
    public static string Settings_Appearance_DockThemeTooltip => Get("Settings_Appearance_DockThemeTooltip");
    public static string Settings_Appearance_System => Get("Settings_Appearance_System");
    public static string Settings_Appearance_Light => Get("Settings_Appearance_Light");
    public static string Settings_Appearance_Dark => Get("Settings_Appearance_Dark");
    /// <summary>
    /// Advanced page strings. The three output-method captions and the three audio-quality captions
    /// are separate keys, each with its own label and tooltip.
    /// </summary>
    public static string Settings_Advanced_PageTitle => Get("Settings_Advanced_PageTitle");
    public static string Settings_Advanced_Lede => Get("Settings_Advanced_Lede");
    public static string Settings_Advanced_OutputMethodLabel => Get("Settings_Advanced_OutputMethodLabel");
    public static string Settings_Advanced_OutputMethodTooltip => Get("Settings_Advanced_OutputMethodTooltip");
    public static string Settings_Advanced_OutputPaste => Get("Settings_Advanced_OutputPaste");
    public static string Settings_Advanced_OutputTypeKeys => Get("Settings_Advanced_OutputTypeKeys");
    public static string Settings_Advanced_OutputByApp => Get("Settings_Advanced_OutputByApp");
    public static string Settings_Advanced_VkLettersLabel => Get("Settings_Advanced_VkLettersLabel");
    public static string Settings_Advanced_VkLettersTooltip => Get("Settings_Advanced_VkLettersTooltip");
    public static string Settings_Advanced_ShowOverlayLabel => Get("Settings_Advanced_ShowOverlayLabel");
    public static string Settings_Advanced_ShowOverlayTooltip => Get("Settings_Advanced_ShowOverlayTooltip");
    public static string Settings_Advanced_KeepMicWarmLabel => Get("Settings_Advanced_KeepMicWarmLabel");
    public static string Settings_Advanced_KeepMicWarmTooltip => Get("Settings_Advanced_KeepMicWarmTooltip");
    public static string Settings_Advanced_AudioQualityLabel => Get("Settings_Advanced_AudioQualityLabel");
    public static string Settings_Advanced_AudioQualityTooltip => Get("Settings_Advanced_AudioQualityTooltip");
    public static string Settings_Advanced_AudioQualityStandard => Get("Settings_Advanced_AudioQualityStandard");
    public static string Settings_Advanced_AudioQualityBalanced => Get("Settings_Advanced_AudioQualityBalanced");
    public static string Settings_Advanced_AudioQualityCompact => Get("Settings_Advanced_AudioQualityCompact");
    public static string Settings_Advanced_ClipboardFallbackLabel => Get("Settings_Advanced_ClipboardFallbackLabel");
    public static string Settings_Advanced_ClipboardFallbackTooltip => Get("Settings_Advanced_ClipboardFallbackTooltip");
    /// <summary>
    /// Typed-keys app list strings: title, tooltip, two buttons, and saved, reloaded, read-failure
    /// and write-failure statuses.
    /// </summary>
    public static string Settings_Advanced_TypedKeysAppsTitle => Get("Settings_Advanced_TypedKeysAppsTitle");
    public static string Settings_Advanced_TypedKeysAppsTooltip => Get("Settings_Advanced_TypedKeysAppsTooltip");
    public static string Settings_Advanced_OpenInNotepadBtn => Get("Settings_Advanced_OpenInNotepadBtn");
    public static string Settings_Advanced_ReloadBtn => Get("Settings_Advanced_ReloadBtn");
    public static string Settings_Advanced_TypedKeysSaved => Get("Settings_Advanced_TypedKeysSaved");
    public static string Settings_Advanced_TypedKeysReloaded => Get("Settings_Advanced_TypedKeysReloaded");
    public static string Settings_Advanced_TypedKeysReadFail => Get("Settings_Advanced_TypedKeysReadFail");
    public static string Settings_Advanced_TypedKeysWriteFail => Get("Settings_Advanced_TypedKeysWriteFail");
    /// <summary>
    /// About page strings. The version, build and installed-from entries are Format keys, returned
    /// as raw patterns for the caller to fill.
    /// </summary>
    public static string Settings_About_PageTitle => Get("Settings_About_PageTitle");
    public static string Settings_About_Lede => Get("Settings_About_Lede");
    public static string Settings_About_AppNameWindows => Get("Settings_About_AppNameWindows");
    public static string Settings_About_VersionFormat => Get("Settings_About_VersionFormat");
    public static string Settings_About_BuiltFormat => Get("Settings_About_BuiltFormat");
    public static string Settings_About_InstalledFromFormat => Get("Settings_About_InstalledFromFormat");
    public static string Settings_About_UpdatesViaStore => Get("Settings_About_UpdatesViaStore");
    /// <summary>
    /// These cancellation notices and the elapsed-time dock tooltip sit among the About keys. Their
    /// position has no effect, because lookup is by key alone.
    /// </summary>
    public static string Notify_RecordingCancelled => Get("Notify_RecordingCancelled");
    public static string Notify_ProcessingCancelled => Get("Notify_ProcessingCancelled");
    public static string Dock_Tooltip_ProcessingElapsed => Get("Dock_Tooltip_ProcessingElapsed");
    /// <summary>
    /// The update-available text exists both as a plain key and as a Format key. A caller chooses
    /// which to read depending on whether it has a value to insert.
    /// </summary>
    public static string Settings_About_UpdateAvailable => Get("Settings_About_UpdateAvailable");
    public static string Settings_About_UpdateAvailableFormat => Get("Settings_About_UpdateAvailableFormat");
    public static string Settings_About_CheckUpdatesBtn => Get("Settings_About_CheckUpdatesBtn");
    public static string Settings_About_UpdateBtn => Get("Settings_About_UpdateBtn");
    public static string Settings_About_UpdateBtnTooltip => Get("Settings_About_UpdateBtnTooltip");
    public static string Settings_About_OpenLogsBtn => Get("Settings_About_OpenLogsBtn");
    public static string Settings_About_Checking => Get("Settings_About_Checking");
    /// <summary>
    /// The checked-at and on-latest patterns are Format keys too. If the caller inserts a date or
    /// time, that value's own formatting follows whatever culture the caller passes to the format
    /// call, not necessarily the UI culture used to fetch the pattern.
    /// </summary>
    public static string Settings_About_CheckedAtFormat => Get("Settings_About_CheckedAtFormat");
    public static string Settings_About_OnLatestFormat => Get("Settings_About_OnLatestFormat");
    public static string Settings_About_UpdateCheckFailed => Get("Settings_About_UpdateCheckFailed");
    public static string Settings_About_UpdateFailed => Get("Settings_About_UpdateFailed");
    public static string Settings_About_Downloading => Get("Settings_About_Downloading");
    public static string Settings_About_DownloadingFormat => Get("Settings_About_DownloadingFormat");
    /// <summary>
    /// Android, help-and-feedback, legal and quit strings are plain captions resolved per read like
    /// the rest.
    /// </summary>
    public static string Settings_About_AndroidTitle => Get("Settings_About_AndroidTitle");
    public static string Settings_About_AndroidLede => Get("Settings_About_AndroidLede");
    public static string Settings_About_OpenPlayLink => Get("Settings_About_OpenPlayLink");
    public static string Settings_About_ScanQrHint => Get("Settings_About_ScanQrHint");
    public static string Settings_About_HelpFeedbackTitle => Get("Settings_About_HelpFeedbackTitle");
    public static string Settings_About_HelpFeedbackLede => Get("Settings_About_HelpFeedbackLede");
    public static string Settings_About_HowItWorksBtn => Get("Settings_About_HowItWorksBtn");
    public static string Settings_About_SendFeedbackBtn => Get("Settings_About_SendFeedbackBtn");
    public static string Settings_About_LegalTitle => Get("Settings_About_LegalTitle");
    public static string Settings_About_PrivacyLink => Get("Settings_About_PrivacyLink");
    public static string Settings_About_TermsLink => Get("Settings_About_TermsLink");
    public static string Settings_About_QuitTitle => Get("Settings_About_QuitTitle");
    public static string Settings_About_QuitTooltip => Get("Settings_About_QuitTooltip");
    public static string Settings_About_QuitBtn => Get("Settings_About_QuitBtn");
    /// <summary>
    /// This cancel caption is its own key, separate from the feedback window's cancel key.
    /// Translating one does not change the other.
    /// </summary>
    public static string Common_Cancel => Get("Common_Cancel");
    /// <summary>
    /// Dock tooltips. The signed-out and update-available tooltips are plain keys, unlike the
    /// elapsed-time tooltip above, whose value is not shown to carry a Format suffix.
    /// </summary>
    public static string Dock_Tooltip_DragHandle => Get("Dock_Tooltip_DragHandle");
    public static string Dock_Tooltip_Mic => Get("Dock_Tooltip_Mic");
    public static string Dock_Tooltip_Command => Get("Dock_Tooltip_Command");
    public static string Dock_Tooltip_Workspace => Get("Dock_Tooltip_Workspace");
    public static string Dock_Tooltip_Settings => Get("Dock_Tooltip_Settings");
    public static string Dock_Tooltip_SignedOut => Get("Dock_Tooltip_SignedOut");
    public static string Dock_Tooltip_UpdateAvailable => Get("Dock_Tooltip_UpdateAvailable");
    /// <summary>
    /// Dock context-menu captions, one key per pin side plus auto, hide, start with Windows,
    /// settings and exit.
    /// </summary>
    public static string Dock_Menu_PinTop => Get("Dock_Menu_PinTop");
    public static string Dock_Menu_PinBottom => Get("Dock_Menu_PinBottom");
    public static string Dock_Menu_PinLeft => Get("Dock_Menu_PinLeft");
    public static string Dock_Menu_PinRight => Get("Dock_Menu_PinRight");
    public static string Dock_Menu_PinAuto => Get("Dock_Menu_PinAuto");
    public static string Dock_Menu_HideDock => Get("Dock_Menu_HideDock");
    public static string Dock_Menu_StartWithWindows => Get("Dock_Menu_StartWithWindows");
    public static string Dock_Menu_Settings => Get("Dock_Menu_Settings");
    public static string Dock_Menu_Exit => Get("Dock_Menu_Exit");
    /// <summary>
    /// Workspace window strings: headings, source chips and buttons, each a single key.
    /// </summary>
    public static string Workspace_WindowTitle => Get("Workspace_WindowTitle");
    public static string Workspace_Lede => Get("Workspace_Lede");
    public static string Workspace_SourceHeading => Get("Workspace_SourceHeading");
    public static string Workspace_ResultHeading => Get("Workspace_ResultHeading");
    public static string Workspace_Chip_FocusedField => Get("Workspace_Chip_FocusedField");
    public static string Workspace_Chip_Clipboard => Get("Workspace_Chip_Clipboard");
    public static string Workspace_Chip_ClipboardAudio => Get("Workspace_Chip_ClipboardAudio");
    public static string Workspace_Btn_SparkleTarget => Get("Workspace_Btn_SparkleTarget");
    public static string Workspace_Btn_Clear => Get("Workspace_Btn_Clear");
    /// <summary>
    /// Plain status messages for the workspace. A missing key shows its name in the status line
    /// rather than leaving it empty.
    /// </summary>
    public static string Workspace_Status_NoSource => Get("Workspace_Status_NoSource");
    public static string Workspace_Status_Unclear => Get("Workspace_Status_Unclear");
    public static string Workspace_Status_UndoUnavailable => Get("Workspace_Status_UndoUnavailable");
    public static string Workspace_Status_Cleared => Get("Workspace_Status_Cleared");
    public static string Workspace_Status_ResultCopied => Get("Workspace_Status_ResultCopied");
    public static string Workspace_Status_LoadedFromFocused => Get("Workspace_Status_LoadedFromFocused");
    public static string Workspace_Status_LoadedFromClipboard => Get("Workspace_Status_LoadedFromClipboard");
    public static string Workspace_Status_ClipboardEmpty => Get("Workspace_Status_ClipboardEmpty");
    public static string Workspace_Status_CantTranscribeNoApi => Get("Workspace_Status_CantTranscribeNoApi");
    /// <summary>
    /// Workspace patterns for transcription, reading, extraction and size limits. They are all
    /// returned raw, so each caller's argument list must match the placeholders in every
    /// translation.
    /// </summary>
    public static string Workspace_Status_TranscribingFormat => Get("Workspace_Status_TranscribingFormat");
    public static string Workspace_Status_ReadFailFormat => Get("Workspace_Status_ReadFailFormat");
    public static string Workspace_Status_EmptyFileFormat => Get("Workspace_Status_EmptyFileFormat");
    public static string Workspace_Status_TranscribeFailedFormat => Get("Workspace_Status_TranscribeFailedFormat");
    /// <summary>
    /// The no-detail text is a standalone key, separate from the patterns around it. A caller can
    /// substitute it for a missing detail value before formatting.
    /// </summary>
    public static string Workspace_Status_NoDetail => Get("Workspace_Status_NoDetail");
    public static string Workspace_Status_NoSpeechFormat => Get("Workspace_Status_NoSpeechFormat");
    public static string Workspace_Status_TranscribedFormat => Get("Workspace_Status_TranscribedFormat");
    public static string Workspace_Status_TranscribeErrorFormat => Get("Workspace_Status_TranscribeErrorFormat");
    public static string Workspace_Status_ExtractingFormat => Get("Workspace_Status_ExtractingFormat");
    public static string Workspace_Status_ExtractedFormat => Get("Workspace_Status_ExtractedFormat");
    public static string Workspace_Status_ExtractedTruncatedFormat => Get("Workspace_Status_ExtractedTruncatedFormat");
    public static string Workspace_Status_ExtractFailedFormat => Get("Workspace_Status_ExtractFailedFormat");
    public static string Workspace_Status_DocumentTooLargeFormat => Get("Workspace_Status_DocumentTooLargeFormat");
    /// <summary>
    /// The fallback text for a failed workspace command is its own key, separate from the ApiError
    /// command-failure key further down.
    /// </summary>
    public static string Workspace_CommandFailedFallback => Get("Workspace_CommandFailedFallback");
    /// <summary>
    /// Feedback window strings. Its cancel caption is independent of the shared cancel key above.
    /// </summary>
    public static string Feedback_WindowTitle => Get("Feedback_WindowTitle");
    public static string Feedback_Heading => Get("Feedback_Heading");
    public static string Feedback_Lede => Get("Feedback_Lede");
    public static string Feedback_Btn_Cancel => Get("Feedback_Btn_Cancel");
    public static string Feedback_Btn_Send => Get("Feedback_Btn_Send");
    public static string Feedback_Err_Empty => Get("Feedback_Err_Empty");
    public static string Feedback_Status_Sending => Get("Feedback_Status_Sending");
    public static string Feedback_Err_NetworkFail => Get("Feedback_Err_NetworkFail");
    public static string Feedback_Err_SeeLog => Get("Feedback_Err_SeeLog");
    /// <summary>
    /// Login window strings parallel several account-page keys, such as the sign-in and create
    /// captions and the error text, but are stored separately, so the two screens can read
    /// differently.
    /// </summary>
    public static string Login_WindowTitle_SignIn => Get("Login_WindowTitle_SignIn");
    public static string Login_WindowTitle_CreateAccount => Get("Login_WindowTitle_CreateAccount");
    public static string Login_Lede_SignIn => Get("Login_Lede_SignIn");
    public static string Login_Lede_CreateAccount => Get("Login_Lede_CreateAccount");
    public static string Login_Btn_SignIn => Get("Login_Btn_SignIn");
    public static string Login_Btn_CreateAccount => Get("Login_Btn_CreateAccount");
    public static string Login_Toggle_ToRegister => Get("Login_Toggle_ToRegister");
    public static string Login_Toggle_ToSignIn => Get("Login_Toggle_ToSignIn");
    public static string Login_Err_EmailPasswordRules => Get("Login_Err_EmailPasswordRules");
    public static string Login_Busy_SigningIn => Get("Login_Busy_SigningIn");
    public static string Login_Busy_Creating => Get("Login_Busy_Creating");
    public static string Login_VerifyFormat => Get("Login_VerifyFormat");
    public static string Login_Err_SignInFailed => Get("Login_Err_SignInFailed");
    /// <summary>
    /// Overlay state captions and the overlay's menu items, resolved per read.
    /// </summary>
    public static string Overlay_State_Recording => Get("Overlay_State_Recording");
    public static string Overlay_State_Command => Get("Overlay_State_Command");
    public static string Overlay_State_Processing => Get("Overlay_State_Processing");
    public static string Overlay_State_ProcessingCommand => Get("Overlay_State_ProcessingCommand");
    public static string Overlay_Menu_ResetPosition => Get("Overlay_Menu_ResetPosition");
    public static string Overlay_Menu_HideOverlay => Get("Overlay_Menu_HideOverlay");
    /// <summary>
    /// Tray strings, including an app name key separate from the notification app name key below.
    /// </summary>
    public static string Tray_AlreadyRunning => Get("Tray_AlreadyRunning");
    public static string Tray_AppName => Get("Tray_AppName");
    public static string Tray_Menu_ShowDock => Get("Tray_Menu_ShowDock");
    public static string Tray_Menu_HideDock => Get("Tray_Menu_HideDock");
    public static string Tray_Menu_Settings => Get("Tray_Menu_Settings");
    public static string Tray_Menu_Exit => Get("Tray_Menu_Exit");
    public static string Tray_Tooltip_Idle => Get("Tray_Tooltip_Idle");
    public static string Tray_Tooltip_Recording => Get("Tray_Tooltip_Recording");
    public static string Tray_Tooltip_Transcribing => Get("Tray_Tooltip_Transcribing");
    /// <summary>
    /// Notification strings, mostly in title and body pairs. The Google sign-in one has an extra
    /// status key.
    /// </summary>
    public static string Notify_GoogleSignInFailed => Get("Notify_GoogleSignInFailed");
    public static string Notify_GoogleSignedIn_Status => Get("Notify_GoogleSignedIn_Status");
    public static string Notify_GoogleSignedIn_Title => Get("Notify_GoogleSignedIn_Title");
    public static string Notify_GoogleSignedIn_Body => Get("Notify_GoogleSignedIn_Body");
    public static string Notify_UpdateAvailable_Title => Get("Notify_UpdateAvailable_Title");
    public static string Notify_UpdateAvailable_BodyFormat => Get("Notify_UpdateAvailable_BodyFormat");
    public static string Notify_Startup_BlockedByUser => Get("Notify_Startup_BlockedByUser");
    public static string Notify_Startup_BlockedByPolicy => Get("Notify_Startup_BlockedByPolicy");
    public static string Notify_Startup_Failed => Get("Notify_Startup_Failed");
    /// <summary>
    /// The clipboard-empty notice has two body variants. The caller picks which key to read; this
    /// class applies no logic to choose between them.
    /// </summary>
    public static string Notify_ClipboardEmpty_Title => Get("Notify_ClipboardEmpty_Title");
    public static string Notify_ClipboardEmpty_Body => Get("Notify_ClipboardEmpty_Body");
    public static string Notify_ClipboardEmpty_BodyVoice => Get("Notify_ClipboardEmpty_BodyVoice");
    /// <summary>
    /// The countdown and auto-stop notices are Format patterns for both title and body, returned
    /// raw for the caller to fill.
    /// </summary>
    public static string Notify_TypeClipboardCountdown_TitleFormat => Get("Notify_TypeClipboardCountdown_TitleFormat");
    public static string Notify_TypeClipboardCountdown_BodyFormat => Get("Notify_TypeClipboardCountdown_BodyFormat");
    public static string Notify_TypingBlocked_Title => Get("Notify_TypingBlocked_Title");
    public static string Notify_TypingBlocked_Body => Get("Notify_TypingBlocked_Body");
    public static string Notify_SignIn_Title => Get("Notify_SignIn_Title");
    public static string Notify_SignIn_Body => Get("Notify_SignIn_Body");
    public static string Notify_AutoStop_TitleFormat => Get("Notify_AutoStop_TitleFormat");
    public static string Notify_AutoStop_BodyFormat => Get("Notify_AutoStop_BodyFormat");
    public static string Notify_TerminalRefused_Title => Get("Notify_TerminalRefused_Title");
    public static string Notify_TerminalRefused_Body => Get("Notify_TerminalRefused_Body");
    public static string Notify_MicUnavailable_Title => Get("Notify_MicUnavailable_Title");
    public static string Notify_MicUnavailable_Body => Get("Notify_MicUnavailable_Body");
    /// <summary>
    /// This app name key is separate from the tray's app name key, so the two can differ if only
    /// one is translated.
    /// </summary>
    public static string Notify_AppName => Get("Notify_AppName");
    public static string Notify_SomethingWrong => Get("Notify_SomethingWrong");
    public static string Notify_FieldUnreadable_Title => Get("Notify_FieldUnreadable_Title");
    public static string Notify_FieldUnreadable_Body => Get("Notify_FieldUnreadable_Body");
    public static string Notify_NothingToWork_Title => Get("Notify_NothingToWork_Title");
    public static string Notify_NothingToWork_Body => Get("Notify_NothingToWork_Body");
    public static string Notify_DidntCatch_Title => Get("Notify_DidntCatch_Title");
    public static string Notify_DidntCatch_Body => Get("Notify_DidntCatch_Body");
    public static string Notify_UndoUnavailable_Title => Get("Notify_UndoUnavailable_Title");
    public static string Notify_UndoUnavailable_Body => Get("Notify_UndoUnavailable_Body");
    public static string Notify_UndoSent_Title => Get("Notify_UndoSent_Title");
    public static string Notify_UndoSent_Body => Get("Notify_UndoSent_Body");
    /// <summary>
    /// Reading notices have a general title and separate clipboard and field titles sharing one
    /// body pattern, which the caller formats.
    /// </summary>
    public static string Notify_Reading_Title => Get("Notify_Reading_Title");
    public static string Notify_Reading_Clipboard_Title => Get("Notify_Reading_Clipboard_Title");
    public static string Notify_Reading_Field_Title => Get("Notify_Reading_Field_Title");
    public static string Notify_Reading_BodyFormat => Get("Notify_Reading_BodyFormat");
    public static string Notify_NothingToRead_Title => Get("Notify_NothingToRead_Title");
    public static string Notify_NothingToRead_Body => Get("Notify_NothingToRead_Body");
    public static string Notify_NothingToReadField_Title => Get("Notify_NothingToReadField_Title");
    public static string Notify_NothingToReadField_Body => Get("Notify_NothingToReadField_Body");
    /// <summary>
    /// The speech-disabled notice has one title and two alternative bodies. Selection between them
    /// happens in the caller.
    /// </summary>
    public static string Notify_TtsDisabled_Title => Get("Notify_TtsDisabled_Title");
    public static string Notify_TtsDisabled_BodyNoGrant => Get("Notify_TtsDisabled_BodyNoGrant");
    public static string Notify_TtsDisabled_BodyNeedToggle => Get("Notify_TtsDisabled_BodyNeedToggle");
    public static string Notify_ClearUnavailable_Title => Get("Notify_ClearUnavailable_Title");
    public static string Notify_ClearUnavailable_Body => Get("Notify_ClearUnavailable_Body");
    public static string Notify_Copied_Title => Get("Notify_Copied_Title");
    public static string Notify_Copied_Body => Get("Notify_Copied_Body");
    public static string Notify_PasteBlocked_Title => Get("Notify_PasteBlocked_Title");
    public static string Notify_PasteBlocked_Body => Get("Notify_PasteBlocked_Body");
    public static string Notify_ClipboardBusy_Title => Get("Notify_ClipboardBusy_Title");
    public static string Notify_ClipboardBusy_Body => Get("Notify_ClipboardBusy_Body");
    public static string Notify_PasteFailed_Title => Get("Notify_PasteFailed_Title");
    public static string Notify_PasteFailed_Body => Get("Notify_PasteFailed_Body");
    /// <summary>
    /// API error texts, plain failure messages plus title and body pairs for signed-out, limit and
    /// rate-limit cases.
    /// </summary>
    public static string ApiError_TranscribeFailed => Get("ApiError_TranscribeFailed");
    public static string ApiError_CommandFailed => Get("ApiError_CommandFailed");
    public static string ApiError_SignedOut_Title => Get("ApiError_SignedOut_Title");
    public static string ApiError_SignedOut_Body => Get("ApiError_SignedOut_Body");
    public static string ApiError_CommandLimit_Title => Get("ApiError_CommandLimit_Title");
    public static string ApiError_CommandLimit_Body => Get("ApiError_CommandLimit_Body");
    public static string ApiError_LimitReached_Title => Get("ApiError_LimitReached_Title");
    public static string ApiError_LimitReached_Body => Get("ApiError_LimitReached_Body");
    public static string ApiError_RateLimited_Title => Get("ApiError_RateLimited_Title");
    public static string ApiError_RateLimited_Body => Get("ApiError_RateLimited_Body");

    /// <summary>
    /// The one ResourceManager used by every lookup. The base name must match the embedded
    /// resources' manifest name; if no resource set can be found at all, ResourceManager throws
    /// rather than returning null, so the key fallback in Get does not cover that case. Declaring
    /// this after the accessors is fine because they are properties evaluated on each read. A
    /// static field initializer placed above this line that called Get would run first and find
    /// this field still null.
    /// </summary>
    private static readonly ResourceManager Rm =
        new ResourceManager("ElsaNix.Windows.Resources.Strings", typeof(Strings).Assembly);
}
