using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;
using Serilog;
using Windows.ApplicationModel;
using ElsaNix.Windows;

namespace ElsaNix.Windows.Services;

/// <summary>
/// "Windows 시작 시 실행" 토글. 배포 채널(AppConfig.IsManagedExternally)로 메커니즘이 갈린다:
/// - MSIX/Store: StartupTask(매니페스트에 선언된 AppStartupTask). 사용자가 설정 > 시작 프로그램에서
///   끄거나 정책으로 막으면 RequestEnableAsync가 그 상태를 돌려준다(우리가 강제로 되살리지 않는다).
/// - Inno: HKCU..\Run (토글로 제어).
/// MSIX에서 Inno 레지스트리에 쓰면 가상화돼 실제 시작 프로그램과 어긋나므로 금지.
/// </summary>
public static class StartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "ElsaNix";
    // package.appxmanifest의 uap5:StartupTask TaskId와 일치해야 한다(계약).
    private const string MsixTaskId = "ElsaNixStartup";

    /// <summary>
    /// Empty when the main module path is unavailable; enabling then writes nothing.
    /// </summary>
    private static string ExePath =>
        Process.GetCurrentProcess().MainModule?.FileName ?? "";

    /// <summary>현재 상태(토글 초기화·상태 라벨용).</summary>
    public static bool IsEnabled()
    {
        if (AppConfig.IsManagedExternally)
        {
            try
            {
                // This blocks on the async call; IsEnabled must stay synchronous for toggle setup.
                var state = StartupTask.GetAsync(MsixTaskId).AsTask().GetAwaiter().GetResult().State;
                // DisabledByUser and DisabledByPolicy both read as off, so the toggle shows off
                // even when the user cannot turn it on from here; EnabledByPolicy reads as on.
                return state is StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "StartupManager (MSIX): GetAsync failed");
                return false;
            }
        }

        // Inno: HKCU Run 값 존재.
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey);
            string? value = key?.GetValue(ValueName) as string;
            // An empty string value counts as not registered, same as a missing value.
            return value is { Length: > 0 };
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "StartupManager (Inno): read failed");
            return false;
        }
    }

    /// <summary>토글: 켜기 → 채널별 등록(필요 시 RequestEnableAsync로 OS 동의 유도), 끄기 → 해제.</summary>
    public static async Task<StartupSetResult> SetAsync(bool enabled)
    {
        if (AppConfig.IsManagedExternally)
        {
            try
            {
                StartupTask task = await StartupTask.GetAsync(MsixTaskId);
                if (enabled)
                {
                    // 최초 1회는 OS가 동의 UI를 띄울 수 있다(정상 플로우). 사용자가 설정>시작
                    // 프로그램에서 끄거나 정책으로 막으면 그 상태가 돌아온다.
                    StartupTaskState result = await task.RequestEnableAsync();
                    Log.Information("StartupManager (MSIX): RequestEnable -> {State}", result);
                    // Any other state, such as one the user must resolve outside the app, maps to
                    // Failed so callers never report Enabled wrongly.
                    return result switch
                    {
                        StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy => StartupSetResult.Enabled,
                        StartupTaskState.DisabledByUser => StartupSetResult.BlockedByUser,
                        StartupTaskState.DisabledByPolicy => StartupSetResult.BlockedByPolicy,
                        _ => StartupSetResult.Failed,
                    };
                }
                // Disable is called only on the off path; the enable branch returns before
                // reaching it.
                task.Disable();
                Log.Information("StartupManager (MSIX): Disable called");
                return StartupSetResult.Disabled;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "StartupManager (MSIX): Set({Enabled}) failed", enabled);
                return StartupSetResult.Failed;
            }
        }

        // Inno: HKCU Run 직접. (MSIX에서 이 분기에 들어오지 않도록 위에서 차단.)
        try
        {
            using RegistryKey? key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (key is null) return StartupSetResult.Failed;
            if (enabled)
            {
                string exe = ExePath;
                if (!string.IsNullOrEmpty(exe))
                    key.SetValue(ValueName, $"\"{exe}\"");
            }
            else
            {
                if (key.GetValue(ValueName) is not null)
                    key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
            Log.Information("StartupManager (Inno): start-with-Windows = {Enabled}", enabled);
            // Enabled is reported even when the exe path was empty and nothing was written; a
            // later IsEnabled then returns false.
            return enabled ? StartupSetResult.Enabled : StartupSetResult.Disabled;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "StartupManager (Inno): write failed");
            return StartupSetResult.Failed;
        }
    }
}
