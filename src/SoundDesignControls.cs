/*
 * Builds the sound-design editors' controls: wrapped grey labels, collapsed expanders, labelled
 * sliders and a four-slider amplitude envelope. One slider overload binds to a property by name
 * through reflection and writes each move back into the object; the other hands the value to a
 * callback. Each slider's label is redrawn with up to three decimals and its unit.
 */
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Valvalin;

/// <summary>Reusable controls: friendly always, exact detail collapsed.</summary>
public static class SoundDesignControls
{
    /// <summary>Moves the panel's children from <paramref name="first"/> onward
    /// into a collapsible settings section.</summary>
    public static void Fold(Panel panel, int first, string title, bool expanded = false)
    {
        var content = new StackPanel();
        // Removing at the same index each pass shifts the next child into it, so order is kept:
        // with five children and first 2, children 2, 3 and 4 move in order and the expander lands
        // after children 0 and 1.
        while (panel.Children.Count > first)
        {
            var e = panel.Children[first];
            panel.Children.RemoveAt(first);
            content.Children.Add(e);
        }

        var advanced = Advanced(content, title);
        advanced.IsExpanded = expanded;
        panel.Children.Add(advanced);
    }

    public static Expander Advanced(FrameworkElement content, string title = "Advanced settings") =>
        new()
        {
            Header = title,
            Content = content,
            IsExpanded = false,
            Foreground = Brushes.LightCyan,
            Margin = new Thickness(0, 14, 0, 10)
        };

    public static TextBlock Label(string text, double size = 12) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = Brushes.LightGray,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 7)
    };

    public static void Slider(Panel parent, object value, string property, string title,
        double min, double max, Action changed, string unit = "")
    {
        // The property is looked up by name on the runtime type, and its current value is
        // converted to double to start the slider.
        var property_info = value.GetType().GetProperty(property);
        double current = Convert.ToDouble(property_info.GetValue(value), CultureInfo.InvariantCulture);
        var box = new StackPanel { Margin = new Thickness(6, 0, 12, 10) };
        var label = Label($"{title} · {current:0.###} {unit}");
        var s = new Slider { Minimum = min, Maximum = max, Value = current };
        s.ValueChanged += (_, _) =>
        {
            // Reflection will not store a boxed double in a float property, so float properties
            // get the value cast to float first; any other property type receives the double.
            property_info.SetValue(value, property_info.PropertyType == typeof(float) ? (object)(float)s.Value : s.Value);
            label.Text = $"{title} · {s.Value:0.###} {unit}";
            changed();
        };
        box.Children.Add(label);
        box.Children.Add(s);
        parent.Children.Add(box);
    }

    /// <summary>Labelled slider that reports each new value.</summary>
    public static void Slider(Panel parent, string title, double min, double max,
        double current, Action<double> changed, string unit = "")
    {
        var box = new StackPanel { Margin = new Thickness(6, 0, 12, 10) };
        var label = Label($"{title} · {current:0.###} {unit}");
        var s = new Slider { Minimum = min, Maximum = max, Value = current };
        s.ValueChanged += (_, _) =>
        {
            label.Text = $"{title} · {s.Value:0.###} {unit}";
            changed(s.Value);
        };
        box.Children.Add(label);
        box.Children.Add(s);
        parent.Children.Add(box);
    }

    public static void Envelope(Panel parent, VoiceEnvelope envelope, Action changed)
    {
        parent.Children.Add(Label("AMPLITUDE ENVELOPE", 13));
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
        // Attack and Release keep small positive minimums while Decay and Sustain can reach 0;
        // Sustain is a 0 to 1 level with no unit.
        Slider(grid, envelope, nameof(VoiceEnvelope.Attack), "Attack", .0001, 3, changed, "s");
        Slider(grid, envelope, nameof(VoiceEnvelope.Decay), "Decay", 0, 3, changed, "s");
        Slider(grid, envelope, nameof(VoiceEnvelope.Sustain), "Sustain", 0, 1, changed);
        Slider(grid, envelope, nameof(VoiceEnvelope.Release), "Release", .001, 5, changed, "s");
        parent.Children.Add(grid);
    }
}
