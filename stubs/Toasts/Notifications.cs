// Stand-in for Microsoft.Toolkit.Uwp.Notifications (the toast builder and compat layer), here because its
// net461 build needs Windows SDK contracts that aren't served. There is no toast platform here: making a
// notifier, showing a toast or touching the history throws the COMException that Windows gives with
// WPN_E_PLATFORM_UNAVAILABLE (0x803E0105), which Notifier.cs already takes as "toasts are off". Only what
// src/Notifier.cs calls.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Windows.UI.Notifications;

namespace Microsoft.Toolkit.Uwp.Notifications;

public static class ToastNotificationManagerCompat
{
    /// <summary>A toast or one of its buttons was clicked. No toast is ever shown here, so it is never raised
    /// and handlers aren't kept.</summary>
    public static event Action<ToastNotificationActivatedEventArgsCompat>? OnActivated { add { } remove { } }

    public static ToastNotificationHistoryCompat History { get; } = new();

    public static ToastNotifier CreateToastNotifier() => throw PlatformUnavailable();

    /// <summary>Nothing was registered on a PC without the platform, so there is nothing to remove.</summary>
    public static void Uninstall() { }

    internal static COMException PlatformUnavailable() =>
        new("The notification platform is unavailable.", unchecked((int)0x803E0105));
}

/// <summary>The app's toasts in Notification Centre, by tag and group.</summary>
public sealed class ToastNotificationHistoryCompat
{
    internal ToastNotificationHistoryCompat() { }

    public void Remove(string tag, string group) => throw ToastNotificationManagerCompat.PlatformUnavailable();

    public void Clear() => throw ToastNotificationManagerCompat.PlatformUnavailable();
}

public sealed class ToastNotificationActivatedEventArgsCompat
{
    internal ToastNotificationActivatedEventArgsCompat(string argument, IReadOnlyDictionary<string, object> userInput)
    {
        Argument = argument;
        UserInput = userInput;
    }

    /// <summary>The clicked toast's or button's arguments, for <see cref="ToastArguments.Parse"/>.</summary>
    public string Argument { get; }

    /// <summary>Text typed into the toast's input boxes, by box id.</summary>
    public IReadOnlyDictionary<string, object> UserInput { get; }
}

/// <summary>The key/value arguments of a toast, written as "key=value;key=value".</summary>
public sealed class ToastArguments
{
    private readonly Dictionary<string, string> _values = new();

    public static ToastArguments Parse(string toastArgumentsStr)
    {
        var args = new ToastArguments();
        foreach (var pair in toastArgumentsStr.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            if (eq < 0) args._values[pair] = "";
            else args._values[pair.Substring(0, eq)] = pair.Substring(eq + 1);
        }
        return args;
    }

    public bool TryGetValue(string key, out string value) => _values.TryGetValue(key, out value!);
}

/// <summary>Builds a toast. The content only matters to the platform, which isn't here, so the builder keeps
/// none of it and <see cref="Show"/> reports the platform unavailable.</summary>
public sealed class ToastContentBuilder
{
    public ToastContentBuilder AddArgument(string key, string value) => this;

    public ToastContentBuilder AddText(string text, int? hintMaxLines = null) => this;

    public ToastContentBuilder AddAppLogoOverride(Uri uri, ToastGenericAppLogoCrop hintCrop) => this;

    public ToastContentBuilder SetToastScenario(ToastScenario scenario) => this;

    public ToastContentBuilder AddButton(ToastButton button) => this;

    /// <summary>The typed text comes back in UserInput under <paramref name="id"/>.</summary>
    public ToastContentBuilder AddInputTextBox(string id, string placeHolderContent) => this;

    public ToastContentBuilder AddAudio(ToastAudio audio) => this;

    /// <summary>Lets <paramref name="customize"/> set the tag and group, then shows the toast.</summary>
    public void Show(Action<ToastNotification> customize) => throw ToastNotificationManagerCompat.PlatformUnavailable();
}

public sealed class ToastButton
{
    public ToastButton SetContent(string content) => this;

    public ToastButton AddArgument(string key, string value) => this;

    /// <summary>Puts the button beside that input box.</summary>
    public ToastButton SetTextBoxId(string textBoxId) => this;
}

public sealed class ToastAudio
{
    public bool Silent { get; set; }
}

public enum ToastGenericAppLogoCrop
{
    Circle,
}

public enum ToastScenario
{
    /// <summary>Stays up, with the call ringtone.</summary>
    IncomingCall,
}
