using Avalonia.Controls;

namespace Renmeren.Modpack.Desktop.Views;

/// <summary>Small fluent helpers for controls built in code.</summary>
internal static class ControlExtensions
{
    /// <summary>Gives the control the name that tests and automation find it by.</summary>
    public static T Mark<T>(this T control, string name) where T : Control
    {
        control.Name = name;
        return control;
    }

    public static T With<T>(this T control, Action<T> configure) where T : Control
    {
        configure(control);
        return control;
    }

    public static T Enabled<T>(this T control, bool enabled) where T : Control
    {
        control.IsEnabled = enabled;
        return control;
    }
}
