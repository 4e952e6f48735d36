/*
 * Forces a fixed window title by detouring user32's SetWindowTextW, so each call to it reaches the
 * original function with the constant title in place of the caller's text. Awake installs the
 * detour first; one frame later a coroutine sets the title on the process's main window, and that
 * call goes through the hook as well. OnDestroy disposes the detour.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using BepInEx;
using MonoMod.RuntimeDetour;
using UnityEngine;

[BepInPlugin("com.torlator.windowtitlehook", "Window Title Hook", "1.0.0")]
public class WindowTitleHookPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Matches the native signature, with the string as a raw pointer, so the hook can hand its own
    /// buffer to the original.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
    private delegate bool SetWindowTextWDelegate(IntPtr hWnd, IntPtr lpString);

    private const string ForcedTitle =
        "Encore! Gemini-3-pro 机翻 by torlator1234";

    /// <summary>
    /// Static fields keep the delegates referenced while native code holds their pointers; a
    /// collected delegate would leave the detour pointing at a freed thunk.
    /// </summary>
    private static NativeDetour _setWindowTextDetour;
    private static SetWindowTextWDelegate _origSetWindowTextW;
    private static SetWindowTextWDelegate _hookSetWindowTextW;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string lpModuleName);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
    private static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetWindowTextW(IntPtr hWnd, string lpString);

    private void Awake()
    {
        HookSetWindowTextW();
        StartCoroutine(ForceTitleNextFrame());
    }

    private IEnumerator ForceTitleNextFrame()
    {
        yield return null;
        ForceMainWindowTitle();
    }

    private void OnDestroy()
    {
        _setWindowTextDetour?.Dispose();
    }

    private void HookSetWindowTextW()
    {
        // Resolves the export from user32, which is already loaded; if either lookup fails, no
        // hook is installed and only the one-off title set remains.
        var hModule = GetModuleHandle("user32.dll");
        if (hModule == IntPtr.Zero)
        {
            return;
        }

        var procAddress = GetProcAddress(hModule, "SetWindowTextW");
        if (procAddress == IntPtr.Zero)
        {
            return;
        }

        _hookSetWindowTextW = HookedSetWindowTextW;
        var hookPtr = Marshal.GetFunctionPointerForDelegate(_hookSetWindowTextW);
        _setWindowTextDetour = new NativeDetour(procAddress, hookPtr);
        // The trampoline is made before Apply, so calls to the original skip the patched entry and
        // do not recurse into the hook.
        _origSetWindowTextW = _setWindowTextDetour.GenerateTrampoline<SetWindowTextWDelegate>();
        _setWindowTextDetour.Apply();
    }

    private static bool HookedSetWindowTextW(IntPtr hWnd, IntPtr lpString)
    {
        IntPtr titlePtr = IntPtr.Zero;
        try
        {
            // The caller's lpString is ignored; the forced title is copied into unmanaged memory
            // for the call and freed afterwards, even if the call throws.
            titlePtr = Marshal.StringToHGlobalUni(ForcedTitle);
            return _origSetWindowTextW(hWnd, titlePtr);
        }
        finally
        {
            if (titlePtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(titlePtr);
            }
        }
    }

    private static void ForceMainWindowTitle()
    {
        // MainWindowHandle is zero when the process has no main window yet, and then nothing is
        // set.
        var hWnd = Process.GetCurrentProcess().MainWindowHandle;
        if (hWnd == IntPtr.Zero)
        {
            return;
        }

        SetWindowTextW(hWnd, ForcedTitle);
    }
}
